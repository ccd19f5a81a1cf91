using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RenegadeConfigManager.Models;

namespace RenegadeConfigManager.Services;

public sealed class ExternalFileChangedException(string path)
    : IOException($"{path} changed on disk since it was read.");

public sealed class IniFileService
{
    /// <summary>The folder under a profile's root that holds one folder of backups per save.</summary>
    public const string BackupFolderName = "ConfigManagerBackups";

    /// <summary>Every *.ini file under the root and its subfolders but the backups, by relative path.</summary>
    public IEnumerable<IniFileInfo> Discover(string rootPath)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, MatchCasing = MatchCasing.CaseInsensitive };
        return Directory.EnumerateFiles(rootPath, "*.ini", options)
            .Select(path => new IniFileInfo(path, Path.GetRelativePath(rootPath, path)))
            .Where(file => !file.RelativePath.StartsWith(BackupFolderName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            .OrderBy(file => file.RelativePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Copies the file as it is on disk to rootPath/ConfigManagerBackups/backupName/its relative
    /// path, then writes the document. A file that changed on disk since it was read or last
    /// saved is refused and left as it is.
    /// </summary>
    public void Save(IniDocument document, string rootPath, string backupName)
    {
        var onDisk = new FileInfo(document.FilePath);
        if (!onDisk.Exists || onDisk.LastWriteTimeUtc != document.LastWriteTimeUtc || onDisk.Length != document.Length)
        {
            throw new ExternalFileChangedException(document.FilePath);
        }

        string backup = Path.Combine(rootPath, BackupFolderName, backupName, Path.GetRelativePath(rootPath, document.FilePath));
        Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
        // A second save within the same second keeps the older copy already in the folder.
        if (!File.Exists(backup))
        {
            File.Copy(document.FilePath, backup);
        }

        File.WriteAllBytes(document.FilePath, document.ToBytes());
        document.TakeDiskState();
    }
}
