/*
 * Shows the start window and records the user's choice for the caller to read after the window
 * closes. The caller reads `SelectedAction` and, for a recent file, `SelectedFilePath`. Recent
 * entries come from an injected service. Entries whose file is missing are removed and the list is
 * redrawn, and the window stays open.
 */
using System.IO;
using System.Windows;
using TalviRen.App.Services.RecentFiles;
using TalviRen.App.Startup;

namespace TalviRen.App.Views.Windows;

public partial class WelcomeWindow : Window
{
    private readonly IRecentFilesService _recentFilesService;

    /// <summary>
    /// Uses a default RecentFilesService when no service is supplied.
    /// </summary>
    public WelcomeWindow()
        : this(new RecentFilesService())
    {
    }

    public WelcomeWindow(IRecentFilesService recentFilesService)
    {
        _recentFilesService = recentFilesService ?? throw new ArgumentNullException(nameof(recentFilesService));

        InitializeComponent();
        RefreshRecentFiles();
    }

    public WelcomeAction SelectedAction { get; private set; }

    public string? SelectedFilePath { get; private set; }

    private void CreateNewButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = WelcomeAction.CreateNew;
        Close();
    }

    private void OpenExistingButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = WelcomeAction.OpenExisting;
        // A null path marks a plain "open existing" choice, as opposed to picking a recent file.
        SelectedFilePath = null;
        Close();
    }

    private void RecentFileButton_Click(object sender, RoutedEventArgs e)
    {
        // The Tag is bound to the entry's FilePath, so a missing or blank path is ignored.
        if (sender is not FrameworkElement element
            || element.Tag is not string filePath
            || string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        if (!File.Exists(filePath))
        {
            // A stale entry is dropped from the service and the list is refreshed. The window then
            // stays open so the user can choose again.
            _recentFilesService.Remove(filePath);
            RefreshRecentFiles();

            MessageBox.Show(
                this,
                "The recent file could not be found. It may have been moved or deleted.",
                "Open Recent File",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);

            return;
        }

        SelectedFilePath = filePath;
        SelectedAction = WelcomeAction.OpenExisting;
        Close();
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = WelcomeAction.None;
        Close();
    }

    private void RefreshRecentFiles()
    {
        RecentFilesItemsControl.ItemsSource = _recentFilesService.RecentFiles;
        // The "no recent files" text is shown only when the service holds no entries.
        NoRecentFilesText.Visibility = _recentFilesService.RecentFiles.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
