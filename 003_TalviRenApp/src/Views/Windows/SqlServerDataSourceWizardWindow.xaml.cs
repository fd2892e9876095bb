/*
 * Runs a four-step modal wizard that binds a label document to a SQL Server table or view:
 * connection, database, table or view, then a read-only preview. `_step` selects the single
 * visible panel, and the Next handler calls a different Move method for each step. Each Move
 * method checks its input, queries the service, fills the next panel and only then advances, so a
 * failure leaves the wizard on the current step. `_workingProfile` is the shared state filled in
 * step by step. On Finish, that profile is saved to the store and the result is exposed through
 * `DataSourceDefinition`.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using TalviRen.App.Services.Data;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;

namespace TalviRen.App.Views.Windows;

public partial class SqlServerDataSourceWizardWindow : Window
{
    private readonly LabelDocument _document;
    private readonly ISqlServerDataSourceService _service;
    private readonly SqlServerConnectionProfileStore _profileStore;
    /// <summary>
    /// Non-null only when the document already has a SQL Server data source. It is used to reload
    /// its saved profile, preselect its table or view and keep its Id.
    /// </summary>
    private readonly DataSourceDefinition? _existingDefinition;

    /// <summary>
    /// Mutated in place by each step. Step 0 sets the connection fields and step 1 sets Database.
    /// Finish saves it as it stands then.
    /// </summary>
    private SqlServerConnectionProfile _workingProfile;
    private IReadOnlyList<SqlServerDataSetInfo> _dataSets = Array.Empty<SqlServerDataSetInfo>();
    private SqlServerDataPreview? _preview;
    private int _step;

    public SqlServerDataSourceWizardWindow(
        LabelDocument document,
        ISqlServerDataSourceService service,
        SqlServerConnectionProfileStore profileStore)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _profileStore = profileStore ?? throw new ArgumentNullException(nameof(profileStore));
        // A data source of any other kind is ignored, so the wizard starts from a blank profile
        // instead of editing it.
        _existingDefinition = document.VariableData?.DataSource?.Kind == DataSourceKind.SqlServer
            ? document.VariableData.DataSource
            : null;
        _workingProfile = LoadExistingProfile() ?? new SqlServerConnectionProfile();

        InitializeComponent();
        // Must follow InitializeComponent, because the named controls exist only after it.
        PopulateConnectionControls();
        // Called explicitly because the SelectionChanged handler may not have refreshed the login
        // controls during initialization. It also handles a profile whose mode matches no combo
        // item, which leaves the selection empty.
        UpdateAuthenticationControls();
        ShowStep(0);
    }

    /// <summary>
    /// Null until Finish succeeds. Cancel, or closing the window any other way, leaves it null.
    /// </summary>
    public DataSourceDefinition? DataSourceDefinition { get; private set; }

    private SqlServerConnectionProfile? LoadExistingProfile()
    {
        // With no reference, or one the store cannot load, the caller falls back to a new empty
        // profile.
        if (_existingDefinition is null || string.IsNullOrWhiteSpace(_existingDefinition.ConnectionReference))
        {
            return null;
        }

        return _profileStore.TryLoad(_existingDefinition.ConnectionReference, out var profile)
            ? profile
            : null;
    }

    private void PopulateConnectionControls()
    {
        ServerTextBox.Text = _workingProfile.Server;
        UserNameTextBox.Text = _workingProfile.UserName;
        PasswordBox.Password = _workingProfile.Password;
        EncryptCheckBox.IsChecked = _workingProfile.Encrypt;
        TrustServerCertificateCheckBox.IsChecked = _workingProfile.TrustServerCertificate;

        // Selects the item whose Tag equals the profile's mode name. Setting SelectedItem raises
        // SelectionChanged.
        foreach (ComboBoxItem item in AuthenticationComboBox.Items.OfType<ComboBoxItem>())
        {
            var tag = item.Tag?.ToString() ?? string.Empty;
            if ((_workingProfile.AuthenticationMode == SqlServerAuthenticationMode.WindowsIntegrated && tag == nameof(SqlServerAuthenticationMode.WindowsIntegrated))
                || (_workingProfile.AuthenticationMode == SqlServerAuthenticationMode.SqlServer && tag == nameof(SqlServerAuthenticationMode.SqlServer)))
            {
                AuthenticationComboBox.SelectedItem = item;
                break;
            }
        }
    }

    private void AuthenticationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips events raised while the window is still being built, before the login and password
        // controls can be updated.
        if (!IsInitialized)
        {
            return;
        }

        UpdateAuthenticationControls();
    }

    private void UpdateAuthenticationControls()
    {
        var useSqlLogin = GetAuthenticationMode() == SqlServerAuthenticationMode.SqlServer;
        UserNameTextBox.IsEnabled = useSqlLogin;
        PasswordBox.IsEnabled = useSqlLogin;
    }

    /// <summary>
    /// Anything other than an item tagged "SqlServer", including no selection at all, counts as
    /// Windows authentication.
    /// </summary>
    private SqlServerAuthenticationMode GetAuthenticationMode()
    {
        if (AuthenticationComboBox.SelectedItem is ComboBoxItem item
            && string.Equals(item.Tag?.ToString(), nameof(SqlServerAuthenticationMode.SqlServer), StringComparison.Ordinal))
        {
            return SqlServerAuthenticationMode.SqlServer;
        }

        return SqlServerAuthenticationMode.WindowsIntegrated;
    }

    private void CaptureConnectionControls()
    {
        _workingProfile.Server = ServerTextBox.Text.Trim();
        _workingProfile.AuthenticationMode = GetAuthenticationMode();
        // The user name and password are captured even under Windows authentication, so they stay
        // in the profile.
        _workingProfile.UserName = UserNameTextBox.Text.Trim();
        _workingProfile.Password = PasswordBox.Password;
        // Encrypt treats an indeterminate (null) check state as on, while trust-certificate treats
        // it as off.
        _workingProfile.Encrypt = EncryptCheckBox.IsChecked != false;
        _workingProfile.TrustServerCertificate = TrustServerCertificateCheckBox.IsChecked == true;
    }

    private void NextButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Cleared first so an old message does not linger. The Move methods then set their own
            // success text, and the catch block sets error text.
            StatusText.Text = string.Empty;
            switch (_step)
            {
                case 0:
                    MoveFromConnectionToDatabase();
                    break;
                case 1:
                    MoveFromDatabaseToDataSet();
                    break;
                case 2:
                    MoveFromDataSetToPreview();
                    break;
            }
        }
        catch (Exception exception)
        {
            // Validation errors and service failures both end up here as a status message. `_step`
            // is unchanged because ShowStep runs only at the end of each Move method.
            StatusText.Text = exception.Message;
        }
    }

    private void MoveFromConnectionToDatabase()
    {
        CaptureConnectionControls();
        if (string.IsNullOrWhiteSpace(_workingProfile.Server))
        {
            throw new InvalidOperationException("Enter the SQL Server name or instance.");
        }

        if (_workingProfile.AuthenticationMode == SqlServerAuthenticationMode.SqlServer && string.IsNullOrWhiteSpace(_workingProfile.UserName))
        {
            throw new InvalidOperationException("Enter the SQL Server login name.");
        }

        // Only this call contacts the server at step 0, so a bad server or login fails here,
        // before the wizard moves on.
        var databases = _service.GetDatabases(_workingProfile);
        DatabaseComboBox.ItemsSource = databases;
        var existingDatabase = _workingProfile.Database;
        if (!string.IsNullOrWhiteSpace(existingDatabase))
        {
            // The editable combo accepts free text, so a saved database name is restored even if
            // it is missing from the enumerated list. With no saved name, the first entry is
            // picked.
            DatabaseComboBox.Text = existingDatabase;
        }
        else if (databases.Count > 0)
        {
            DatabaseComboBox.SelectedIndex = 0;
        }

        StatusText.Text = databases.Count == 0
            ? "Connection succeeded. No user database was enumerated; enter a database name manually if the login has access to one."
            : $"Connection succeeded. {databases.Count:N0} database(s) available.";
        ShowStep(1);
    }

    private void MoveFromDatabaseToDataSet()
    {
        var database = DatabaseComboBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(database))
        {
            throw new InvalidOperationException("Choose or enter a SQL Server database.");
        }

        // Whatever name the user typed is stored even if it is not in the list. An invalid name
        // surfaces as an error from GetDataSets.
        _workingProfile.Database = database;
        _dataSets = _service.GetDataSets(_workingProfile);
        DataSetListBox.ItemsSource = _dataSets;

        if (_existingDefinition is not null)
        {
            // The existing binding is matched case-insensitively by qualified name. If that table
            // or view no longer exists, selection falls back to the first entry.
            var existing = _dataSets.FirstOrDefault(item => string.Equals(item.QualifiedName, _existingDefinition.DataSetName, StringComparison.OrdinalIgnoreCase));
            if (existing is not null)
            {
                DataSetListBox.SelectedItem = existing;
            }
        }

        if (DataSetListBox.SelectedItem is null && _dataSets.Count > 0)
        {
            DataSetListBox.SelectedIndex = 0;
        }

        StatusText.Text = $"{_dataSets.Count:N0} table/view(s) available.";
        ShowStep(2);
    }

    private void MoveFromDataSetToPreview()
    {
        if (DataSetListBox.SelectedItem is not SqlServerDataSetInfo selected)
        {
            throw new InvalidOperationException("Choose a SQL Server table or view.");
        }

        // This is the only call that reaches step 3, so whenever Finish is visible, `_preview`
        // belongs to the currently selected data set.
        _preview = _service.ReadPreview(_workingProfile, selected.QualifiedName, 200);
        PreviewDataGrid.ItemsSource = _preview.Table.DefaultView;
        PreviewSummaryText.Text = $"{selected.DisplayText} · {_preview.PreviewRowCount:N0} preview row(s) · {_preview.Fields.Count:N0} field(s)";
        StatusText.Text = "Preview loaded. SQL Server data is read-only in D8.1; controlled editing will be added in D8.2.";
        ShowStep(3);
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // Back only changes the visible panel and keeps loaded lists and the preview. Moving
        // forward again reloads them from the server.
        if (_step <= 0)
        {
            return;
        }

        ShowStep(_step - 1);
    }

    private void FinishButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A guard only. Finish is shown only at step 3, and reaching step 3 requires a loaded
            // preview and a selection.
            if (_preview is null || DataSetListBox.SelectedItem is not SqlServerDataSetInfo selected)
            {
                throw new InvalidOperationException("Load the SQL Server preview before finishing the connection.");
            }

            // The profile is saved first because the returned reference is what the definition
            // stores. If Save throws, `DataSourceDefinition` stays unset and the window stays
            // open.
            var connectionReference = _profileStore.Save(_workingProfile);
            // Reusing the existing Id keeps the identity of an edited binding. DisplayName joins
            // server and database, for example "SERVER,1433 / Labels".
            DataSourceDefinition = new DataSourceDefinition
            {
                Id = _existingDefinition?.Id ?? Guid.NewGuid(),
                Kind = DataSourceKind.SqlServer,
                DisplayName = _workingProfile.Server + " / " + _workingProfile.Database,
                SourcePath = string.Empty,
                PathMode = DataSourcePathMode.Absolute,
                DataSetName = selected.QualifiedName,
                FirstRowHasHeaders = true,
                IsEditable = false,
                ConnectionReference = connectionReference,
                Fields = _preview.Fields.Select(CloneField).ToList()
            };
            // Setting DialogResult closes the modal window and reports success to the caller.
            DialogResult = true;
        }
        catch (Exception exception)
        {
            StatusText.Text = exception.Message;
        }
    }

    /// <summary>
    /// Copies each preview field into a new instance and forces IsReadOnly to true, so the saved
    /// definition never marks a SQL Server field as editable.
    /// </summary>
    private static DataFieldDefinition CloneField(DataFieldDefinition field)
    {
        return new DataFieldDefinition
        {
            Name = field.Name,
            DisplayName = field.DisplayName,
            FieldType = field.FieldType,
            Ordinal = field.Ordinal,
            IsNullable = field.IsNullable,
            IsReadOnly = true
        };
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowStep(int step)
    {
        // Clamping to 0–3 keeps Back from going below 0 and any call from going past the preview
        // step.
        _step = Math.Clamp(step, 0, 3);

        ConnectionPanel.Visibility = _step == 0 ? Visibility.Visible : Visibility.Collapsed;
        DatabasePanel.Visibility = _step == 1 ? Visibility.Visible : Visibility.Collapsed;
        DataSetPanel.Visibility = _step == 2 ? Visibility.Visible : Visibility.Collapsed;
        PreviewPanel.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;

        BackButton.IsEnabled = _step > 0;
        // At step 3, Next is swapped for Finish, so finishing is only possible from the preview
        // panel.
        NextButton.Visibility = _step < 3 ? Visibility.Visible : Visibility.Collapsed;
        FinishButton.Visibility = _step == 3 ? Visibility.Visible : Visibility.Collapsed;

        // The default arm covers step 3, which is the only other value after clamping.
        var (title, description) = _step switch
        {
            0 => ("1. SQL Server connection", "Enter the server and authentication details. Secrets are stored only in a Windows-protected local connection profile."),
            1 => ("2. Database", "Choose the database that contains the label data."),
            2 => ("3. Table / View", "Choose a table or view. D8.1 reads data only and does not modify SQL Server."),
            _ => ("4. Preview", "Confirm the fields and sample records, then finish the connection.")
        };
        StepTitleText.Text = title;
        StepDescriptionText.Text = description;
    }
}
