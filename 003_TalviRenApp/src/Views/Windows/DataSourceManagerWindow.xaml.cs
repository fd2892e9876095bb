/*
 * Builds a read-only, two-language dialog that describes a label document's variable-data source
 * from three inputs: the document, an optional loaded session and the last load error. The
 * constructor evaluates a health report once, then fills every text and grid a single time;
 * nothing is recomputed while the window is open. The source tab prefers the session's fields over
 * the stored definition's fields, the fields tab matches Text and Barcode bindings against those
 * fields, and the preview tab copies the first records into a DataTable. The four action buttons
 * only record the chosen action and close the dialog with a true result, so the caller does the
 * actual work.
 */
using System.Globalization;
using System.Data;
using System.Windows;
using System.Windows.Media;
using TalviRen.App.Services.Data;
using TalviRen.App.Services.Localization;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Windows;

/// <summary>Presents detailed information about the document's connected variable-data source.</summary>
public partial class DataSourceManagerWindow
{
    /// <summary>
    /// Caps the number of preview rows taken from the session. The hint text interpolates this same
    /// constant, so the shown limit always matches the rows actually taken.
    /// </summary>
    private const int MaximumPreviewRecords = 200;

    private readonly LabelDocument _document;
    /// <summary>
    /// Null when no data has been loaded. Record count, load time and preview then fall back to "—"
    /// or empty, and the field list falls back to the stored definition.
    /// </summary>
    private readonly VariableDataSession? _session;
    /// <summary>
    /// Read once at construction. Every string choice in the window branches on this flag, so a
    /// language change while the dialog is open does not show until it is reopened.
    /// </summary>
    private readonly bool _vietnamese;
    private readonly string? _lastLoadError;
    /// <summary>
    /// Computed once from the same document, session and error. It drives the health grid, the
    /// summary banner and the health part of the status line.
    /// </summary>
    private readonly DataSourceHealthReport _healthReport;

    /// <summary>Initializes the manager and populates all its tabs from the document source.</summary>
    public DataSourceManagerWindow(
        LabelDocument document,
        VariableDataSession? session,
        string? lastLoadError = null)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _session = session;
        _lastLoadError = lastLoadError;
        // The language must be known before ApplyLocalizedText and the populate methods, which all
        // branch on it.
        _vietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
        // The report must exist before PopulateView reads it. InitializeComponent must run before
        // the next two calls, because they write to named XAML elements that are not created until
        // then.
        _healthReport = DataSourceHealthService.Evaluate(_document, _session, _lastLoadError);
        InitializeComponent();
        ApplyLocalizedText();
        PopulateView();
    }

    /// <summary>Gets the action chosen by the user.</summary>
    internal DataSourceManagerAction RequestedAction { get; private set; }

    /// <summary>
    /// Sets every caption and column header in code, picking one of two literal strings per
    /// element. Any element added to the XAML needs a matching line here or it stays blank.
    /// </summary>
    private void ApplyLocalizedText()
    {
        Title = _vietnamese ? "Quản lý nguồn dữ liệu" : "Data Source Manager";
        // The heading copies the window title, so this line must follow the Title assignment.
        HeadingText.Text = Title;
        SubheadingText.Text = _vietnamese
            ? "Kiểm tra nguồn dữ liệu, trường, bản ghi xem trước và các đối tượng đang sử dụng dữ liệu trong tài liệu hiện tại."
            : "Inspect the current document's data source, fields, preview records, and object field usage.";
        SourceTab.Header = _vietnamese ? "Nguồn dữ liệu" : "Source";
        HealthTab.Header = _vietnamese ? "Tình trạng" : "Health";
        FieldsTab.Header = _vietnamese ? "Trường & sử dụng" : "Fields & Usage";
        PreviewTab.Header = _vietnamese ? "Xem dữ liệu" : "Preview";
        TypeLabel.Text = _vietnamese ? "Loại:" : "Type:";
        NameLabel.Text = _vietnamese ? "Tên:" : "Name:";
        PathLabel.Text = _vietnamese ? "Nguồn / đường dẫn:" : "Source / path:";
        DataSetLabel.Text = _vietnamese ? "Bảng / tập dữ liệu:" : "Table / data set:";
        RecordsLabel.Text = _vietnamese ? "Số bản ghi:" : "Records:";
        FieldsLabel.Text = _vietnamese ? "Số trường:" : "Fields:";
        LoadedLabel.Text = _vietnamese ? "Nạp lúc:" : "Loaded:";
        StatusLabel.Text = _vietnamese ? "Trạng thái:" : "Status:";
        DetailsHeadingText.Text = _vietnamese ? "Chi tiết nguồn" : "Source details";
        HealthHintText.Text = _vietnamese
            ? "TalviRen kiểm tra tệp nguồn, phiên dữ liệu đang nạp, thay đổi schema và mọi liên kết Field/Expression của Text và Barcode."
            : "TalviRen checks the source file, loaded session, schema changes, and every Text/Barcode Field or Expression binding.";
        HealthSeverityColumn.Header = _vietnamese ? "Mức độ" : "Severity";
        HealthIssueColumn.Header = _vietnamese ? "Vấn đề" : "Issue";
        HealthAffectedColumn.Header = _vietnamese ? "Ảnh hưởng" : "Affected";
        HealthRecommendationColumn.Header = _vietnamese ? "Khuyến nghị" : "Recommendation";
        FieldsHintText.Text = _vietnamese
            ? "Cột “Được dùng bởi” giúp xác định nhanh object nào đang liên kết trực tiếp hoặc qua biểu thức với từng trường dữ liệu."
            : "The Used By column identifies objects that reference each field directly or through an expression.";
        // The N0 format adds group separators in the current culture, so the hint text and the
        // Take limit show the same number.
        PreviewHintText.Text = _vietnamese
            ? $"Hiển thị tối đa {MaximumPreviewRecords:N0} bản ghi đầu tiên của phiên dữ liệu đang nạp. Đây là chế độ chỉ đọc."
            : $"Shows up to the first {MaximumPreviewRecords:N0} loaded records. This preview is read-only.";
        FieldNameColumn.Header = _vietnamese ? "Tên trường" : "Field";
        FieldTypeColumn.Header = _vietnamese ? "Kiểu" : "Type";
        UsageCountColumn.Header = _vietnamese ? "Số object" : "Objects";
        UsedByColumn.Header = _vietnamese ? "Được dùng bởi" : "Used by";
        RefreshButton.Content = _vietnamese ? "Làm mới" : "Refresh";
        ChangeSourceButton.Content = _vietnamese ? "Thay đổi / Kết nối lại..." : "Change / Reconnect...";
        EditDataButton.Content = _vietnamese ? "Chỉnh dữ liệu..." : "Edit Data...";
        MapFieldsButton.Content = _vietnamese ? "Ánh xạ trường..." : "Map Fields...";
        CloseButton.Content = _vietnamese ? "Đóng" : "Close";
    }

    private void PopulateView()
    {
        // Runs before the source check so the health tab and banner are filled even when no source
        // is connected.
        PopulateHealthView();
        DataSourceDefinition? source = _document.VariableData?.DataSource;
        // With no source, every value shows a dash or zero, all four action buttons are disabled,
        // both grids are emptied, and the method returns before any session data is touched.
        if (source is null)
        {
            TypeValue.Text = "—";
            NameValue.Text = "—";
            PathValue.Text = "—";
            DataSetValue.Text = "—";
            RecordsValue.Text = "0";
            FieldsValue.Text = "0";
            LoadedValue.Text = "—";
            StatusValue.Text = _vietnamese ? "Chưa kết nối nguồn dữ liệu." : "No data source is connected.";
            DetailsText.Text = "—";
            RefreshButton.IsEnabled = false;
            ChangeSourceButton.IsEnabled = false;
            EditDataButton.IsEnabled = false;
            MapFieldsButton.IsEnabled = false;
            FieldsGrid.ItemsSource = Array.Empty<FieldUsageRow>();
            PreviewGrid.ItemsSource = null;
            return;
        }

        // The session's fields reflect what was actually read. For example, if the file gained a
        // column after the document was saved, the field count and the grids include it.
        IReadOnlyList<DataFieldDefinition> fields = _session?.Fields ?? source.Fields;
        TypeValue.Text = GetDataSourceTypeDisplay(source.Kind);
        NameValue.Text = string.IsNullOrWhiteSpace(source.DisplayName) ? "—" : source.DisplayName;
        PathValue.Text = GetSourceDisplayPath(source);
        DataSetValue.Text = string.IsNullOrWhiteSpace(source.DataSetName) ? "—" : source.DataSetName;
        // The record count and load time exist only on a session, so both show a dash until data
        // is loaded.
        RecordsValue.Text = _session is null ? "—" : _session.RecordCount.ToString("N0", CultureInfo.CurrentUICulture);
        FieldsValue.Text = fields.Count.ToString("N0", CultureInfo.CurrentUICulture);
        // The load time is stored in UTC and shown in local time with the "g" pattern (short date
        // and short time) of the UI culture.
        LoadedValue.Text = _session is null
            ? "—"
            : _session.LoadedAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentUICulture);
        // Builds the load status from one or more parts joined with " · ". For example, a loaded
        // session whose file changed gives "Data loaded · source file changed".
        var statusParts = new List<string>();
        if (_session is null)
        {
            statusParts.Add(_vietnamese ? "Đã kết nối nhưng chưa nạp được dữ liệu" : "Connected but data is not loaded");
        }
        else
        {
            statusParts.Add(_vietnamese ? "Đã nạp dữ liệu" : "Data loaded");
            if (_session.SourceHasChangedSinceLoad)
            {
                statusParts.Add(_vietnamese ? "tệp nguồn đã thay đổi" : "source file changed");
            }

            if (_session.SchemaChanged)
            {
                statusParts.Add(_vietnamese ? "cấu trúc trường đã thay đổi" : "field schema changed");
            }
        }

        string loadStatus = string.Join(" · ", statusParts);
        string healthStatus = GetHealthStatusText();
        // Appends the health text after the load status. For example: "Data loaded · field schema
        // changed · Health: Attention (2)".
        StatusValue.Text = string.IsNullOrWhiteSpace(loadStatus) ? healthStatus : $"{loadStatus} · {healthStatus}";
        DetailsText.Text = BuildSourceDetails(source);
        FieldsGrid.ItemsSource = BuildFieldUsageRows(fields);
        // BuildPreviewTable returns null when there is no session or there are no fields, so the
        // null-conditional leaves the preview grid empty.
        PreviewGrid.ItemsSource = BuildPreviewTable(fields)?.DefaultView;
        RefreshButton.IsEnabled = true;
        ChangeSourceButton.IsEnabled = true;
        // Edit Data is enabled only for the four file-like kinds. SQL and any other kind keep it
        // disabled.
        EditDataButton.IsEnabled = source.Kind is DataSourceKind.Excel or DataSourceKind.Csv or DataSourceKind.Text or DataSourceKind.Access;
        // Mapping needs a loaded session with at least one field. Stored definition fields alone
        // do not enable it.
        MapFieldsButton.IsEnabled = _session is not null && _session.Fields.Count > 0;
    }

    /// <summary>
    /// Fills the health grid and the summary banner from the precomputed report.
    /// </summary>
    private void PopulateHealthView()
    {
        if (_healthReport.Issues.Count == 0)
        {
            // With zero issues, a single made-up "Healthy" row is shown so the grid is not blank.
            HealthGrid.ItemsSource = new[]
            {
                new HealthIssueRow
                {
                    SeverityDisplay = _vietnamese ? "Tốt" : "Healthy",
                    IssueDisplay = _vietnamese ? "Không phát hiện vấn đề" : "No issues detected",
                    AffectedDisplay = "—",
                    Recommendation = _vietnamese
                        ? "Nguồn dữ liệu và các liên kết hiện đang nhất quán."
                        : "The data source and bindings are currently consistent."
                }
            };
        }
        else
        {
            // Otherwise one row is shown per issue, in the order the report lists them.
            HealthGrid.ItemsSource = _healthReport.Issues.Select(CreateHealthIssueRow).ToList();
        }

        // Errors take precedence over warnings. When both counts are zero the banner reads
        // healthy, even if the grid lists issues of Info severity.
        if (_healthReport.ErrorCount > 0)
        {
            HealthSummaryBorder.Background = new SolidColorBrush(Color.FromRgb(255, 240, 240));
            HealthSummaryBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(205, 82, 82));
            HealthStatusText.Foreground = new SolidColorBrush(Color.FromRgb(150, 28, 28));
            HealthStatusText.Text = _vietnamese ? "Lỗi" : "Error";
            HealthSummaryText.Text = _vietnamese
                ? $"{_healthReport.ErrorCount} lỗi, {_healthReport.WarningCount} cảnh báo. Cần xử lý trước khi in dữ liệu biến đổi."
                : $"{_healthReport.ErrorCount} error(s), {_healthReport.WarningCount} warning(s). Resolve these before variable-data printing.";
        }
        else if (_healthReport.WarningCount > 0)
        {
            HealthSummaryBorder.Background = new SolidColorBrush(Color.FromRgb(255, 249, 229));
            HealthSummaryBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(197, 156, 52));
            HealthStatusText.Foreground = new SolidColorBrush(Color.FromRgb(125, 91, 0));
            HealthStatusText.Text = _vietnamese ? "Cần chú ý" : "Attention";
            HealthSummaryText.Text = _vietnamese
                ? $"{_healthReport.WarningCount} cảnh báo. Hãy kiểm tra tab Tình trạng."
                : $"{_healthReport.WarningCount} warning(s). Review the Health tab.";
        }
        else
        {
            HealthSummaryBorder.Background = new SolidColorBrush(Color.FromRgb(239, 249, 242));
            HealthSummaryBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(92, 157, 108));
            HealthStatusText.Foreground = new SolidColorBrush(Color.FromRgb(32, 112, 57));
            HealthStatusText.Text = _vietnamese ? "Tốt" : "Healthy";
            HealthSummaryText.Text = _vietnamese
                ? "Nguồn dữ liệu đã nạp và các liên kết hiện đang nhất quán."
                : "The data source is loaded and its bindings are consistent.";
        }
    }

    /// <summary>
    /// Uses the same precedence as the banner, condensed for the status line. With 1 error and 3
    /// warnings it returns "Health: Error (1)", and the warning count is not shown.
    /// </summary>
    private string GetHealthStatusText()
    {
        if (_healthReport.ErrorCount > 0)
        {
            return _vietnamese
                ? $"Tình trạng: Lỗi ({_healthReport.ErrorCount})"
                : $"Health: Error ({_healthReport.ErrorCount})";
        }

        if (_healthReport.WarningCount > 0)
        {
            return _vietnamese
                ? $"Tình trạng: Cần chú ý ({_healthReport.WarningCount})"
                : $"Health: Attention ({_healthReport.WarningCount})";
        }

        return _vietnamese ? "Tình trạng: Tốt" : "Health: Healthy";
    }

    /// <summary>
    /// Converts one report issue into a grid row. Any severity other than Error or Warning is shown
    /// as Info.
    /// </summary>
    private HealthIssueRow CreateHealthIssueRow(DataSourceHealthIssue issue)
    {
        string severity = issue.Severity switch
        {
            DataSourceHealthSeverity.Error => _vietnamese ? "Lỗi" : "Error",
            DataSourceHealthSeverity.Warning => _vietnamese ? "Cảnh báo" : "Warning",
            _ => _vietnamese ? "Thông tin" : "Info"
        };

        string affected = BuildAffectedDisplay(issue);
        (string issueText, string recommendation) = GetHealthIssueText(issue.Code);
        // The issue's Detail text is shown only for these six codes. For every other code it is
        // ignored.
        if (!string.IsNullOrWhiteSpace(issue.Detail)
            && issue.Code is DataSourceHealthIssueCode.LoadFailed
                or DataSourceHealthIssueCode.SourceFileMissing
                or DataSourceHealthIssueCode.SourceFileChanged
                or DataSourceHealthIssueCode.SessionStale
                or DataSourceHealthIssueCode.FieldTypeChanged
                or DataSourceHealthIssueCode.InvalidExpression)
        {
            // Example: affected "Field: Price" with detail "D" becomes "Field: Price · D". When
            // there is neither field nor object, the detail alone replaces the dash.
            affected = affected == "—" ? issue.Detail : $"{affected} · {issue.Detail}";
        }

        return new HealthIssueRow
        {
            SeverityDisplay = severity,
            IssueDisplay = issueText,
            AffectedDisplay = affected,
            Recommendation = recommendation
        };
    }

    /// <summary>
    /// Lists the field, then the object, separated by " · ". Returns "—" when both are blank.
    /// </summary>
    private string BuildAffectedDisplay(DataSourceHealthIssue issue)
    {
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(issue.FieldName))
        {
            parts.Add((_vietnamese ? "Trường: " : "Field: ") + issue.FieldName);
        }

        if (!string.IsNullOrWhiteSpace(issue.ObjectName))
        {
            parts.Add((_vietnamese ? "Object: " : "Object: ") + issue.ObjectName);
        }

        return parts.Count == 0 ? "—" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Returns a fixed title and recommendation pair for each code in each language, with a generic
    /// pair for any other code. Several recommendations name this dialog's button captions, so a
    /// renamed button caption should be changed here as well.
    /// </summary>
    private (string Issue, string Recommendation) GetHealthIssueText(DataSourceHealthIssueCode code)
    {
        return _vietnamese
            ? code switch
            {
                DataSourceHealthIssueCode.LoadFailed => (
                    "Không thể nạp nguồn dữ liệu",
                    "Kiểm tra nguồn hoặc dùng Thay đổi / Kết nối lại."),
                DataSourceHealthIssueCode.SourceNotLoaded => (
                    "Nguồn chưa được nạp",
                    "Bấm Làm mới để nạp lại dữ liệu."),
                DataSourceHealthIssueCode.SourceFileMissing => (
                    "Không tìm thấy tệp nguồn",
                    "Dùng Thay đổi / Kết nối lại để chọn tệp đúng."),
                DataSourceHealthIssueCode.SourceFileChanged => (
                    "Tệp nguồn đã thay đổi",
                    "Bấm Làm mới để đọc dữ liệu và schema mới."),
                DataSourceHealthIssueCode.SessionStale => (
                    "Phiên dữ liệu không còn khớp nguồn hiện tại",
                    "Bấm Làm mới hoặc kết nối lại nguồn."),
                DataSourceHealthIssueCode.NoFields => (
                    "Nguồn không có trường dữ liệu",
                    "Kiểm tra worksheet/table, header hoặc định dạng tệp."),
                DataSourceHealthIssueCode.NoRecords => (
                    "Nguồn không có bản ghi",
                    "Kiểm tra dữ liệu nguồn trước khi in."),
                DataSourceHealthIssueCode.SchemaChanged => (
                    "Schema nguồn đã thay đổi",
                    "Kiểm tra các trường bên dưới; dùng Ánh xạ trường nếu cần."),
                DataSourceHealthIssueCode.MissingExpectedField => (
                    "Trường cũ không còn tồn tại",
                    "Dùng Ánh xạ trường nếu field này vẫn cần thiết."),
                DataSourceHealthIssueCode.NewSourceField => (
                    "Nguồn có trường mới",
                    "Không cần xử lý nếu trường mới không được sử dụng."),
                DataSourceHealthIssueCode.FieldTypeChanged => (
                    "Kiểu dữ liệu của trường đã thay đổi",
                    "Kiểm tra định dạng Text/Barcode đang sử dụng trường này."),
                DataSourceHealthIssueCode.InvalidFieldBinding => (
                    "Liên kết Field không hợp lệ",
                    "Chọn lại field cho object bị ảnh hưởng."),
                DataSourceHealthIssueCode.MissingBoundField => (
                    "Object đang dùng field không tồn tại",
                    "Dùng Ánh xạ trường hoặc sửa binding của object."),
                DataSourceHealthIssueCode.InvalidExpression => (
                    "Biểu thức dữ liệu không hợp lệ",
                    "Sửa Expression của object bị ảnh hưởng."),
                _ => ("Vấn đề nguồn dữ liệu", "Kiểm tra cấu hình nguồn dữ liệu.")
            }
            : code switch
            {
                DataSourceHealthIssueCode.LoadFailed => (
                    "Data source could not be loaded",
                    "Check the source or use Change / Reconnect."),
                DataSourceHealthIssueCode.SourceNotLoaded => (
                    "Data source is not loaded",
                    "Click Refresh to load the data again."),
                DataSourceHealthIssueCode.SourceFileMissing => (
                    "Source file is missing",
                    "Use Change / Reconnect to locate the correct file."),
                DataSourceHealthIssueCode.SourceFileChanged => (
                    "Source file changed",
                    "Click Refresh to read the latest data and schema."),
                DataSourceHealthIssueCode.SessionStale => (
                    "Loaded session does not match the current source",
                    "Refresh or reconnect the source."),
                DataSourceHealthIssueCode.NoFields => (
                    "The source contains no data fields",
                    "Check the worksheet/table, headers, or file format."),
                DataSourceHealthIssueCode.NoRecords => (
                    "The source contains no records",
                    "Check the source data before printing."),
                DataSourceHealthIssueCode.SchemaChanged => (
                    "Source schema changed",
                    "Review the fields below and use Map Fields when needed."),
                DataSourceHealthIssueCode.MissingExpectedField => (
                    "A previous field no longer exists",
                    "Use Map Fields if this field is still required."),
                DataSourceHealthIssueCode.NewSourceField => (
                    "The source contains a new field",
                    "No action is needed unless you want to use the field."),
                DataSourceHealthIssueCode.FieldTypeChanged => (
                    "A field data type changed",
                    "Review Text/Barcode formatting that uses this field."),
                DataSourceHealthIssueCode.InvalidFieldBinding => (
                    "Invalid Field binding",
                    "Select a valid field for the affected object."),
                DataSourceHealthIssueCode.MissingBoundField => (
                    "An object references a missing field",
                    "Use Map Fields or edit the object's binding."),
                DataSourceHealthIssueCode.InvalidExpression => (
                    "Invalid data expression",
                    "Edit the affected object's Expression."),
                _ => ("Data source issue", "Review the data source configuration.")
            };
    }

    /// <summary>
    /// Displays either the original source path or, for database connections, the loaded query/object.
    /// </summary>
    private string GetSourceDisplayPath(DataSourceDefinition source)
    {
        // For SQL, the display prefers the session's source path. It falls back to the connection
        // reference, then to a dash.
        if (source.Kind == DataSourceKind.SqlServer)
        {
            return _session?.SourcePath ?? (string.IsNullOrWhiteSpace(source.ConnectionReference) ? "—" : source.ConnectionReference!);
        }

        // File sources are resolved against the document. Any exception falls back to the raw
        // stored path, so a resolution failure never stops the dialog from opening.
        try
        {
            string resolved = DataSourcePathResolver.ResolvePath(_document, source);
            return string.IsNullOrWhiteSpace(resolved) ? "—" : resolved;
        }
        catch
        {
            return string.IsNullOrWhiteSpace(source.SourcePath) ? "—" : source.SourcePath;
        }
    }

    /// <summary>
    /// Collects up to three detail lines: the session's used range, how the path is stored for
    /// file-based sources, and the header setting for CSV and Text sources. A fixed message is
    /// shown when none applies.
    /// </summary>
    private string BuildSourceDetails(DataSourceDefinition source)
    {
        var details = new List<string>();
        if (_session is not null && !string.IsNullOrWhiteSpace(_session.UsedRangeText))
        {
            details.Add(_session.UsedRangeText!);
        }

        if (source.IsFileBased)
        {
            details.Add(source.PathMode == DataSourcePathMode.RelativeToDocument
                ? (_vietnamese ? "Đường dẫn lưu tương đối theo tài liệu." : "Path is stored relative to the document.")
                : (_vietnamese ? "Đường dẫn lưu tuyệt đối." : "Path is stored as an absolute path."));
        }

        if (source.Kind is DataSourceKind.Csv or DataSourceKind.Text)
        {
            details.Add(_vietnamese
                ? "Dòng đầu là tiêu đề: " + (source.FirstRowHasHeaders ? "Có" : "Không") + "."
                : "First row contains headers: " + (source.FirstRowHasHeaders ? "Yes" : "No") + ".");
        }

        return details.Count == 0 ? (_vietnamese ? "Không có chi tiết bổ sung." : "No additional details.") : string.Join(Environment.NewLine, details);
    }

    /// <summary>
    /// Works in two passes: first every object's referenced field names are collected under known
    /// field names, then one row is produced per field.
    /// </summary>
    private IReadOnlyList<FieldUsageRow> BuildFieldUsageRows(IReadOnlyList<DataFieldDefinition> fields)
    {
        // Keys are matched case-insensitively, so a binding to "price" counts toward the field
        // "Price". Fields whose names differ only by case share one usage list.
        var usage = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (DataFieldDefinition field in fields)
        {
            usage[field.Name] = [];
        }

        // Only Text and Barcode objects contribute, and only when they have a data binding.
        foreach (LabelObject obj in _document.Objects)
        {
            ObjectValueBinding? binding = obj switch
            {
                TextObject text => text.DataBinding,
                BarcodeObject barcode => barcode.DataBinding,
                _ => null
            };
            if (binding is null)
            {
                continue;
            }

            foreach (string fieldName in GetReferencedFieldNames(binding))
            {
                // Referenced names that match no known field are skipped, so they never add rows
                // to this grid.
                if (!usage.TryGetValue(fieldName, out List<string>? usedBy))
                {
                    continue;
                }

                // Unnamed objects are listed by their type name.
                string objectName = string.IsNullOrWhiteSpace(obj.Name) ? obj.GetType().Name : obj.Name;
                string typeName = obj switch
                {
                    TextObject => _vietnamese ? "Văn bản" : "Text",
                    BarcodeObject => _vietnamese ? "Mã vạch" : "Barcode",
                    _ => obj.GetType().Name
                };
                string usageText = objectName + " (" + typeName + ")";
                // The duplicate check lists each object once per field. For example, an expression
                // "{Qty} x {Qty}" adds a single entry, and two objects with the same name and type
                // appear as one.
                if (!usedBy.Contains(usageText, StringComparer.OrdinalIgnoreCase))
                {
                    usedBy.Add(usageText);
                }
            }
        }

        // Rows are ordered by field ordinal, not by the order of the dictionary.
        return fields
            .OrderBy(static field => field.Ordinal)
            .Select(field =>
            {
                List<string> usedBy = usage.TryGetValue(field.Name, out List<string>? found) ? found : [];
                return new FieldUsageRow
                {
                    Name = field.Name,
                    TypeDisplay = GetFieldTypeDisplay(field.FieldType),
                    UsageCount = usedBy.Count,
                    UsedBy = usedBy.Count == 0
                        ? (_vietnamese ? "— Chưa được sử dụng —" : "— Not used —")
                        : string.Join(", ", usedBy)
                };
            })
            .ToList();
    }

    /// <summary>
    /// Lazily yields the field names that a binding reads. A DataField binding yields its trimmed
    /// FieldName. An Expression binding yields the names found in its brace tokens.
    /// </summary>
    private static IEnumerable<string> GetReferencedFieldNames(ObjectValueBinding binding)
    {
        if (binding.SourceKind == ValueSourceKind.Field)
        {
            if (!string.IsNullOrWhiteSpace(binding.FieldName))
            {
                yield return binding.FieldName.Trim();
            }

            yield break;
        }

        // Any other source kind, or a blank expression, yields nothing.
        if (binding.SourceKind != ValueSourceKind.Expression || string.IsNullOrWhiteSpace(binding.Expression))
        {
            yield break;
        }

        // Scans the expression from left to right for "{...}" tokens. For example, "{Name} -
        // {Price:0.00} {#Page}" yields "Name" and "Price", and the "#" token is skipped.
        int searchIndex = 0;
        string expression = binding.Expression!;
        while (searchIndex < expression.Length)
        {
            int open = expression.IndexOf('{', searchIndex);
            if (open < 0)
            {
                yield break;
            }

            // A "{" with no later "}" ends the scan, so nothing after it is reported.
            int close = expression.IndexOf('}', open + 1);
            if (close < 0)
            {
                yield break;
            }

            string token = expression[(open + 1)..close].Trim();
            if (!string.IsNullOrWhiteSpace(token) && !token.StartsWith("#", StringComparison.Ordinal))
            {
                // Only text before a colon at index 1 or later is kept as the name. A token such
                // as ":x" has its colon at 0, so the whole token ":x" is yielded.
                int colon = token.IndexOf(':');
                string fieldName = colon > 0 ? token[..colon].Trim() : token;
                if (!string.IsNullOrWhiteSpace(fieldName))
                {
                    yield return fieldName;
                }
            }

            // Scanning resumes just after the closing brace, so tokens never overlap.
            searchIndex = close + 1;
        }
    }

    /// <summary>
    /// Builds a string-only preview table: a numbered "#" column followed by one column per field
    /// in ordinal order.
    /// </summary>
    private DataTable? BuildPreviewTable(IReadOnlyList<DataFieldDefinition> fields)
    {
        if (_session is null || fields.Count == 0)
        {
            return null;
        }

        var table = new DataTable();
        // The row-number column is typed int, so grid sorting on it is numeric rather than text
        // order.
        table.Columns.Add("#", typeof(int));
        // "#" is reserved up front, so a field shown as "#" gets the header "# (2)".
        var usedColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "#" };
        var fieldColumns = new List<(string FieldName, string ColumnName)>();
        foreach (DataFieldDefinition field in fields.OrderBy(static field => field.Ordinal))
        {
            // The header prefers the display name, then the field name, then the literal "Field".
            string originalName = string.IsNullOrWhiteSpace(field.DisplayName) ? field.Name : field.DisplayName;
            string baseColumnName = string.IsNullOrWhiteSpace(originalName) ? "Field" : originalName;
            string columnName = baseColumnName;
            int duplicateIndex = 2;
            // Repeated headers are numbered from 2, compared case-insensitively. For example, two
            // fields shown as "Code" become "Code" and "Code (2)".
            while (!usedColumns.Add(columnName))
            {
                columnName = $"{baseColumnName} ({duplicateIndex++})";
            }

            table.Columns.Add(columnName, typeof(string));
            // Record values are keyed by field Name, not by header, so each field's Name is paired
            // with its column for the row fill below.
            fieldColumns.Add((field.Name, columnName));
        }

        // Only the first MaximumPreviewRecords records are read from the session's record
        // sequence.
        foreach (VariableDataRecordContext record in _session.Records.Take(MaximumPreviewRecords))
        {
            DataRow row = table.NewRow();
            // Shows a one-based number: a RecordIndex of 0 displays as 1.
            row["#"] = record.RecordIndex + 1;
            foreach ((string fieldName, string columnName) in fieldColumns)
            {
                // A missing field key or a null value becomes an empty string, so every cell holds
                // a string.
                row[columnName] = record.Fields.TryGetValue(fieldName, out string? value) ? value ?? string.Empty : string.Empty;
            }

            table.Rows.Add(row);
        }

        return table;
    }

    /// <summary>
    /// Kinds not listed here are shown by their enum name.
    /// </summary>
    private string GetDataSourceTypeDisplay(DataSourceKind kind)
    {
        return kind switch
        {
            DataSourceKind.Excel => "Excel",
            DataSourceKind.Csv => "CSV",
            DataSourceKind.Text => "Text",
            DataSourceKind.Access => "Microsoft Access",
            DataSourceKind.SqlServer => "SQL Server",
            _ => kind.ToString()
        };
    }

    /// <summary>
    /// Field types not listed here show as "Unknown" or its Vietnamese text.
    /// </summary>
    private string GetFieldTypeDisplay(DataFieldType type)
    {
        return type switch
        {
            DataFieldType.Text => _vietnamese ? "Văn bản" : "Text",
            DataFieldType.Integer => _vietnamese ? "Số nguyên" : "Integer",
            DataFieldType.Decimal => _vietnamese ? "Số thập phân" : "Decimal",
            DataFieldType.Boolean => "Boolean",
            DataFieldType.DateTime => _vietnamese ? "Ngày/Giờ" : "Date/Time",
            _ => _vietnamese ? "Chưa xác định" : "Unknown"
        };
    }

    /// <summary>
    /// Row model for the health grid. The property names must match the Binding paths of the XAML
    /// columns.
    /// </summary>
    private sealed class HealthIssueRow
    {
        public required string SeverityDisplay { get; init; }

        public required string IssueDisplay { get; init; }

        public required string AffectedDisplay { get; init; }

        public required string Recommendation { get; init; }
    }

    /// <summary>
    /// Row model for the fields grid. UsageCount equals the number of entries in the UsedBy list,
    /// which is shown as a comma-separated string or a "not used" marker.
    /// </summary>
    private sealed class FieldUsageRow
    {
        public required string Name { get; init; }

        public required string TypeDisplay { get; init; }

        public int UsageCount { get; init; }

        public required string UsedBy { get; init; }
    }

    /// <summary>
    /// Each action handler records its choice, then sets DialogResult to true, which closes a
    /// window opened with ShowDialog. The Close button is marked IsCancel, so closing with it
    /// leaves RequestedAction at its default value.
    /// </summary>
    private void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        RequestedAction = DataSourceManagerAction.Refresh;
        DialogResult = true;
    }

    private void ChangeSourceButton_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern: the caller reads RequestedAction after the dialog returns true.
        RequestedAction = DataSourceManagerAction.ChangeSource;
        DialogResult = true;
    }

    private void EditDataButton_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern for Edit Data, which PopulateView enables only for file-like source kinds.
        RequestedAction = DataSourceManagerAction.EditData;
        DialogResult = true;
    }

    private void MapFieldsButton_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern for Map Fields, which PopulateView enables only when a session with fields
        // exists.
        RequestedAction = DataSourceManagerAction.MapFields;
        DialogResult = true;
    }
}
