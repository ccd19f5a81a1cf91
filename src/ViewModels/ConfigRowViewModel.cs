using System;
using RenegadeConfigManager.Models;

namespace RenegadeConfigManager.ViewModels;

/// <summary>One setting in the settings grid. Each change is made on the line itself.</summary>
public sealed class ConfigRowViewModel(IniDocument document, IniLine line)
{
    public IniLine Line { get; } = line;

    public string Key
    {
        get => Line.Key;
        set => Change(Line.Key != value, () => Line.Key = value);
    }

    public string Value
    {
        get => Line.Value;
        set => Change(Line.Value != value, () => Line.Value = value);
    }

    /// <summary>False while the setting is commented out.</summary>
    public bool IsEnabled
    {
        get => !Line.IsDisabled;
        set => Change(Line.IsDisabled == value, () => Line.IsDisabled = !value);
    }

    public string Comment => Line.InlineComment;

    private void Change(bool changed, Action apply)
    {
        // The grid writes a cell back when an edit ends, changed or not.
        if (!changed)
        {
            return;
        }

        apply();
        Line.IsModified = true;
        document.MarkDirty();
    }
}
