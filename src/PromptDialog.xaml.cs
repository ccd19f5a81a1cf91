using System.Windows;

namespace RenegadeConfigManager;

/// <summary>Asks for one value, such as a new section's or setting's name.</summary>
public partial class PromptDialog : Window
{
    public PromptDialog(string title, string label)
    {
        InitializeComponent();
        Title = title;
        LabelText.Text = label;
    }

    public string Value => ValueBox.Text.Trim();

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The callers use Value as it is, so an empty one is refused.
        if (Value.Length == 0)
        {
            MessageBox.Show(this, "Enter a value.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
    }
}
