using System.Text.RegularExpressions;

namespace RenegadeConfigManager.Models;

public enum IniLineKind { Blank, Comment, Section, Entry, UnparsableEntry }

/// <summary>
/// One physical line of an INI file. Every piece of the original line
/// (indentation, comment markers, spacing, values) is kept so the file
/// can be written back out without disturbing anything that wasn't
/// changed. <see cref="OriginalText"/> round-trips byte-for-byte when
/// <see cref="IsModified"/> is false.
/// </summary>
public sealed class IniLine
{
    private static readonly Regex SectionPattern =
        new(@"^(?<indent>\s*)\[(?<name>[^\]]+)\](?<tail>\s*(?:[;#].*)?)$",
            RegexOptions.Compiled);

    private static readonly Regex DisabledSectionPattern =
        new(@"^(?<indent>\s*)(?<marker>[;#])(?<gap>\s*)\[(?<name>[^\]]+)\](?<tail>\s*(?:[;#].*)?)$",
            RegexOptions.Compiled);

    private static readonly Regex EntryPattern =
        new(@"^(?<indent>\s*)(?<key>[^=]+?)(?<before>\s*)=(?<after>\s*)(?<rhs>.*)$",
            RegexOptions.Compiled);

    // The part after the comment marker has to look like an ini entry
    // or it'll swallow ordinary prose comments.
    private static readonly Regex DisabledEntryPattern =
        new(@"^(?<indent>\s*)(?<marker>[;#])(?<gap>\s*)(?<body>[A-Za-z0-9_.*\-]+\s*=.*)$",
            RegexOptions.Compiled);

    /// <summary>The line exactly as read from disk (minus its line ending).</summary>
    public string OriginalText { get; internal set; } = string.Empty;

    /// <summary>"\r\n", "\n", or "" for the final line of a file that has none.</summary>
    public string LineEnding { get; set; } = string.Empty;

    public IniLineKind Kind { get; private set; }

    // Section fields
    public string Indent { get; private set; } = string.Empty;
    public string SectionName { get; set; } = string.Empty;
    public string CommentMarker { get; private set; } = ";";
    public string CommentGap { get; private set; } = string.Empty;
    public string Tail { get; private set; } = string.Empty;

    // Entry fields
    public string Key { get; set; } = string.Empty;
    public string BeforeEquals { get; private set; } = string.Empty;
    public string AfterEquals { get; private set; } = string.Empty;

    /// <summary>
    /// The value, without its trailing comment. Any spacing between the
    /// value and a separate "; note here" comment is kept in the comment.
    /// </summary>
    public string Value { get; set; } = string.Empty;

    /// <summary>From a space before ';'/'#' to the end of the line, if any.</summary>
    public string InlineComment { get; private set; } = string.Empty;

    public bool IsDisabled { get; set; }
    public bool IsModified { get; set; }

    // ------------------------------------------------------------------
    public static IniLine Parse(string text)
    {
        var line = new IniLine { OriginalText = text };

        if (string.IsNullOrWhiteSpace(text))
        {
            line.Kind = IniLineKind.Blank;
            return line;
        }

        // Disabled section is tried before anything that checks for a leading ';' or '#', so a
        // commented-out "[Name]" becomes a disabled Section instead of a plain Comment.
        var disabledSection = DisabledSectionPattern.Match(text);
        if (disabledSection.Success)
        {
            line.Kind = IniLineKind.Section;
            line.IsDisabled = true;
            line.ReadSection(disabledSection);
            return line;
        }

        var section = SectionPattern.Match(text);
        if (section.Success)
        {
            line.Kind = IniLineKind.Section;
            line.ReadSection(section);
            return line;
        }

        // Checked before the generic comment test so ";MaxPlayers=16" is read as a disabled entry,
        // while "; see notes below" falls through to Comment.
        var disabledEntry = DisabledEntryPattern.Match(text);
        if (disabledEntry.Success)
        {
            line.IsDisabled = true;
            line.Indent = disabledEntry.Groups["indent"].Value;
            line.CommentMarker = disabledEntry.Groups["marker"].Value;
            line.CommentGap = disabledEntry.Groups["gap"].Value;
            // Indent was already set from the text before the marker; ReadEntry keeps it because
            // it only fills Indent when empty.
            line.ReadEntry(disabledEntry.Groups["body"].Value);
            return line;
        }

        // Any other line starting with a comment marker is prose and must not be parsed as an
        // entry, even if it contains '='.
        if (text.TrimStart().StartsWith(';') || text.TrimStart().StartsWith('#'))
        {
            line.Kind = IniLineKind.Comment;
            return line;
        }

        line.ReadEntry(text);

        // A line with no '=' and no marker fails EntryPattern, so it is kept as a Comment and
        // rendered verbatim.
        if (line.Kind != IniLineKind.Entry)
            line.Kind = IniLineKind.Comment;

        return line;
    }

    /// <summary>
    /// Marked modified because OriginalText is empty; Render must build the line from its fields.
    /// </summary>
    public static IniLine NewSection(string name) => new()
    {
        Kind = IniLineKind.Section,
        SectionName = name,
        IsModified = true
    };

    public static IniLine NewEntry(string key, string value) => new()
    {
        Kind = IniLineKind.Entry,
        Key = key,
        Value = value,
        IsModified = true
    };

    private void ReadSection(Match match)
    {
        Indent = match.Groups["indent"].Value;
        SectionName = match.Groups["name"].Value;
        Tail = match.Groups["tail"].Value;

        // Only the disabled pattern has these groups; for an enabled section they stay ";" and ""
        // so a later disable gets a default marker.
        if (match.Groups["marker"].Success)
            CommentMarker = match.Groups["marker"].Value;
        if (match.Groups["gap"].Success)
            CommentGap = match.Groups["gap"].Value;
    }

    private void ReadEntry(string text)
    {
        var match = EntryPattern.Match(text);
        if (!match.Success)
            return;

        Kind = IniLineKind.Entry;

        if (string.IsNullOrEmpty(Indent))
            Indent = match.Groups["indent"].Value;

        // The lazy key can still end in spaces that the before group did not take; trimming keeps
        // Key free of padding while BeforeEquals holds the original spacing.
        Key = match.Groups["key"].Value.TrimEnd();
        BeforeEquals = match.Groups["before"].Value;
        AfterEquals = match.Groups["after"].Value;

        SplitValueAndComment(match.Groups["rhs"].Value);
    }

    /// <summary>
    /// Splits "value   ; comment" apart. Only a comment character preceded
    /// by whitespace counts, so values containing ';' or '#' aren't cut.
    /// </summary>
    private void SplitValueAndComment(string rhs)
    {
        // Starts at 1 because a marker at index 0 has no preceding whitespace; "=;x" keeps ";x" as
        // the value.
        for (int i = 1; i < rhs.Length; i++)
        {
            if ((rhs[i] == ';' || rhs[i] == '#') && char.IsWhiteSpace(rhs[i - 1]))
            {
                int valueEnd = i;
                // Backs up over the spaces before the marker so they stay with the comment: "8   ;
                // max" gives Value "8" and InlineComment "   ; max".
                while (valueEnd > 0 && char.IsWhiteSpace(rhs[valueEnd - 1]))
                    valueEnd--;

                Value = rhs[..valueEnd];
                InlineComment = rhs[valueEnd..];
                return;
            }
        }

        Value = rhs;
    }

    // ------------------------------------------------------------------
    /// <summary>
    /// Rebuilds the physical line from the component fields. Unchanged
    /// lines return their original text verbatim, which is what keeps a
    /// save from reformatting the whole file.
    /// </summary>
    public string Render()
    {
        // Unchanged lines are returned verbatim, so setters must also set IsModified or edits are
        // not written out.
        if (!IsModified)
            return OriginalText;

        return Kind switch
        {
            IniLineKind.Section =>
                $"{Indent}{(IsDisabled ? CommentMarker + CommentGap : string.Empty)}[{SectionName}]{Tail}",

            IniLineKind.Entry =>
                $"{Indent}{(IsDisabled ? CommentMarker + CommentGap : string.Empty)}{Key}{BeforeEquals}={AfterEquals}{Value}{InlineComment}",

            _ => OriginalText
        };
    }
}
