/*
 * A WPF editor for INI configuration files grouped under saved server profiles. Choosing a profile
 * discovers its files. Choosing a file fills the section list, the settings grid and a raw text
 * editor, all bound to the same in-memory document. The fields currentFile, currentSection and
 * rawPending are the shared state. Raw edits must be committed through CommitRawEditor before
 * switching files or profiles, saving or closing. CanAbandonChanges is the single gate before
 * unsaved work is dropped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using RenegadeConfigManager.Models;
using RenegadeConfigManager.Services;
using RenegadeConfigManager.ViewModels;

namespace RenegadeConfigManager;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        // Registers the code-page encoding provider before base startup, so encodings beyond the
        // built-in Unicode set can be obtained through Encoding.GetEncoding from then on.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        base.OnStartup(e);
    }
}

public partial class MainWindow : Window
{
    public ObservableCollection<ServerProfile> Profiles { get; } = new();
    public ObservableCollection<ConfigFileViewModel> Files { get; } = new();
    /// <summary>
    /// Default view over Files, grouped by GroupName; SearchBox_TextChanged later gives it a
    /// filter.
    /// </summary>
    public ICollectionView FilesView { get; }

    private readonly ProfileStore profileStore = new();
    private readonly IniFileService fileService = new();
    /// <summary>
    /// Set while the raw editor's text is assigned from code, so RawEditor_TextChanged ignores that
    /// change.
    /// </summary>
    private bool suppressRawChanges;
    /// <summary>
    /// Set while a refused profile switch is being reverted, so the revert does not run the
    /// handler's logic again.
    /// </summary>
    private bool suppressProfileSelection;
    /// <summary>
    /// True when the raw editor holds keyboard edits that have not yet been parsed back into
    /// currentFile's document.
    /// </summary>
    private bool rawPending;
    private ConfigFileViewModel? currentFile;
    private ConfigSectionViewModel? currentSection;

    public MainWindow()
    {
        // The view is built before InitializeComponent, so handlers raised while the XAML loads
        // already find it.
        FilesView = CollectionViewSource.GetDefaultView(Files);
        FilesView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ConfigFileViewModel.GroupName)));
        InitializeComponent();
        DataContext = this;
        foreach (var profile in profileStore.Load())
        {
            Profiles.Add(profile);
        }

        // Selecting the first profile once the window is shown raises ProfileBox_SelectionChanged,
        // which loads that profile's files.
        Loaded += (_, _) => { if (Profiles.Count > 0) ProfileBox.SelectedIndex = 0; };
        Closing += MainWindow_Closing;
    }

    private ServerProfile? CurrentProfile => ProfileBox.SelectedItem as ServerProfile;

    private void ProfileBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (suppressProfileSelection)
        {
            return;
        }

        // The user kept their changes, so the previous selection is restored; with no previous
        // item the box is cleared.
        if (!CanAbandonChanges())
        {
            suppressProfileSelection = true;
            ProfileBox.SelectedItem = e.RemovedItems.Count > 0 ? e.RemovedItems[0] : null;
            suppressProfileSelection = false;
            return;
        }

        LoadCurrentProfile();
    }

    private void LoadCurrentProfile()
    {
        // Clearing Files drops any unsaved edits, so callers confirm through CanAbandonChanges
        // first.
        Files.Clear();
        currentFile = null;
        currentSection = null;
        SectionsList.ItemsSource = null;
        SettingsGrid.ItemsSource = null;
        var profile = CurrentProfile;
        if (profile is null)
        {
            return;
        }

        // A missing root folder leaves the file list empty and shows a warning instead of failing.
        if (!Directory.Exists(profile.RootPath))
        {
            SetStatus($"Profile unavailable: {profile.RootPath}", true);
            return;
        }

        int skipped = 0;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Each file is wrapped on its own, so one unreadable file only adds to skipped. For
            // example, 10 discovered with 2 throwing gives "Loaded 8 INI files … ; 2 could not be
            // read" in the warning colour.
            foreach (var info in fileService.Discover(profile.RootPath))
            {
                try
                {
                    var vm = new ConfigFileViewModel(info);
                    vm.PropertyChanged += File_PropertyChanged;
                    Files.Add(vm);
                }
                catch
                {
                    skipped++;
                }
            }

            // Refreshing re-applies the grouping and any active search filter to the new list.
            FilesView.Refresh();
            SetStatus($"Loaded {Files.Count} INI files from {profile.Name}{(skipped > 0 ? $"; {skipped} could not be read" : string.Empty)}", skipped > 0);
            if (Files.Count > 0)
            {
                // Selecting the first file raises FilesList_SelectionChanged, which fills the
                // sections, grid and raw editor.
                FilesList.SelectedItem = Files[0];
            }
        }
        finally
        {
            // The wait cursor is reset in finally, so it is cleared even if discovery throws.
            Mouse.OverrideCursor = null;
        }

        UpdateDirtyStatus();
    }

    private void AddProfile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new ProfileDialog { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Profile is null)
        {
            return;
        }

        // The profile is stored at once; selecting it then loads it through
        // ProfileBox_SelectionChanged.
        Profiles.Add(dialog.Profile);
        profileStore.Save(Profiles);
        ProfileBox.SelectedItem = dialog.Profile;
    }

    private void RemoveProfile_Click(object sender, RoutedEventArgs e)
    {
        var profile = CurrentProfile;
        if (profile is null || !CanAbandonChanges())
        {
            return;
        }

        if (MessageBox.Show(
            this,
            $"Remove the saved profile '{profile.Name}'?\n\nNo server files will be deleted.",
            "Remove profile",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        // The old position is kept so the profile that moves into it, or the new last one, gets
        // selected. Removing index 2 of 3 leaves 2 profiles, and Math.Min(2, 1) selects index 1.
        int index = ProfileBox.SelectedIndex;
        // The discard was confirmed above. Dropping the files now keeps the selection change
        // that the removal raises from asking again.
        Files.Clear();
        Profiles.Remove(profile);
        profileStore.Save(Profiles);
        if (Profiles.Count > 0)
        {
            ProfileBox.SelectedIndex = Math.Min(index, Profiles.Count - 1);
        }
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (CanAbandonChanges())
        {
            LoadCurrentProfile();
        }
    }

    private void FilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Pending raw text belongs to the file being left, so it is committed before currentFile
        // changes.
        if (currentFile is not null && rawPending)
        {
            CommitRawEditor();
        }

        currentFile = FilesList.SelectedItem as ConfigFileViewModel;
        if (currentFile is null)
        {
            return;
        }

        FileTitle.Text = currentFile.Name;
        FilePathText.Text = currentFile.Info.FullPath;
        RebuildCurrentFile();
        SetRawEditor(currentFile.RawText);
    }

    private void RebuildCurrentFile(string? preferredSection = null)
    {
        if (currentFile is null)
        {
            return;
        }

        // An explicit preferredSection wins; otherwise the current section's name is kept. It is
        // matched ignoring case after the rebuild, falling back to the first section.
        string? oldName = preferredSection ?? currentSection?.Name;
        // Sections are rebuilt from the document using the comment toggle and the current search
        // text.
        currentFile.RebuildSections(ShowCommentsBox.IsChecked == true, SearchBox.Text);
        SectionsList.ItemsSource = currentFile.Sections;
        var selection = currentFile.Sections.FirstOrDefault(section =>
                            section.Name.Equals(oldName, StringComparison.OrdinalIgnoreCase))
                        ?? currentFile.Sections.FirstOrDefault();
        SectionsList.SelectedItem = selection;
    }

    private void SectionsList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        currentSection = SectionsList.SelectedItem as ConfigSectionViewModel;
        SettingsGrid.ItemsSource = currentSection?.Rows;
        SectionNameBox.Text = currentSection?.Name ?? string.Empty;
        // A section with no header line cannot be renamed, so its name box is read-only.
        SectionNameBox.IsReadOnly = currentSection?.HeaderLine is null;
        SectionComments.Text = currentFile is not null && currentSection is not null
            ? currentFile.GetComments(currentSection)
            : string.Empty;
        // The comments panel appears only when comments are switched on and the section has
        // comment text.
        CommentsPanel.Visibility = ShowCommentsBox.IsChecked == true && SectionComments.Text.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SectionNameBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (currentSection?.HeaderLine is null)
        {
            return;
        }

        // A blank name is rejected by putting the current name back.
        string newName = SectionNameBox.Text.Trim();
        if (newName.Length == 0)
        {
            SectionNameBox.Text = currentSection.Name;
            return;
        }

        currentSection.Name = newName;
        // The list is refreshed so it shows the new name.
        SectionsList.Items.Refresh();
        UpdateDirtyStatus();
    }

    private void ShowComments_Changed(object sender, RoutedEventArgs e)
    {
        // The checkbox can raise this before the window has loaded; the guard skips rebuilding
        // until then.
        if (!IsLoaded)
        {
            return;
        }

        RebuildCurrentFile();
        // The filter reads ShowCommentsBox, so the file list must be re-filtered when it changes.
        FilesView.Refresh();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (FilesView is null)
        {
            return;
        }

        // The trimmed search is captured per keystroke; an empty search lets every file through.
        string search = SearchBox.Text.Trim();
        FilesView.Filter = item =>
        {
            if (item is not ConfigFileViewModel file || search.Length == 0)
            {
                return true;
            }

            if (file.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                || file.RelativePath.Contains(search, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // A file also matches on its content. Unless comments are shown, only Entry and
            // UnparsableEntry lines are searched, against key, value, section name and original
            // text.
            return file.Document.Lines.Any(line =>
                (ShowCommentsBox.IsChecked == true || line.Kind is IniLineKind.Entry or IniLineKind.UnparsableEntry)
                && (line.Key.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || line.Value.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || line.SectionName.Contains(search, StringComparison.OrdinalIgnoreCase)
                    || line.OriginalText.Contains(search, StringComparison.OrdinalIgnoreCase)));
        };
        FilesView.Refresh();
        // The open file's sections are rebuilt with the new search text as well.
        RebuildCurrentFile();
    }

    private void AddSection_Click(object sender, RoutedEventArgs e)
    {
        if (currentFile is null)
        {
            return;
        }

        var dialog = new PromptDialog("Add section", "New section name") { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A last line without a line ending would join the new lines, so it is given the
        // document's newline.
        if (currentFile.Document.Lines.Count > 0)
        {
            var last = currentFile.Document.Lines[^1];
            if (last.LineEnding.Length == 0)
            {
                last.LineEnding = currentFile.Document.NewLine;
            }
        }

        // A blank separator line and then the new header are appended at the end of the document.
        var separator = IniLine.Parse(string.Empty);
        separator.LineEnding = currentFile.Document.NewLine;
        currentFile.Document.Lines.Add(separator);
        var header = IniLine.NewSection(dialog.Value);
        header.LineEnding = currentFile.Document.NewLine;
        currentFile.Document.Lines.Add(header);
        currentFile.Document.MarkDirty();
        // The new section is selected by its name.
        RebuildCurrentFile(dialog.Value);
    }

    private void DeleteSection_Click(object sender, RoutedEventArgs e)
    {
        if (currentFile is null || currentSection?.HeaderLine is null)
        {
            return;
        }

        if (MessageBox.Show(this, $"Delete section [{currentSection.Name}] and every line it contains?",
                "Delete section", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The range runs from StartIndex up to EndIndex, at least one line so the header is always
        // removed, and is clamped to the document. Start 10 with EndIndex 10 removes 1 line; start
        // 10 with EndIndex 15 in a 12-line document removes 2.
        int start = currentSection.StartIndex;
        int count = Math.Max(1, currentSection.EndIndex - start);
        currentFile.Document.Lines.RemoveRange(start, Math.Min(count, currentFile.Document.Lines.Count - start));
        currentFile.Document.MarkDirty();
        RebuildCurrentFile();
    }

    private void AddSetting_Click(object sender, RoutedEventArgs e)
    {
        if (currentFile is null || currentSection is null)
        {
            return;
        }

        var dialog = new PromptDialog("Add setting", "New setting name") { Owner = this };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // The new entry goes at the section's end, clamped to the document length.
        int insert = Math.Min(currentSection.EndIndex, currentFile.Document.Lines.Count);
        // As in AddSection_Click: a last line without a line ending would run onto the new one.
        if (insert == currentFile.Document.Lines.Count && insert > 0
            && currentFile.Document.Lines[^1].LineEnding.Length == 0)
        {
            currentFile.Document.Lines[^1].LineEnding = currentFile.Document.NewLine;
        }

        var line = IniLine.NewEntry(dialog.Value, string.Empty);
        line.LineEnding = currentFile.Document.NewLine;
        currentFile.Document.Lines.Insert(insert, line);
        currentFile.Document.MarkDirty();
        // The same section stays selected after the rebuild.
        RebuildCurrentFile(currentSection.Name);
    }

    private void DeleteSetting_Click(object sender, RoutedEventArgs e)
    {
        if (currentFile is null || SettingsGrid.SelectedItem is not ConfigRowViewModel row)
        {
            return;
        }

        if (MessageBox.Show(this, $"Delete '{row.Key}'?", "Delete setting",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        // The row's line object is removed from the document by reference.
        currentFile.Document.Lines.Remove(row.Line);
        currentFile.Document.MarkDirty();
        RebuildCurrentFile(currentSection?.Name);
    }

    private void EditorTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from lists and grids inside the tabs, so only events raised
        // by EditorTabs itself are handled.
        if (!ReferenceEquals(e.Source, EditorTabs) || currentFile is null)
        {
            return;
        }

        // Entering tab 1 reloads the raw text from the document; leaving it commits any pending
        // raw edits.
        if (EditorTabs.SelectedIndex == 1)
        {
            SetRawEditor(currentFile.RawText);
        }
        else if (rawPending)
        {
            CommitRawEditor();
        }
    }

    private void RawEditor_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Only typing in the focused editor counts as an edit; text set from code does not.
        if (suppressRawChanges || !RawEditor.IsKeyboardFocusWithin)
        {
            return;
        }

        rawPending = true;
        // This replaces the unsaved-file count until UpdateDirtyStatus runs again.
        DirtyText.Text = "RAW EDITS PENDING";
    }

    private void SetRawEditor(string text)
    {
        suppressRawChanges = true;
        RawEditor.Text = text;
        suppressRawChanges = false;
        // The editor now matches the document, so nothing is pending.
        rawPending = false;
    }

    private void CommitRawEditor()
    {
        if (!rawPending || currentFile is null)
        {
            return;
        }

        // The edited text replaces the file's content before the rebuild.
        currentFile.ReplaceRawText(RawEditor.Text);
        rawPending = false;
        // The lists are rebuilt from the new lines so the grid's rows edit the document again.
        RebuildCurrentFile();
        UpdateDirtyStatus();
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        if (currentFile is null)
        {
            return;
        }

        // The user is asked only when something would be lost.
        if ((currentFile.IsDirty || rawPending)
            && MessageBox.Show(this, "Discard this file's unsaved changes and reload it?", "Reload file",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }

        currentFile.Reload();
        RebuildCurrentFile();
        // The raw editor is reset to the reloaded text, which also clears rawPending.
        SetRawEditor(currentFile.RawText);
        SetStatus($"Reloaded {currentFile.Name}");
    }

    private void SaveFile_Click(object sender, RoutedEventArgs e)
    {
        // Cell and row edits still open in the grid are committed first, so typed values reach the
        // document before IsDirty is checked.
        SettingsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SettingsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        CommitRawEditor();
        if (currentFile is null || !currentFile.IsDirty)
        {
            return;
        }

        SaveFiles([currentFile]);
    }

    private void SaveAll_Click(object sender, RoutedEventArgs e)
    {
        SettingsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        SettingsGrid.CommitEdit(DataGridEditingUnit.Row, true);
        CommitRawEditor();
        SaveFiles(Files.Where(file => file.IsDirty).ToList());
    }

    private void SaveFiles(IReadOnlyList<ConfigFileViewModel> files)
    {
        var profile = CurrentProfile;
        if (profile is null || files.Count == 0)
        {
            return;
        }

        // One timestamp serves every file in the batch, so all of them share one backup name.
        string backupName = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        int saved = 0;
        var failures = new List<string>();
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            foreach (var file in files)
            {
                // Failures are collected per file, so the remaining files are still saved.
                try
                {
                    fileService.Save(file.Document, profile.RootPath, backupName);
                    saved++;
                }
                catch (ExternalFileChangedException)
                {
                    failures.Add($"{file.Name}: changed externally");
                }
                catch (Exception ex)
                {
                    failures.Add($"{file.Name}: {ex.Message}");
                }
            }
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        UpdateDirtyStatus();
        FilesList.Items.Refresh();
        // After saving, the raw editor shows the current file's text again and has nothing
        // pending.
        SetRawEditor(currentFile?.RawText ?? string.Empty);
        if (failures.Count == 0)
        {
            // The status message reports the shared backup name under ConfigManagerBackups.
            SetStatus($"Saved {saved} file(s); backup: ConfigManagerBackups\\{backupName}");
            return;
        }

        SetStatus($"Saved {saved}; {failures.Count} file(s) not saved", true);
        MessageBox.Show(this,
            "Some files were not saved:\n\n" + string.Join("\n", failures)
            + "\n\nReload externally changed files before trying again.",
            "Save incomplete", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    private bool CanAbandonChanges()
    {
        // Raw edits are committed first, so they count as unsaved changes in the check below.
        CommitRawEditor();
        if (!Files.Any(file => file.IsDirty))
        {
            return true;
        }

        return MessageBox.Show(this, "Discard all unsaved configuration changes?", "Unsaved changes",
            MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
    }

    private void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (!CanAbandonChanges())
        {
            // Closing is cancelled when the user keeps their changes.
            e.Cancel = true;
        }
    }

    private void File_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two properties affect the unsaved-files banner.
        if (e.PropertyName is nameof(ConfigFileViewModel.IsDirty) or nameof(ConfigFileViewModel.DisplayName))
        {
            UpdateDirtyStatus();
        }
    }

    private void UpdateDirtyStatus()
    {
        int dirty = Files.Count(file => file.IsDirty);
        // 1 dirty file shows "1 UNSAVED FILE"; 3 show "3 UNSAVED FILES"; 0 clears the text.
        DirtyText.Text = dirty == 0 ? string.Empty : $"{dirty} UNSAVED FILE{(dirty == 1 ? string.Empty : "S")}";
    }

    private void SetStatus(string message, bool warning = false)
    {
        StatusText.Text = message;
        // Brushes are looked up by resource key; warnings use AmberBrush and everything else uses
        // MutedBrush.
        StatusText.Foreground = warning ? FindResource("AmberBrush") as System.Windows.Media.Brush
            : FindResource("MutedBrush") as System.Windows.Media.Brush;
    }
}
