using System;
using System.IO;
using System.Text;

namespace RenegadeConfigManager.Tests;

/// <summary>A temporary profile root that each test fills with its own files.</summary>
public abstract class TempFolder : IDisposable
{
    // App.OnStartup registers the code pages for the program; the tests do it here.
    static TempFolder() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    protected string Root { get; } = Directory.CreateTempSubdirectory("initests").FullName;

    protected string Write(string relativePath, byte[] bytes)
    {
        string path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    protected string Write(string relativePath, string text) => Write(relativePath, Encoding.UTF8.GetBytes(text));

    public void Dispose() => Directory.Delete(Root, true);
}
