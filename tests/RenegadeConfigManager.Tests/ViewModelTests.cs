/*
 * Tests ConfigFileViewModel with its section and row view models on one sample file. It covers how
 * sections are listed with and without commented-out lines and how search filters them. It also
 * checks that row edits and section renames change only their own lines and mark the file dirty.
 */
using System.Collections.Generic;
using System.Linq;
using RenegadeConfigManager.Models;
using RenegadeConfigManager.ViewModels;
using Xunit;

namespace RenegadeConfigManager.Tests;

public sealed class ViewModelTests : TempFolder
{
    /// <summary>
    /// The first two lines come before any header, and ;[Old] is a commented-out header with Legacy
    /// under it. [Empty] has no rows, so each listing rule gets a case.
    /// </summary>
    private const string Sample =
        "; top comment\n;Debug=1\n[Server]\n; server notes\nName=Test   ; shown in browser\nMaxPlayers=16\n;Password=secret\n"
        + ";[Old]\nLegacy=1\n[Empty]\n[Map]\nMapName=Field\n";

    private readonly ConfigFileViewModel file;

    public ViewModelTests()
    {
        file = new ConfigFileViewModel(new IniFileInfo(Write("Server.ini", Sample), "Server.ini"));
    }

    private List<string> Listed(bool showComments, string search)
    {
        file.RebuildSections(showComments, search);
        // Renders each listed section as "name: key,key" so a whole listing compares in one
        // assertion.
        return file.Sections.Select(section => $"{section.Name}: {string.Join(",", section.Rows.Select(row => row.Key))}").ToList();
    }

    private ConfigSectionViewModel Section(string name) => file.Sections.Single(section => section.Name == name);

    [Fact]
    public void SectionsAreListedWithOrWithoutCommentedOutLines()
    {
        // With comments hidden, the top lines list no row and are dropped, and ;[Old] is hidden
        // with its Legacy row. [Empty] stays because nothing is searched.
        Assert.Equal(["Server: Name,MaxPlayers", "Empty: ", "Map: MapName"], Listed(false, string.Empty));
        // Server ends at index 7, where the commented-out ;[Old] header still starts a new
        // section.
        Assert.Equal((2, 7), (Section("Server").StartIndex, Section("Server").EndIndex));
        // Only comment-kind lines count, so the commented-out ;Password entry is left out.
        Assert.Equal("; server notes", file.GetComments(Section("Server")));

        Assert.Equal(
            [$"{ConfigSectionViewModel.NoHeaderName}: Debug", "Server: Name,MaxPlayers,Password", "Old: Legacy", "Empty: ", "Map: MapName"],
            Listed(true, string.Empty));
        var top = file.Sections[0];
        Assert.Null(top.HeaderLine);
        Assert.Equal((0, 2), (top.StartIndex, top.EndIndex));
        // The third row comes from ;Password, so it reads as disabled.
        Assert.False(Section("Server").Rows[2].IsEnabled);
    }

    [Fact]
    public void SearchKeepsAMatchingSectionWithAllItsRowsElseTheMatchingRows()
    {
        // The search is trimmed and matched ignoring case. Server's name matches, so all its rows
        // stay.
        Assert.Equal(["Server: Name,MaxPlayers"], Listed(false, " SERVER "));
        // No section name holds "name", so only the matching rows remain, and Empty drops out
        // while a search is active.
        Assert.Equal(["Server: Name", "Map: MapName"], Listed(false, "name"));
        Assert.Equal(["Map: MapName"], Listed(false, "field"));
        // Legacy is found only with comments shown, since its header is commented out.
        Assert.Equal(["Old: Legacy"], Listed(true, "legacy"));
    }

    [Fact]
    public void SettingsAreEditedCommentedOutAndBackIn()
    {
        var changed = new List<string?>();
        file.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        file.RebuildSections(true, string.Empty);
        var rows = Section("Server").Rows;

        rows[1].Value = "16";
        // Writing back an unchanged value leaves the file clean.
        Assert.False(file.IsDirty);

        rows[0].Key = "ServerName";
        rows[0].Value = "Mine";
        rows[1].IsEnabled = false;
        rows[2].IsEnabled = true;

        // Disabling prefixes the line with ';' and enabling removes it, while the padding and
        // inline comment stay.
        Assert.Contains("\nServerName=Mine   ; shown in browser\n;MaxPlayers=16\nPassword=secret\n", file.RawText);
        Assert.Equal("   ; shown in browser", rows[0].Comment);
        Assert.True(file.IsDirty);
        Assert.Equal("Server.ini *", file.DisplayName);
        Assert.Contains(nameof(ConfigFileViewModel.IsDirty), changed);
    }

    [Fact]
    public void SectionsAreRenamedOnTheirHeaderLine()
    {
        file.RebuildSections(true, string.Empty);
        // Renaming to the same name changes nothing.
        Section("Server").Name = "Server";
        Assert.False(file.IsDirty);

        Section("Server").Name = "Host";
        Section("Old").Name = "Retired";

        Assert.Contains("\n[Host]\n", file.RawText);
        // A commented-out header keeps its ';' when renamed.
        Assert.Contains("\n;[Retired]\nLegacy=1\n", file.RawText);
        Assert.True(file.IsDirty);
    }

    [Fact]
    public void RawTextIsParsedIntoTheSameDocument()
    {
        file.ReplaceRawText("; only a comment\r\n[A]\r\nx=1");

        // The raw text comes back exactly, with its \r\n endings and no final ending.
        Assert.Equal("; only a comment\r\n[A]\r\nx=1", file.RawText);
        // ReplaceText keeps the NewLine read from the file, "\n", although the new text uses \r\n.
        Assert.Equal("\n", file.Document.NewLine);
        Assert.True(file.IsDirty);
        // The comment before [A] holds no entry, so only A is listed.
        Assert.Equal(["A: x"], Listed(true, string.Empty));
    }
}
