/*
 * Imports a BarTender .btw label as a new, editable label document, started from a main-window
 * menu item. The click handler shows a modal progress overlay and parses the file on a worker
 * thread. Back on the UI thread it checks compatibility, resolves data-field bindings and builds
 * the document, turning each parsed shape, picture, text and barcode into a label object measured
 * in millimetres and clamped inside the template. Every exit path hides the overlay and writes a
 * diagnostics log, and the log's path is appended to the message shown to the user.
 */
using Microsoft.Win32;
using TalviRen.App.Services.Documents;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Licensing;
using TalviRen.App.Services.Printing;
using TalviRen.App.Services.RecentFiles;
using TalviRen.App.Services.Settings;
using TalviRen.App.ViewModels;
using TalviRen.App.Views.Controls;
using TalviRen.Core.Configuration;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Layout;
using TalviRen.Core.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace TalviRen.App.Views.Windows;

public partial class MainWindow : Window
{
        private const double Btw2016TextOriginOffsetXMm = 3.35;
        private const double Btw2016TextOriginOffsetYMm = 3.95;
        /// <summary>
        /// A mil is a thousandth of an inch, so 1000 mils times 0.0254 gives 25.4 mm; parsed shape,
        /// picture and barcode positions arrive in mils and are multiplied by this.
        /// </summary>
        private const double MillimetersPerMil = 0.0254;
        /// <summary>
        /// 96 device-independent pixels per inch divided by 72 points per inch.
        /// </summary>
        private const double DipsPerPoint = 1.3333333333333333;
        /// <summary>
        /// 25.4 millimetres per inch divided by 96 device-independent pixels per inch.
        /// </summary>
        private const double MillimetersPerDip = 0.26458333333333334;

        private DataSourceReconnectContext? _pendingDataSourceReconnect;
        private System.Windows.Controls.MenuItem? _connectExcelDataMenuItem;
        private System.Windows.Controls.MenuItem? _connectDelimitedTextDataMenuItem;
        private System.Windows.Controls.MenuItem? _connectAccessDataMenuItem;
        private System.Windows.Controls.MenuItem? _connectSqlServerDataMenuItem;
        private System.Windows.Controls.MenuItem? _manageDataSourceMenuItem;
        private System.Windows.Controls.MenuItem? _refreshDataMenuItem;
        private System.Windows.Controls.MenuItem? _editExcelDataMenuItem;
        private System.Windows.Controls.MenuItem? _editDelimitedTextDataMenuItem;
        private System.Windows.Controls.MenuItem? _editAccessDataMenuItem;
        private System.Windows.Controls.MenuItem? _disconnectDataSourceMenuItem;
        private System.Windows.Controls.MenuItem? _dataSourceStatusMenuItem;
        private System.Windows.Controls.Border? _variableDataNavigatorHost;
        private System.Windows.Controls.Button? _firstRecordButton;
        private System.Windows.Controls.Button? _previousRecordButton;
        private System.Windows.Controls.TextBox? _recordNumberTextBox;
        private System.Windows.Controls.TextBlock? _recordCountText;
        private System.Windows.Controls.Button? _nextRecordButton;
        private System.Windows.Controls.Button? _lastRecordButton;
        private readonly MainViewModel _viewModel;
        private readonly IDocumentFileService _documentFileService;
        private readonly ILabelPrintService _labelPrintService;
        private readonly IPrinterService _printerService;
        private readonly IRecentFilesService _recentFilesService;
        private readonly ILicenseService _licenseService;
        private readonly DocumentRecoveryService _documentRecoveryService;
        private readonly System.Windows.Threading.DispatcherTimer _recoveryTimer;

        /// <summary>
        /// The method is async void because it is an event handler, so the try/catch below is the
        /// only place where import failures become a message box instead of an unhandled exception.
        /// </summary>
        private async void ImportBarTenderMenuItem_Click(object sender, RoutedEventArgs e)
        {
                // Commits any edit still open in the UI before a new document is added, so the
                // current document's pending value is not lost when the active document changes.
                CommitPendingUiEdits();

                var dialog = new OpenFileDialog
                {
                        Title = UiLanguageService.CurrentLanguage == Services.Localization.UiLanguage.Vietnamese
                                ? "Nhập tệp BarTender"
                                : "Import BarTender File",
                        Filter = "BarTender format files (*.btw)|*.btw|All files (*.*)|*.*",
                        CheckFileExists = true,
                        Multiselect = false
                };

                // Cancelling the dialog, or closing it, gives false or null; nothing has been
                // shown yet, so there is nothing to undo.
                if (dialog.ShowDialog(this) != true)
                {
                        return;
                }

                var sourcePath = dialog.FileName;
                // The overlay is shown before the try block, so every return and the catch below
                // must call HideBarTenderImportProgress to clear the overlay and the wait cursor.
                ShowBarTenderImportProgress(
                        sourcePath,
                        UiLanguageService.CurrentLanguage == Services.Localization.UiLanguage.Vietnamese
                                ? $"Đang đọc và phân tích {Path.GetFileName(sourcePath)}..."
                                : $"Reading and analyzing {Path.GetFileName(sourcePath)}...");

                try
                {
                        // Let WPF paint the modal progress indicator before starting the potentially long-running import work.
                        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

                        // Only the file read and parse run on the thread pool; everything after
                        // the await resumes on the UI thread, because it touches WPF controls and
                        // the view model.
                        var import = await System.Threading.Tasks.Task.Run(() =>
                        {
                                var reader = new TalviRen.BartenderImport.Parsing.BtwTextImportReader();
                                return reader.Read(sourcePath);
                        });
                        // Compatibility is assessed before the empty check, so its result is ready
                        // for both the document build and the final report.
                        var compatibility = AnalyzeBarTenderCompatibility(import);

                        // If none of the four object lists has anything, a message and a
                        // diagnostics log are written, but no document is created or added.
                        if (import.TextObjects.Count == 0 &&
                                import.BarcodeObjects.Count == 0 &&
                                import.ShapeObjects.Count == 0 &&
                                import.PictureObjects.Count == 0)
                        {
                                HideBarTenderImportProgress();
                                var emptyMessage = BuildNoSupportedObjectMessage(import);
                                // Even with nothing imported, the log is written through the
                                // success path, because the parse itself did not throw.
                                var emptyDiagnosticsPath = TalviRen.App.Services.Importing.BarTenderImportDiagnostics.TryWriteSuccess(sourcePath, emptyMessage);
                                MessageBox.Show(
                                        this,
                                        AppendDiagnosticsPath(emptyMessage, emptyDiagnosticsPath),
                                        UiLanguageService.CurrentLanguage == Services.Localization.UiLanguage.Vietnamese
                                                ? "Nhập BarTender"
                                                : "BarTender Import",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Information);
                                return;
                        }

                        SetBarTenderImportProgressStatus(
                                UiLanguageService.CurrentLanguage == Services.Localization.UiLanguage.Vietnamese
                                        ? "Đang kiểm tra font và khả năng tương thích..."
                                        : "Checking fonts and compatibility...");
                        // Yields at Render priority so the new status text is painted before the
                        // binding resolution and document building that follow, which run on the
                        // UI thread.
                        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);

                        var dataBinding = ResolveBarTenderDataBinding(import);
                        SetBarTenderImportProgressStatus(
                                UiLanguageService.CurrentLanguage == Services.Localization.UiLanguage.Vietnamese
                                        ? $"Đang tạo {GetBarTenderImportedObjectCount(import)} đối tượng TalviRen..."
                                        : $"Creating {GetBarTenderImportedObjectCount(import)} TalviRen objects...");

                        // May throw BtwProbeException when the template size is unusable; the
                        // catch below turns it into an error message and a failure log.
                        var document = CreateDocumentFromBarTender(import, dataBinding, compatibility);

                        // The document is added to the view model before its data session is
                        // loaded, because TryLoadVariableDataSession works on a document that is
                        // already open.
                        _viewModel.AddDocument(
                                document,
                                UiLanguageService.CurrentLanguage == Services.Localization.UiLanguage.Vietnamese
                                        ? $"Đã nhập {Path.GetFileName(sourcePath)}."
                                        : $"Imported {Path.GetFileName(sourcePath)}.");

                        // A data session is loaded only when binding resolution produced a data
                        // source; unresolved fields alone do not trigger one.
                        if (dataBinding?.DataSource is not null)
                        {
                                TryLoadVariableDataSession(document);
                        }

                        UpdateVariableDataMenuState();

                        // Fitting to the view is requested after the document has been added and
                        // its variable data loaded.
                        FitDocumentAfterLayout(document);
                        // The report is built from the finished document, so it reflects what was
                        // actually created rather than only what was parsed.
                        var report = BuildBarTenderImportReport(import, document, dataBinding, compatibility);
                        var diagnosticsPath = TalviRen.App.Services.Importing.BarTenderImportDiagnostics.TryWriteSuccess(sourcePath, report);
                        report = AppendDiagnosticsPath(report, diagnosticsPath);

                        HideBarTenderImportProgress();

                        // Any parser warning, compatibility warning, font substitution or
                        // unresolved data field makes the result box show a warning icon instead
                        // of an information icon.
                        var hasWarnings = import.Warnings.Count > 0 || compatibility.Warnings.Count > 0 ||
                                                          compatibility.FontSubstitutions.Count > 0 ||
                                                          (dataBinding?.UnresolvedFields.Count ?? 0) > 0;
                        MessageBox.Show(
                                this,
                                report,
                                UiLanguageService.CurrentLanguage == Services.Localization.UiLanguage.Vietnamese
                                        ? "Nhập BarTender — S28.7"
                                        : "BarTender Import — S28.7",
                                MessageBoxButton.OK,
                                hasWarnings ? MessageBoxImage.Warning : MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                        // Hiding first restores the normal cursor and removes the overlay before
                        // the modal error box appears.
                        HideBarTenderImportProgress();
                        var isVietnamese = UiLanguageService.CurrentLanguage == Services.Localization.UiLanguage.Vietnamese;
                        var failureMessage = isVietnamese
                                ? $"Không thể nhập tệp BarTender.\n\n{ex.Message}"
                                : $"The BarTender file could not be imported.\n\n{ex.Message}";
                        // The exception itself is passed to the failure log along with the
                        // user-facing text, so the log can hold more detail than ex.Message.
                        var failureDiagnosticsPath = TalviRen.App.Services.Importing.BarTenderImportDiagnostics.TryWriteFailure(sourcePath, failureMessage, ex);

                        MessageBox.Show(
                                this,
                                AppendDiagnosticsPath(failureMessage, failureDiagnosticsPath),
                                isVietnamese ? "Nhập BarTender" : "BarTender Import",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                }
        }

        /// <summary>
        /// Sets up the overlay in indeterminate mode, because the import reports stages, not a
        /// percentage, and sets a global wait cursor that stays until HideBarTenderImportProgress
        /// clears it.
        /// </summary>
        private void ShowBarTenderImportProgress(string sourcePath, string status)
        {
                var isVietnamese = UiLanguageService.CurrentLanguage == Services.Localization.UiLanguage.Vietnamese;
                BarTenderImportProgressTitle.Text = isVietnamese ? "Đang nhập tệp BarTender" : "Importing BarTender file";
                // A blank or whitespace status falls back to a generic "Processing" line naming
                // the file.
                BarTenderImportProgressStatus.Text = string.IsNullOrWhiteSpace(status)
                        ? (isVietnamese ? $"Đang xử lý {Path.GetFileName(sourcePath)}..." : $"Processing {Path.GetFileName(sourcePath)}...")
                        : status;
                BarTenderImportProgressBar.IsIndeterminate = true;
                BarTenderImportOverlay.Visibility = Visibility.Visible;
                Mouse.OverrideCursor = Cursors.Wait;
        }

        /// <summary>
        /// Only changes the text; for it to be painted before further synchronous UI-thread work,
        /// the caller must yield to the dispatcher, as the handler does.
        /// </summary>
        private void SetBarTenderImportProgressStatus(string status)
        {
                BarTenderImportProgressStatus.Text = status;
        }

        /// <summary>
        /// Setting OverrideCursor to null gives cursor control back to the individual elements.
        /// </summary>
        private void HideBarTenderImportProgress()
        {
                BarTenderImportOverlay.Visibility = Visibility.Collapsed;
                Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Builds a single-label document the size of the BarTender template, then adds objects in
        /// a fixed order: shapes, pictures, texts, barcodes. One shared counter gives each object a
        /// rising ZIndex, so later groups draw above earlier ones.
        /// </summary>
        private LabelDocument CreateDocumentFromBarTender(
                TalviRen.BartenderImport.Models.BtwTextImportResult import,
                BarTenderDataBindingResolution? dataBinding,
                BarTenderCompatibilityAssessment compatibility)
        {
                var probe = import.Probe;
                // The template size must be present and positive; later clamps use it as an upper
                // bound, and a non-positive bound would make Math.Clamp throw.
                if (probe.TemplateWidthMm is null ||
                        probe.TemplateHeightMm is null ||
                        probe.TemplateWidthMm.Value <= 0 ||
                        probe.TemplateHeightMm.Value <= 0)
                {
                        throw new TalviRen.BartenderImport.Parsing.BtwProbeException(
                                "The BTW file does not expose a usable template size.");
                }

                var width = probe.TemplateWidthMm.Value;
                var height = probe.TemplateHeightMm.Value;
                var baseName = Path.GetFileNameWithoutExtension(probe.SourcePath);

                // The document starts as modified with no file path, so it counts as unsaved. It
                // prints in design-only mode with no printer chosen, and uses one cell with zero
                // margins and gaps, so the paper and template sizes are the same.
                var document = new LabelDocument
                {
                        Name = $"{baseName}.slabel",
                        FilePath = null,
                        IsModified = true,
                        Printer = new PrinterConfiguration
                        {
                                DesignOnly = true,
                                PrinterName = null,
                                ResolutionDpi = null
                        },
                        Paper = new PaperSettings
                        {
                                Name = "BarTender Import",
                                Width = width,
                                Height = height,
                                Orientation = PaperOrientation.Portrait,
                                IsUserDefined = true
                        },
                        Layout = new LabelLayout
                        {
                                SizingMode = LayoutSizingMode.FullyManual,
                                Rows = 1,
                                Columns = 1,
                                MarginLeft = 0,
                                MarginTop = 0,
                                MarginRight = 0,
                                MarginBottom = 0,
                                TemplateWidth = width,
                                TemplateHeight = height,
                                HorizontalGap = 0,
                                VerticalGap = 0
                        },
                        Shape = new LabelShapeSettings
                        {
                                Shape = LabelShapeKind.Rectangle,
                                PrintOutline = false
                        },
                        RegionalFormatting = _regionalFormatSettingsStore.Load()
                };

                // A resolved data source is attached and chosen as the print source; without one,
                // the document keeps the default variable-data settings.
                if (dataBinding?.DataSource is not null)
                {
                        document.VariableData.DataSource = dataBinding.DataSource;
                        document.VariableData.PrintSource = PrintSourcePreference.DataRecords;
                }

                // Only the first text marked as a serialization counter configures the document's
                // counter; later counter texts are still added as objects but do not reconfigure
                // it.
                var importedCounterConfigured = false;
                var zIndex = 0;

                foreach (var shape in import.ShapeObjects)
                {
                        var rectangle = CreateShapeObjectFromBarTender(shape, width, height, zIndex++);
                        document.Objects.Add(rectangle);
                }

                foreach (var picture in import.PictureObjects)
                {
                        var image = CreatePictureObjectFromBarTender(picture, width, height, zIndex++);
                        document.Objects.Add(image);
                }

                foreach (var text in import.TextObjects)
                {
                        // Text objects get the compatibility font substitutions so that missing
                        // fonts are replaced consistently with the report.
                        var textObject = CreateTextObjectFromBarTender(text, compatibility.FontSubstitutions, width, height, zIndex++);
                        document.Objects.Add(textObject);

                        if (text.IsSerializationCounter && !importedCounterConfigured)
                        {
                                ConfigureImportedCounter(document, text);
                                importedCounterConfigured = true;
                        }
                }

                foreach (var barcode in import.BarcodeObjects)
                {
                        // Barcodes are created last, so they get the highest z-indices and draw
                        // above shapes, pictures and text.
                        var barcodeObject = CreateBarcodeObjectFromBarTender(barcode, dataBinding, compatibility.FontSubstitutions, width, height, zIndex++);
                        document.Objects.Add(barcodeObject);
                }

                return document;
        }

        /// <summary>
        /// Maps a parsed shape to an ellipse, a rectangle or, for any other kind, a line, all with
        /// a transparent fill and a black stroke.
        /// </summary>
        private static LabelObject CreateShapeObjectFromBarTender(
                TalviRen.BartenderImport.Models.BtwShapeElement source,
                double templateWidthMm,
                double templateHeightMm,
                int zIndex)
        {
                // Positions are clamped into the template. For example, 1000 mils becomes 25.4 mm,
                // and on a 20 mm wide template that clamps to 20.
                var x = System.Math.Clamp(source.XMils * MillimetersPerMil, 0, templateWidthMm);
                var y = System.Math.Clamp(source.YMils * MillimetersPerMil, 0, templateHeightMm);
                // Size is kept between 0.1 mm and the space left to the template edge. For
                // example, on a 50 mm template with x = 45 mm, a 10 mm width becomes 5. The
                // Math.Max keeps the upper bound at least 0.1, so Math.Clamp never gets min above
                // max.
                var width = System.Math.Clamp(source.WidthMils * MillimetersPerMil, 0.1, System.Math.Max(0.1, templateWidthMm - x));
                var height = System.Math.Clamp(source.HeightMils * MillimetersPerMil, 0.1, System.Math.Max(0.1, templateHeightMm - y));
                // Points are converted to millimetres at 25.4 / 72, so 1 pt is about 0.353 mm; the
                // result is then held between 0.08 mm and 5 mm.
                var strokeThickness = System.Math.Clamp(source.StrokeWidthPoints * 25.4 / 72.0, 0.08, 5.0);

                if (source.Kind is TalviRen.BartenderImport.Models.BtwShapeKind.Rectangle or TalviRen.BartenderImport.Models.BtwShapeKind.Ellipse)
                {
                        if (source.Kind == TalviRen.BartenderImport.Models.BtwShapeKind.Ellipse)
                        {
                                return new EllipseObject
                                {
                                        Name = source.Name,
                                        X = x,
                                        Y = y,
                                        Width = width,
                                        Height = height,
                                        Rotation = source.RotationDegrees,
                                        ZIndex = zIndex,
                                        IsLocked = false,
                                        IsVisible = true,
                                        FillColor = "#00FFFFFF",
                                        StrokeColor = "#FF000000",
                                        StrokeThickness = strokeThickness,
                                        LineStyle = LabelLineStyle.Solid
                                };
                        }

                        return new RectangleObject
                        {
                                Name = source.Name,
                                X = x,
                                Y = y,
                                Width = width,
                                Height = height,
                                Rotation = source.RotationDegrees,
                                ZIndex = zIndex,
                                IsLocked = false,
                                IsVisible = true,
                                FillColor = "#00FFFFFF",
                                StrokeColor = "#FF000000",
                                StrokeThickness = strokeThickness,
                                CornerRadius = 0
                        };
                }

                // A line is drawn as a thin box. Its cross-size is the stroke plus 0.35 mm, but at
                // least 0.6 mm; a 1 pt stroke of about 0.353 mm gives about 0.703 mm.
                var lineThickness = System.Math.Max(0.6, strokeThickness + 0.35);
                // A line counts as vertical only when its rotation is within 0.1 degree of 90 or
                // 270; every other angle uses the horizontal layout.
                var isVertical = System.Math.Abs(source.RotationDegrees - 90d) < 0.1 || System.Math.Abs(source.RotationDegrees - 270d) < 0.1;

                var lineX = source.XMils * MillimetersPerMil;
                var lineY = source.YMils * MillimetersPerMil;
                double lineWidth;
                double lineHeight;

                if (isVertical)
                {
                        lineWidth = lineThickness;
                        lineHeight = System.Math.Max(0.1, source.HeightMils * MillimetersPerMil);
                        // Shifts the box left by half its thickness so it is centred on the source
                        // x coordinate; the horizontal branch does the same vertically around y.
                        lineX = lineX - (lineThickness / 2.0);
                }
                else
                {
                        lineWidth = System.Math.Max(0.1, source.WidthMils * MillimetersPerMil);
                        lineHeight = lineThickness;
                        lineY = lineY - (lineThickness / 2.0);
                }

                // Unlike rectangles, line positions are only floored at zero here, and the length
                // is then cut to the remaining template space with a 0.1 mm minimum.
                lineX = System.Math.Max(0.0, lineX);
                lineY = System.Math.Max(0.0, lineY);
                lineWidth = System.Math.Min(lineWidth, System.Math.Max(0.1, templateWidthMm - lineX));
                lineHeight = System.Math.Min(lineHeight, System.Math.Max(0.1, templateHeightMm - lineY));

                return new LineObject
                {
                        Name = source.Name,
                        X = lineX,
                        Y = lineY,
                        Width = lineWidth,
                        Height = lineHeight,
                        Rotation = source.RotationDegrees,
                        ZIndex = zIndex,
                        IsLocked = false,
                        IsVisible = true,
                        StrokeColor = "#FF000000",
                        StrokeThickness = strokeThickness,
                        LineStyle = LabelLineStyle.Solid
                };
        }

        /// <summary>
        /// Uses the same mil conversion and template clamping as shapes. Rotation is always 0, and
        /// the image stretches to fill its box with aspect ratio unlocked, so the clamped box sets
        /// the displayed proportions.
        /// </summary>
        private static ImageObject CreatePictureObjectFromBarTender(
                TalviRen.BartenderImport.Models.BtwPictureElement source,
                double templateWidthMm,
                double templateHeightMm,
                int zIndex)
        {
                var x = System.Math.Clamp(source.XMils * MillimetersPerMil, 0, templateWidthMm);
                var y = System.Math.Clamp(source.YMils * MillimetersPerMil, 0, templateHeightMm);
                var width = System.Math.Clamp(source.WidthMils * MillimetersPerMil, 0.1, System.Math.Max(0.1, templateWidthMm - x));
                var height = System.Math.Clamp(source.HeightMils * MillimetersPerMil, 0.1, System.Math.Max(0.1, templateHeightMm - y));

                return new ImageObject
                {
                        Name = source.Name,
                        X = x,
                        Y = y,
                        Width = width,
                        Height = height,
                        Rotation = 0.0,
                        ZIndex = zIndex,
                        IsLocked = false,
                        IsVisible = true,
                        FileName = source.FileName,
                        MimeType = source.MimeType,
                        ImageDataBase64 = source.ImageDataBase64,
                        PixelWidth = source.PixelWidth,
                        PixelHeight = source.PixelHeight,
                        DpiX = source.DpiX,
                        DpiY = source.DpiY,
                        ContentMode = ImageContentMode.Stretch,
                        LockAspectRatio = false,
                        Opacity = 1.0
                };
        }

        /// <summary>
        /// Converts a parsed barcode into a barcode object, mapping its symbology, size, data
        /// binding, quiet zone and human-readable text settings, and filling the rest with fixed
        /// defaults.
        /// </summary>
        private static TalviRen.Core.Models.BarcodeObject CreateBarcodeObjectFromBarTender(
                TalviRen.BartenderImport.Models.BtwBarcodeElement source,
                BarTenderDataBindingResolution? dataBinding,
                IReadOnlyDictionary<string, string> fontSubstitutions,
                double templateWidthMm,
                double templateHeightMm,
                int zIndex)
        {
                // Each symbology the importer reads maps to its own; an Unknown one becomes
                // Code128.
                var symbology = source.Symbology switch
                {
                        TalviRen.BartenderImport.Models.BtwBarcodeSymbology.Code128 => TalviRen.Core.Models.BarcodeSymbology.Code128,
                        TalviRen.BartenderImport.Models.BtwBarcodeSymbology.Ean13 => TalviRen.Core.Models.BarcodeSymbology.Ean13,
                        TalviRen.BartenderImport.Models.BtwBarcodeSymbology.Ean8 => TalviRen.Core.Models.BarcodeSymbology.Ean8,
                        TalviRen.BartenderImport.Models.BtwBarcodeSymbology.UpcA => TalviRen.Core.Models.BarcodeSymbology.UpcA,
                        TalviRen.BartenderImport.Models.BtwBarcodeSymbology.UpcE => TalviRen.Core.Models.BarcodeSymbology.UpcE,
                        _ => TalviRen.Core.Models.BarcodeSymbology.Code128
                };
                // Catalog metadata for the chosen symbology supplies the default size, quiet zone,
                // human-readable default and guard-bar support used below.
                var metadata = TalviRen.Barcode.BarcodeCatalog.Get(symbology);

                // Barcode positions are only floored at zero, not clamped to the template, so a
                // barcode can start beyond the template edge; the size clamps then fall back to
                // their 1 mm minimum.
                var x = System.Math.Max(0d, source.XMils * MillimetersPerMil);
                var y = System.Math.Max(0d, source.YMils * MillimetersPerMil);
                // Barcode sizes arrive in millimetres; a zero or negative size falls back to the
                // catalog default, and the result is kept between 1 mm and the space left to the
                // template edge.
                var width = System.Math.Clamp(source.WidthMm > 0 ? source.WidthMm : metadata.DefaultWidthMm, 1d, System.Math.Max(1d, templateWidthMm - x));
                var height = System.Math.Clamp(source.HeightMm > 0 ? source.HeightMm : metadata.DefaultHeightMm, 1d, System.Math.Max(1d, templateHeightMm - y));
                var fieldName = string.Empty;
                var staticValue = source.Data ?? string.Empty;

                // The barcode becomes field-bound only when the source is bound and the
                // resolution's field map knows its field; otherwise it stays static with the
                // parsed data.
                if (source.IsFieldBound && dataBinding is not null && dataBinding.FieldMap.TryGetValue(source.FieldName, out var mappedField))
                {
                        fieldName = mappedField;
                        // When the data source supplied a preview value for the mapped field, it
                        // replaces the parsed data as the shown value; a null preview becomes an
                        // empty string.
                        if (dataBinding.PreviewValues.TryGetValue(fieldName, out var previewValue))
                        {
                                staticValue = previewValue ?? string.Empty;
                        }
                }

                // A static binding uses one value for static, preview and fallback. A data-field
                // binding has no static value, previews the data-source value and falls back to
                // the original parsed data.
                var valueBinding = string.IsNullOrWhiteSpace(fieldName)
                        ? new ObjectValueBinding
                        {
                                SourceKind = ValueSourceKind.Static,
                                StaticValue = staticValue,
                                PreviewValue = staticValue,
                                FallbackValue = staticValue
                        }
                        : new ObjectValueBinding
                        {
                                SourceKind = ValueSourceKind.Field,
                                FieldName = fieldName,
                                StaticValue = string.Empty,
                                PreviewValue = staticValue,
                                FallbackValue = source.Data ?? string.Empty
                        };

                // An explicit, positive module width switches sizing to ModuleWidth and keeps that
                // width; otherwise the barcode is fitted to its box and 0.25 mm is stored as the
                // module width.
                var explicitModuleWidth = source.ModuleWidthMm ?? 0d;
                var hasExplicitModuleWidth = explicitModuleWidth > 0d;

                // Rotation is always 0, and colours use the #AARRGGBB form: opaque black bars on
                // an opaque white background.
                var barcode = new TalviRen.Core.Models.BarcodeObject
                {
                        Name = source.Name,
                        X = x,
                        Y = y,
                        Width = width,
                        Height = height,
                        Rotation = 0d,
                        ZIndex = zIndex,
                        IsLocked = false,
                        IsVisible = true,
                        Data = staticValue,
                        DataBinding = valueBinding,
                        Symbology = symbology,
                        SizingMode = hasExplicitModuleWidth ? BarcodeSizingMode.FixedModule : BarcodeSizingMode.AutoFit,
                        ModuleWidthMm = hasExplicitModuleWidth ? explicitModuleWidth : 0.25d,
                        QuietZoneMode = symbology == TalviRen.Core.Models.BarcodeSymbology.Code128
                            ? BarcodeQuietZoneMode.Automatic
                            : BarcodeQuietZoneMode.Custom,
                        QuietZoneModules = symbology == TalviRen.Core.Models.BarcodeSymbology.Code128 ? 0 : metadata.AutomaticQuietZoneModules,
                        ShowHumanReadableText = source.ShowHumanReadableText && metadata.DefaultShowHumanReadableText,
                        HumanReadableContentMode = BarcodeHumanReadableContentMode.EncodedData,
                        HumanReadableText = string.Empty,
                        HumanReadablePosition = BarcodeHumanReadablePosition.Below,
                        HumanReadableFitMode = BarcodeHumanReadableFitMode.AutoFit,
                        HumanReadableGapMm = 0d,
                        HumanReadableFontFamily = ResolveImportedFontFamilyName(source.HumanReadableFontFamily, fontSubstitutions),
                        HumanReadableFontSize = System.Math.Clamp(source.HumanReadableFontSizePoints, 1d, 200d),
                        HumanReadableBold = source.HumanReadableBold,
                        HumanReadableItalic = source.HumanReadableItalic,
                        HumanReadableUnderline = source.HumanReadableUnderline,
                        HumanReadableAlignment = TextHorizontalAlignment.Center,
                        HumanReadableCharacterSpacingMm = 0d,
                        HumanReadableColor = "#FF000000",
                        ExtendGuardBars = metadata.SupportsExtendedGuardBars,
                        GuardBarExtensionMm = 1.5d,
                        EanLeadingDigitVerticalOffsetMm = -0.5d,
                        EanLeadingDigitGuardGapMm = 0.5d,
                        IsGs1 = false,
                        ErrorCorrectionLevel = BarcodeErrorCorrectionLevel.Medium,
                        CharacterSet = "UTF-8",
                        ForegroundColor = "#FF000000",
                        BackgroundColor = "#FFFFFFFF",
                        ShowQrLogo = false,
                        QrLogoSizePercent = 15d,
                        QrLogoBackgroundEnabled = true
                };

                return barcode;
        }
}
