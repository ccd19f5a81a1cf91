/*
 * Tests IniFileService and ProfileStore on real files in the temporary root. Profiles must
 * round-trip, and discovery must skip the backup folder and group files by folder. A save must
 * keep the encoding and every unedited line byte for byte while backing up the old file. A file
 * changed on disk must be refused until it is reloaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using RenegadeConfigManager.Models;
using RenegadeConfigManager.Services;
using RenegadeConfigManager.ViewModels;
using Xunit;

namespace RenegadeConfigManager.Tests;

public sealed class ServiceTests : TempFolder
{
    /// <summary>
    /// Mixes \r\n and \n endings, leaves the last line without an ending, and holds padding, an
    /// inline comment and non-ASCII characters. Byte equality after a save therefore shows that
    /// each unedited line, ending and the encoding came back unchanged.
    /// </summary>
    private const string Sample = "; é settings\r\n[Server]\nName = Café   ; shown\r\nMaxPlayers=16\r\n\r\n[Map]\nMapName=Field";

    private readonly IniFileService service = new();

    [Fact]
    public void ProfilesAreSavedAndLoadedBack()
    {
        string path = Path.Combine(Root, "app", "profiles.json");
        // A store whose file does not exist yet loads an empty list.
        Assert.Empty(new ProfileStore(path).Load());

        new ProfileStore(path).Save([new ServerProfile { Name = "Main", RootPath = @"C:\Server" }, new ServerProfile { Name = "Test" }]);

        var loaded = new ProfileStore(path).Load();
        // ToString on a loaded profile is expected to give its name.
        Assert.Equal(["Main", "Test"], loaded.Select(profile => profile.ToString()));
        Assert.Equal(@"C:\Server", loaded[0].RootPath);
    }

    [Fact]
    public void DiscoverFindsEveryIniFileButTheBackupsAndGroupsThemByFolder()
    {
        Write("Game.ini", "[A]");
        Write(Path.Combine("Config", "sub", "Map.INI"), "[A]");
        Write(Path.Combine("Config", "Server.ini"), "[A]");
        // Lies inside the backup folder, so Discover skips it.
        Write(Path.Combine(IniFileService.BackupFolderName, "20260101-000000", "Game.ini"), "[A]");
        Write("notes.txt", "[A]");

        var files = service.Discover(Root).Select(info => new ConfigFileViewModel(info)).ToList();

        // Files are ordered by relative path, ignoring case, so Config\Server.ini precedes
        // Config\sub\Map.INI. Map.INI is found despite its upper-case extension.
        Assert.Equal([Path.Combine("Config", "Server.ini"), Path.Combine("Config", "sub", "Map.INI"), "Game.ini"],
            files.Select(file => file.RelativePath));
        // Files directly under the root fall into RootGroupName.
        Assert.Equal(["Config", Path.Combine("Config", "sub"), ConfigFileViewModel.RootGroupName],
            files.Select(file => file.GroupName));
        Assert.Equal(Path.Combine(Root, "Game.ini"), files[2].Info.FullPath);
        Assert.Equal("[A]", files[2].RawText);
    }

    [Theory]
    [InlineData("utf-16")]
    [InlineData("utf-8")]
    [InlineData("windows-1252")]
    public void SaveBacksUpTheFileAndChangesOnlyTheEditedLine(string encodingName)
    {
        // UTF-8 is written without a BOM, so it must be read strictly and written with no
        // preamble. The windows-1252 bytes of é are not valid UTF-8, so they take the code-page
        // fallback. UTF-16 is recognised by its byte-order mark.
        var encoding = encodingName == "utf-8" ? new UTF8Encoding(false) : Encoding.GetEncoding(encodingName);
        byte[] original = [.. encoding.GetPreamble(), .. encoding.GetBytes(Sample)];
        string path = Write(Path.Combine("Data", "Server.ini"), original);
        var file = new ConfigFileViewModel(service.Discover(Root).Single());
        // With comments hidden, the top comment lists no row, so section 0 is [Server].
        file.RebuildSections(false, string.Empty);

        file.Sections[0].Rows.Single(row => row.Key == "MaxPlayers").Value = "32";
        // The backup name becomes the folder under ConfigManagerBackups, and Data\Server.ini keeps
        // its relative path inside it.
        service.Save(file.Document, Root, "20261213-120000");

        string backup = Path.Combine(Root, IniFileService.BackupFolderName, "20261213-120000", "Data", "Server.ini");
        Assert.Equal(original, File.ReadAllBytes(backup));
        Assert.Equal([.. encoding.GetPreamble(), .. encoding.GetBytes(Sample.Replace("MaxPlayers=16", "MaxPlayers=32"))],
            File.ReadAllBytes(path));
        // Save takes the disk state again, which clears IsDirty.
        Assert.False(file.IsDirty);

        // A second save into the same backup folder keeps the older copy there.
        file.Sections[0].Rows[0].Value = "Other";
        // This passes the disk check only because the first save recorded the new write time and
        // length.
        service.Save(file.Document, Root, "20261213-120000");
        Assert.Equal(original, File.ReadAllBytes(backup));
        // The padding and inline comment around the edited Name value survive.
        Assert.Contains("Name = Other   ; shown", File.ReadAllText(path, encoding));
    }

    [Fact]
    public void SaveRefusesAFileChangedOnDiskUntilItIsReloaded()
    {
        string path = Write("Server.ini", "[Server]\nMaxPlayers=16\n");
        var file = new ConfigFileViewModel(service.Discover(Root).Single());
        file.ReplaceRawText("[Server]\nMaxPlayers=8\n");
        // The new text has the same length as the old, so only the write time, moved a minute
        // ahead, tells Save the file changed.
        File.WriteAllText(path, "[Server]\nMaxPlayers=64\n");
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddMinutes(1));

        Assert.Throws<ExternalFileChangedException>(() => service.Save(file.Document, Root, "backup"));
        // The refused save leaves the disk file, the backup folder and the unsaved edit untouched.
        Assert.Equal("[Server]\nMaxPlayers=64\n", File.ReadAllText(path));
        Assert.False(Directory.Exists(Path.Combine(Root, IniFileService.BackupFolderName)));
        Assert.True(file.IsDirty);

        var changed = new List<string?>();
        file.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Reload drops the edit and takes the new disk state, raising Changed, which the view
        // model forwards as DisplayName.
        file.Reload();
        Assert.False(file.IsDirty);
        Assert.Contains(nameof(ConfigFileViewModel.DisplayName), changed);
        Assert.Equal("[Server]\nMaxPlayers=64\n", file.RawText);

        file.ReplaceRawText("[Server]\nMaxPlayers=8\n");
        // After the reload, the stored disk state matches and the save goes through.
        service.Save(file.Document, Root, "backup");
        Assert.Equal("[Server]\nMaxPlayers=8\n", File.ReadAllText(path));
    }
}
