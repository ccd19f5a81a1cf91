using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using RenegadeConfigManager.Models;

namespace RenegadeConfigManager.ViewModels;

/// <summary>One INI file of the profile: its document and the sections the window lists.</summary>
public sealed class ConfigFileViewModel : INotifyPropertyChanged
{
    public const string RootGroupName = "(root folder)";

    /// <summary>Reads the file; throws where it can't be read.</summary>
    public ConfigFileViewModel(IniFileInfo info)
    {
        Info = info;
        Document = new IniDocument(info.FullPath);
        Document.Changed += (_, _) =>
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DisplayName)));
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public IniFileInfo Info { get; }
    public IniDocument Document { get; }
    public string Name => Path.GetFileName(Info.FullPath);
    public string RelativePath => Info.RelativePath;

    /// <summary>The file's folder relative to the profile's root; the root's files share one group.</summary>
    public string GroupName => Path.GetDirectoryName(Info.RelativePath) is { Length: > 0 } folder ? folder : RootGroupName;

    public bool IsDirty => Document.IsDirty;
    public string DisplayName => IsDirty ? $"{Name} *" : Name;
    public string RawText => Document.Text;
    public IReadOnlyList<ConfigSectionViewModel> Sections { get; private set; } = [];

    public void ReplaceRawText(string text)
    {
        Document.ReplaceText(text);
        Document.MarkDirty();
    }

    public void Reload() => Document.Read();

    /// <summary>
    /// Lists the sections in line order. Commented-out entries, and commented-out sections with
    /// their lines, are left out unless showComments. A search keeps a section whose name holds
    /// it with all its rows, else the rows whose key or value holds it, and drops an empty section.
    /// </summary>
    public void RebuildSections(bool showComments, string search)
    {
        search = search.Trim();
        var lines = Document.Lines;
        var sections = new List<ConfigSectionViewModel>();
        int start = 0;
        while (start < lines.Count)
        {
            var header = lines[start].Kind == IniLineKind.Section ? lines[start] : null;
            int end = start + 1;
            while (end < lines.Count && lines[end].Kind != IniLineKind.Section)
            {
                end++;
            }

            bool nameMatches = header is not null && header.SectionName.Contains(search, StringComparison.OrdinalIgnoreCase);
            var rows = lines.Skip(start).Take(end - start)
                .Where(line => line.Kind == IniLineKind.Entry && (showComments || !line.IsDisabled))
                .Where(line => search.Length == 0 || nameMatches
                               || line.Key.Contains(search, StringComparison.OrdinalIgnoreCase)
                               || line.Value.Contains(search, StringComparison.OrdinalIgnoreCase))
                .Select(line => new ConfigRowViewModel(Document, line))
                .ToList();

            // The lines before the first header are listed only where they hold a row; a header
            // without rows (one just added) only while nothing is searched.
            bool listed = header is null
                ? rows.Count > 0
                : (showComments || !header.IsDisabled) && (rows.Count > 0 || search.Length == 0);
            if (listed)
            {
                sections.Add(new ConfigSectionViewModel(Document, header, start, end, rows));
            }

            start = end;
        }

        Sections = sections;
    }

    /// <summary>The comment lines inside the section, one per line.</summary>
    public string GetComments(ConfigSectionViewModel section) => string.Join(Environment.NewLine,
        Document.Lines.Skip(section.StartIndex).Take(section.EndIndex - section.StartIndex)
            .Where(line => line.Kind == IniLineKind.Comment)
            .Select(line => line.OriginalText.Trim()));
}
