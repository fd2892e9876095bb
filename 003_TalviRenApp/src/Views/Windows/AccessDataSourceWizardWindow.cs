/*
 * A three-step modal wizard that links a label document to one table or saved query in an Access
 * database and returns the choice as a read-only data source definition. Step 1 stores any
 * password in AccessSessionPasswordStore under the file path, then TryInspectDatabase asks the
 * service for the available datasets. Next moves to step 2 only when datasets exist, and to step 3
 * only after TryLoadPreview succeeds for the selected dataset. Finish builds the definition from
 * the preview's fields and closes the window. Reopening the database or changing the selection
 * clears _preview, so Finish never uses fields from an earlier preview.
 */
using Microsoft.Win32;
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace TalviRen.App.Views.Windows;

public partial class AccessDataSourceWizardWindow : Window
{
    /// <summary>
    /// The label being edited. It is only read here: for an existing data source, and to resolve or
    /// build stored paths.
    /// </summary>
    private readonly LabelDocument _document;
    private readonly IAccessDataSourceService _accessService;
    /// <summary>
    /// Datasets from the last successful inspection. It is empty before any open and after a failed
    /// one, and step 1's Next is gated on its count.
    /// </summary>
    private IReadOnlyList<AccessDataSetInfo> _dataSets = Array.Empty<AccessDataSetInfo>();
    /// <summary>
    /// Preview of the currently selected dataset. It is null until step 2's Next succeeds, and
    /// Finish is refused while it is null.
    /// </summary>
    private AccessDataPreview? _preview;
    /// <summary>
    /// Current page, from 1 to 3. It drives panel visibility, indicator colours and which buttons
    /// show.
    /// </summary>
    private int _step = 1;

    public AccessDataSourceWizardWindow(LabelDocument document, IAccessDataSourceService? accessService = null)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        // Uses the default service when none is supplied, so a substitute can be passed in.
        _accessService = accessService ?? new AccessDataSourceService();

        InitializeComponent();
        // Prefilling from an existing source happens after the window loads; the constructor
        // itself always starts on an empty step 1.
        Loaded += AccessDataSourceWizardWindow_Loaded;
        UpdateStep();
    }

    public DataSourceDefinition? DataSourceDefinition { get; private set; }

    private void AccessDataSourceWizardWindow_Loaded(object? sender, RoutedEventArgs e)
    {
        var existing = _document.VariableData?.DataSource;
        // Only an existing Access source is reopened. Any other kind, or no source, leaves the
        // wizard blank.
        if (existing == null || existing.Kind != DataSourceKind.Access)
        {
            return;
        }

        // The stored path may be saved relative to the document, so it is resolved first. An empty
        // result leaves the wizard blank.
        var resolved = DataSourcePathResolver.ResolvePath(_document, existing);
        if (string.IsNullOrWhiteSpace(resolved))
        {
            return;
        }

        SourceFilePathTextBox.Text = resolved;
        LoadStoredPassword(resolved);
        // Passes the previously chosen dataset name so it is preselected if it still exists.
        TryInspectDatabase(resolved, existing.DataSetName);
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose Microsoft Access Data Source",
            Filter = "Access Databases (*.accdb;*.mdb)|*.accdb;*.mdb|All Files (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        SourceFilePathTextBox.Text = dialog.FileName;
        LoadStoredPassword(dialog.FileName);
        // Writes back whatever the box and checkbox now hold before opening. For a file with no
        // stored entry, that is an empty password and an unchecked box.
        ApplyPassword(dialog.FileName);
        TryInspectDatabase(dialog.FileName);
    }

    private void OpenDatabaseButton_Click(object sender, RoutedEventArgs e)
    {
        var filePath = SourceFilePathTextBox.Text;
        if (string.IsNullOrWhiteSpace(filePath))
        {
            OperationStatusText.Text = "Choose an Access database first.";
            return;
        }

        // Saves the password the user typed before reopening, so the inspection and the status
        // text use it.
        ApplyPassword(filePath);
        // Keeps the current selection by name if the reopened database still has it.
        TryInspectDatabase(filePath, (DataSetComboBox.SelectedItem as AccessDataSetInfo)?.Name);
    }

    private void LoadStoredPassword(string filePath)
    {
        var storedPassword = AccessSessionPasswordStore.Get(filePath);
        // A missing stored password shows as an empty box.
        DatabasePasswordBox.Password = storedPassword ?? string.Empty;
        RememberPasswordCheckBox.IsChecked = AccessSessionPasswordStore.IsRemembered(filePath);
    }

    private void ApplyPassword(string filePath)
    {
        AccessSessionPasswordStore.Set(
            filePath,
            DatabasePasswordBox.Password,
            RememberPasswordCheckBox.IsChecked == true);
    }

    private void TryInspectDatabase(string filePath, string? preferredDataSetName = null)
    {
        SetBusy(true);
        try
        {
            _dataSets = _accessService.GetDataSets(filePath);
            DataSetComboBox.ItemsSource = _dataSets;
            var selected = !string.IsNullOrWhiteSpace(preferredDataSetName)
                ? _dataSets.FirstOrDefault(item => string.Equals(item.Name, preferredDataSetName, StringComparison.OrdinalIgnoreCase))
                : null;
            // Matching is case-insensitive. For example, a preferred name of "orders" selects
            // "Orders". With no match, the first dataset is selected, and an empty list selects
            // nothing.
            DataSetComboBox.SelectedItem = selected ?? _dataSets.FirstOrDefault();

            var hasPassword = !string.IsNullOrEmpty(AccessSessionPasswordStore.Get(filePath));
            var remembered = AccessSessionPasswordStore.IsRemembered(filePath);
            // The password note is appended only when datasets were found. For example, 3 datasets
            // and an unremembered password give "Database opened. 3 table/query source(s) found.
            // Password is held only for this TalviRen session."
            FileStatusText.Text = _dataSets.Count == 0
                ? "Database opened, but no supported tables or saved queries were found."
                : $"Database opened. {_dataSets.Count:N0} table/query source(s) found."
                  + (hasPassword
                      ? (remembered
                          ? " Password is protected on this computer for the current Windows user."
                          : " Password is held only for this TalviRen session.")
                      : string.Empty);
            FileStatusText.Foreground = new SolidColorBrush(_dataSets.Count == 0
                ? Color.FromRgb(179, 38, 30)
                : Color.FromRgb(24, 128, 56));
            OperationStatusText.Text = string.Empty;
            // The dataset list was replaced, so any earlier preview no longer applies.
            _preview = null;
        }
        catch (Exception exception)
        {
            // After a failure the dataset list is empty, so Next on step 1 is disabled, and the
            // exception message is shown.
            _dataSets = Array.Empty<AccessDataSetInfo>();
            _preview = null;
            DataSetComboBox.ItemsSource = null;
            FileStatusText.Text = "The Access database could not be opened.";
            FileStatusText.Foreground = new SolidColorBrush(Color.FromRgb(179, 38, 30));
            OperationStatusText.Text = exception.Message;
        }
        finally
        {
            // SetBusy(false) enables Next and Finish regardless of step. The two update calls must
            // follow it to apply the real rules again.
            SetBusy(false);
            UpdateDataSetStatus();
            UpdateNavigationState();
        }
    }

    private void DataSetComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // A different dataset needs a new preview before Finish is allowed.
        _preview = null;
        UpdateDataSetStatus();
        UpdateNavigationState();
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        if (_step <= 1)
        {
            return;
        }

        _step--;
        UpdateStep();
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        OperationStatusText.Text = string.Empty;

        if (_step == 1)
        {
            if (_dataSets.Count == 0)
            {
                OperationStatusText.Text = "Choose a valid Access database before continuing.";
                return;
            }

            _step = 2;
            UpdateStep();
            return;
        }

        if (_step == 2)
        {
            if (DataSetComboBox.SelectedItem is not AccessDataSetInfo selectedDataSet)
            {
                OperationStatusText.Text = "Choose an Access table or saved query before continuing.";
                return;
            }

            // When the preview fails, the wizard stays on step 2 and the error text is already
            // shown.
            if (!TryLoadPreview(selectedDataSet))
            {
                return;
            }

            _step = 3;
            UpdateStep();
        }
    }

    private bool TryLoadPreview(AccessDataSetInfo dataSet)
    {
        var filePath = SourceFilePathTextBox.Text;
        SetBusy(true);

        try
        {
            // Asks the service for up to 200 sample records. PreviewRowCount reports how many were
            // actually returned.
            _preview = _accessService.ReadPreview(filePath, dataSet.Name, 200);
            PreviewDataGrid.ItemsSource = _preview.Table.DefaultView;
            // The summary reads, for example, "Customers · 5 field(s) · showing 200 preview
            // record(s) · provider X."
            PreviewSummaryText.Text =
                $"{dataSet.DisplayText} · {_preview.Fields.Count:N0} field(s) · "
                + $"showing {_preview.PreviewRowCount:N0} preview record(s) · "
                + $"provider {_preview.ProviderName}.";
            OperationStatusText.Text = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            _preview = null;
            PreviewDataGrid.ItemsSource = null;
            OperationStatusText.Text = exception.Message;
            return false;
        }
        finally
        {
            SetBusy(false);
            // Runs after SetBusy(false), so Finish is enabled only when a preview now exists.
            UpdateNavigationState();
        }
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        // Checked again here even though the button state already reflects these conditions.
        if (_step != 3 || _preview == null || DataSetComboBox.SelectedItem is not AccessDataSetInfo selectedDataSet)
        {
            OperationStatusText.Text = "Review the Access data preview before finishing.";
            return;
        }

        var filePath = SourceFilePathTextBox.Text;
        // Returns the path in the form to store plus its mode, which the Loaded handler later
        // turns back into a usable path.
        var (storedPath, pathMode) = DataSourcePathResolver.CreateStoredPath(_document, filePath);

        // The result is always read-only: IsEditable is false and every field is marked read-only.
        // The field list is copied from the preview that was just reviewed. The password is not
        // part of the definition.
        DataSourceDefinition = new DataSourceDefinition
        {
            Kind = DataSourceKind.Access,
            DisplayName = Path.GetFileName(filePath),
            SourcePath = storedPath,
            PathMode = pathMode,
            DataSetName = selectedDataSet.Name,
            FirstRowHasHeaders = true,
            IsEditable = false,
            ConnectionReference = string.Empty,
            Fields = _preview.Fields.Select(field => new DataFieldDefinition
            {
                Name = field.Name,
                DisplayName = field.DisplayName,
                FieldType = field.FieldType,
                Ordinal = field.Ordinal,
                IsNullable = field.IsNullable,
                IsReadOnly = true
            }).ToList()
        };

        // Closes the modal window with a true result. The caller then reads DataSourceDefinition,
        // which stays null when the window is cancelled.
        DialogResult = true;
    }

    private void UpdateStep()
    {
        FileStepPanel.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        DataSetStepPanel.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        PreviewStepPanel.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;

        // The default case covers step 3.
        StepDescriptionText.Text = _step switch
        {
            1 => "Choose an .accdb or .mdb database.",
            2 => "Choose the table or saved query that should supply label records.",
            _ => "Review the fields and sample records before connecting."
        };

        Step1Indicator.Background = StepBrush(1);
        Step2Indicator.Background = StepBrush(2);
        Step3Indicator.Background = StepBrush(3);
        UpdateDataSetStatus();
        UpdateNavigationState();
    }

    private Brush StepBrush(int step)
    {
        // The current step is tinted light blue and the other steps grey.
        return new SolidColorBrush(step == _step
            ? Color.FromRgb(232, 240, 254)
            : Color.FromRgb(241, 243, 244));
    }

    private void UpdateDataSetStatus()
    {
        // Returns quietly while the status control is not available.
        if (DataSetStatusText == null)
        {
            return;
        }

        if (DataSetComboBox.SelectedItem is AccessDataSetInfo selected)
        {
            // Kind strings are matched exactly. Any other value falls back to the generic
            // read-only message.
            var capability = selected.Kind switch
            {
                "Table" => "Base table. Data Editor becomes writable only when an explicit primary key is available.",
                "Query" => "Saved query. Read/preview is supported for non-parameterized SELECT queries; editing remains read-only.",
                "Linked table" => "Linked table. Read/preview is supported when the linked target is available; editing remains read-only.",
                _ => "Read-only Access dataset."
            };

            DataSetStatusText.Text = $"Selected {selected.Kind.ToLowerInvariant()}: {selected.Name}. {capability}";
            return;
        }

        // With nothing selected, the message depends on whether any dataset exists at all.
        DataSetStatusText.Text = _dataSets.Count == 0
            ? "No supported dataset is available."
            : "Choose a table or saved query.";
    }

    private void UpdateNavigationState()
    {
        if (BackButton == null || NextButton == null || FinishButton == null)
        {
            return;
        }

        BackButton.IsEnabled = _step > 1;
        NextButton.Visibility = _step < 3 ? Visibility.Visible : Visibility.Collapsed;
        FinishButton.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;
        // Step 1 needs at least one dataset and step 2 needs a selection. Step 3 has no Next.
        NextButton.IsEnabled = _step switch
        {
            1 => _dataSets.Count > 0,
            2 => DataSetComboBox.SelectedItem is AccessDataSetInfo,
            _ => false
        };
        FinishButton.IsEnabled = _step == 3 && _preview != null;
    }

    private void SetBusy(bool isBusy)
    {
        // A null cursor restores the window's default cursor.
        Cursor = isBusy ? System.Windows.Input.Cursors.Wait : null;
        if (BackButton != null)
        {
            BackButton.IsEnabled = !isBusy && _step > 1;
        }

        if (NextButton != null)
        {
            // This unconditional enable is why every caller follows SetBusy(false) with
            // UpdateNavigationState.
            NextButton.IsEnabled = !isBusy;
        }

        if (FinishButton != null)
        {
            FinishButton.IsEnabled = !isBusy;
        }
    }
}
