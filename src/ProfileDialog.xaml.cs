/*
 * Trims both boxes on OK and warns, leaving the dialog open, if either is empty. Otherwise it
 * builds the ServerProfile that the caller reads from Profile.
 */
using System.Windows;
using RenegadeConfigManager.Models;

namespace RenegadeConfigManager;

/// <summary>Asks for a new profile's name and root folder.</summary>
public partial class ProfileDialog : Window
{
    public ProfileDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Null until OK succeeds, so a cancelled dialog leaves it null.
    /// </summary>
    public ServerProfile? Profile { get; private set; }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text.Trim();
        string rootPath = RootPathBox.Text.Trim();
        if (name.Length == 0 || rootPath.Length == 0)
        {
            MessageBox.Show(this, "Enter both a name and a root folder.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Profile = new ServerProfile { Name = name, RootPath = rootPath };
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }
}
