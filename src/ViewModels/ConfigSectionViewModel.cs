using System.Collections.Generic;
using RenegadeConfigManager.Models;

namespace RenegadeConfigManager.ViewModels;

/// <summary>
/// A section of the document: its header line, if any, and the lines up to the next header.
/// StartIndex and EndIndex hold for the document as it was when the sections were built.
/// </summary>
public sealed class ConfigSectionViewModel(IniDocument document, IniLine? headerLine, int startIndex, int endIndex,
    IReadOnlyList<ConfigRowViewModel> rows)
{
    public const string NoHeaderName = "(no section)";

    /// <summary>Null for the lines before the file's first header.</summary>
    public IniLine? HeaderLine { get; } = headerLine;

    /// <summary>The header's index in the document's lines, 0 without one.</summary>
    public int StartIndex { get; } = startIndex;

    /// <summary>The next section's header index, or the line count: exclusive.</summary>
    public int EndIndex { get; } = endIndex;

    public IReadOnlyList<ConfigRowViewModel> Rows { get; } = rows;

    public string Name
    {
        get => HeaderLine?.SectionName ?? NoHeaderName;
        set
        {
            if (HeaderLine is null || HeaderLine.SectionName == value)
            {
                return;
            }

            HeaderLine.SectionName = value;
            HeaderLine.IsModified = true;
            document.MarkDirty();
        }
    }
}
