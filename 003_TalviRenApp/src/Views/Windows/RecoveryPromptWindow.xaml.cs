/*
 * Shows each recovery candidate as a read-only card and closes with the user's choice. Restore
 * sets DialogResult to true, and Discard sets it to false and raises DiscardRequested, so a caller
 * can tell Discard apart from closing the window, which also gives false but leaves the flag
 * unset.
 */
using System.Globalization;
using System.Windows;
using TalviRen.App.Services.Documents;
using TalviRen.App.Services.Localization;

namespace TalviRen.App.Views.Windows;

public partial class RecoveryPromptWindow : Window
{
    public RecoveryPromptWindow(IReadOnlyList<DocumentRecoveryCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        InitializeComponent();

        // A blank original path is shown as the unsaved-document text. The save time is converted
        // to local time and shown with the current culture's short date-and-time pattern "g".
        RecoveryItemsControl.ItemsSource = candidates.Select(candidate => new RecoveryPromptItem(
            candidate.Name,
            string.IsNullOrWhiteSpace(candidate.OriginalFilePath)
                ? UiLanguageService.GetString("Recovery_UnsavedDocument")
                : candidate.OriginalFilePath,
            UiLanguageService.Format(
                "Recovery_SavedAt",
                candidate.UpdatedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture))))
            .ToArray();
    }

    public bool DiscardRequested { get; private set; }

    private void RestoreButton_Click(object sender, RoutedEventArgs e)
    {
        DiscardRequested = false;
        DialogResult = true;
    }

    private void DiscardButton_Click(object sender, RoutedEventArgs e)
    {
        DiscardRequested = true;
        DialogResult = false;
    }

    private sealed record RecoveryPromptItem(
        string Name,
        string PathText,
        string SavedText);
}
