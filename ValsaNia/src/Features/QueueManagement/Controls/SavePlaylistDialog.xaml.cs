using System.Windows;
using ValsaNia.Utilities;

namespace ValsaNia.Features.QueueManagement.Controls;

/// <summary>
/// Dialog for entering a playlist name.
/// </summary>
public partial class SavePlaylistDialog : Window
{
    /// <summary>
    /// Gets the entered playlist name.
    /// </summary>
    public string PlaylistName { get; private set; } = string.Empty;

    /// <summary>
    /// Creates a new save playlist dialog.
    /// </summary>
    public SavePlaylistDialog()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Only a boolean true resource turns the dark title bar on; a missing resource or any
        // other value leaves it light.
        var useDarkTitleBar = TryFindResource("UseDarkTitleBar") is true;
        this.SetTitleBarDarkMode(useDarkTitleBar);
        PlaylistNameTextBox.Focus();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Whitespace-only input trims to empty, so Save leaves the dialog open and no result is
        // set.
        PlaylistName = PlaylistNameTextBox.Text.Trim();
        if (!string.IsNullOrEmpty(PlaylistName))
        {
            DialogResult = true;
            Close();
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
