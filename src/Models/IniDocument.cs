using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RenegadeConfigManager.Models;

/// <summary>
/// An INI file as a list of <see cref="IniLine"/>s, each with its own line ending, in the
/// encoding the file was read in. Lines that were not edited render exactly as they were read.
/// </summary>
public sealed class IniDocument
{
    // UTF-32 LE is tried before UTF-16 LE because its byte-order mark starts with UTF-16 LE's.
    private static readonly Encoding[] ByteOrderMarkEncodings =
        [new UTF8Encoding(true), new UTF32Encoding(false, true), new UnicodeEncoding(false, true), new UnicodeEncoding(true, true)];

    private static readonly Encoding StrictUtf8 = new UTF8Encoding(false, true);

    public IniDocument(string filePath)
    {
        FilePath = filePath;
        Read();
    }

    public string FilePath { get; }
    public List<IniLine> Lines { get; } = new();

    /// <summary>The file's first line ending, "\r\n" where it has none; new lines get it.</summary>
    public string NewLine { get; private set; } = "\r\n";

    /// <summary>The encoding read and written; its preamble is the file's byte-order mark, if any.</summary>
    public Encoding Encoding { get; private set; } = StrictUtf8;

    public bool IsDirty { get; private set; }

    // What the file on disk looked like when it was last read or saved.
    public DateTime LastWriteTimeUtc { get; private set; }
    public long Length { get; private set; }

    /// <summary>Raised when the document is marked dirty, and when it is read or saved.</summary>
    public event EventHandler? Changed;

    public string Text
    {
        get
        {
            var text = new StringBuilder();
            foreach (var line in Lines)
            {
                text.Append(line.Render()).Append(line.LineEnding);
            }

            return text.ToString();
        }
    }

    public void MarkDirty()
    {
        IsDirty = true;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Reads the file again, dropping every unsaved change.</summary>
    public void Read()
    {
        // The disk state is taken before the bytes, so a write in between is seen as a change.
        TakeDiskState();
        byte[] bytes = File.ReadAllBytes(FilePath);
        Encoding = ByteOrderMarkEncodings.FirstOrDefault(encoding => bytes.AsSpan().StartsWith(encoding.GetPreamble()))
                   ?? StrictUtf8;
        int start = Encoding.GetPreamble().Length;
        string text;
        try
        {
            text = Encoding.GetString(bytes, start, bytes.Length - start);
        }
        catch (DecoderFallbackException) when (start == 0)
        {
            // Bytes that are not valid UTF-8 are read as the Windows code page.
            Encoding = Encoding.GetEncoding(1252);
            text = Encoding.GetString(bytes);
        }

        ReplaceText(text);
        NewLine = Lines.FirstOrDefault(line => line.LineEnding.Length > 0)?.LineEnding ?? "\r\n";
    }

    /// <summary>Parses text into the lines, keeping the encoding and NewLine.</summary>
    public void ReplaceText(string text)
    {
        Lines.Clear();
        int start = 0;
        while (start < text.Length)
        {
            int end = text.IndexOf('\n', start);
            int next = end < 0 ? text.Length : end + 1;
            if (end < 0)
            {
                end = text.Length;
            }
            else if (end > start && text[end - 1] == '\r')
            {
                end--;
            }

            var line = IniLine.Parse(text[start..end]);
            line.LineEnding = text[end..next];
            Lines.Add(line);
            start = next;
        }
    }

    public byte[] ToBytes() => [.. Encoding.GetPreamble(), .. Encoding.GetBytes(Text)];

    /// <summary>Remembers the file's last write time and length as they are now, and clears IsDirty.</summary>
    public void TakeDiskState()
    {
        var file = new FileInfo(FilePath);
        LastWriteTimeUtc = file.LastWriteTimeUtc;
        Length = file.Length;
        IsDirty = false;
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
