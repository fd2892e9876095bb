using System.Drawing;
using System.IO;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalviRen.App.Services.Licensing;
using TalviRen.Barcode;
using TalviRen.Core.Configuration;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace TalviRen.App.Services.Printing;

public sealed class LabelPrintService : ILabelPrintService
{
    private const int DefaultPrinterDpi = 203;
    private const double DriverMediaMatchToleranceMm = 0.25;

    private readonly LabelSheetVisualFactory _visualFactory;
    private readonly IBarcodeEncoder _barcodeEncoder;
    private readonly ILicenseService _licenseService;
    private readonly PrinterProfileStore _printerProfileStore;

    public LabelPrintService()
        : this(LicenseService.CreateDefault())
    {
    }

    public LabelPrintService(ILicenseService licenseService)
    {
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _barcodeEncoder = new ZxingBarcodeEncoder();
        _visualFactory = new LabelSheetVisualFactory(_barcodeEncoder);
        _printerProfileStore = new PrinterProfileStore();
    }

    public FrameworkElement CreatePreview(LabelDocument document, string printerName)
    {
        return CreatePreview(document, printerName, recordContext: null);
    }

    public FrameworkElement CreatePreview(LabelDocument document, string printerName, VariableDataRecordContext? recordContext)
    {
        ArgumentNullException.ThrowIfNull(document);

        var structureIssues = GetDocumentStructureIssues(document);
        var blocking = structureIssues.FirstOrDefault(issue => issue.Severity == LabelPrintIssueSeverity.Error);
        if (blocking is not null)
        {
            throw new InvalidOperationException(blocking.Message);
        }

        var targetDpi = ResolveTargetDpi(document, printerName);
        var logicalSheet = _visualFactory.CreateSheet(document, targetDpi, showPaperEdge: true, recordContext);
        var printAccess = _licenseService.GetPrintAccess(1);
        if (printAccess.RequiresWatermark)
        {
            TesterPrintWatermarkRenderer.Apply(logicalSheet, document, printAccess.WatermarkText);
        }

        return ApplyPrinterCalibration(document, logicalSheet, printerName);
    }

    public FrameworkElement CreatePreview(LabelDocument document, string printerName, VariableDataRecordContext? recordContext, int maximumLabelSlots)
    {
        ArgumentNullException.ThrowIfNull(document);

        var structureIssues = GetDocumentStructureIssues(document);
        var blocking = structureIssues.FirstOrDefault(issue => issue.Severity == LabelPrintIssueSeverity.Error);
        if (blocking is not null)
        {
            throw new InvalidOperationException(blocking.Message);
        }

        var targetDpi = ResolveTargetDpi(document, printerName);
        var logicalSheet = _visualFactory.CreateSheet(document, targetDpi, showPaperEdge: true, recordContext, maximumLabelSlots);
        var printAccess = _licenseService.GetPrintAccess(1);
        if (printAccess.RequiresWatermark)
        {
            TesterPrintWatermarkRenderer.Apply(logicalSheet, document, printAccess.WatermarkText);
        }

        return ApplyPrinterCalibration(document, logicalSheet, printerName);
    }

    public IReadOnlyList<LabelPrintIssue> GetValidationIssues(LabelDocument document, string printerName)
    {
        ArgumentNullException.ThrowIfNull(document);

        var issues = new List<LabelPrintIssue>();
        issues.AddRange(GetDocumentStructureIssues(document));

        if (string.IsNullOrWhiteSpace(printerName))
        {
            issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                "Printer",
                "No printer is selected.",
                "Select an installed label printer before printing."));
        }
        else if (!PrinterExists(printerName))
        {
            issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                "Printer",
                $"The printer '{printerName}' is not available.",
                "Select another installed printer."));
        }

        if (issues.Any(issue => issue.Severity == LabelPrintIssueSeverity.Error && issue.Source == "Document"))
        {
            return issues;
        }

        var documentUsesCounter = DocumentUsesCounter(document);
        var counter = document.VariableData?.Counter ?? new CounterDefinition();
        if (documentUsesCounter && !counter.IsEnabled)
        {
            issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                "Counter / Serial",
                "One or more Text/Barcode objects use Counter / Serial, but the sequence is disabled for this print job.",
                "Enable Counter / Serial in Print Preview or change those objects back to Static/Data field/Expression."));
        }
        else if (counter.IsEnabled && !documentUsesCounter)
        {
            issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Warning,
                "Counter / Serial",
                "Counter / Serial is enabled, but no Text or Barcode object currently uses the sequence.",
                "Set a Text or Barcode object's Variable Data source to Counter / Serial if the sequence should appear on the label."));
        }

        var printAccess = _licenseService.GetPrintAccess(1);
        if (!printAccess.CanPrint)
        {
            issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                "License",
                printAccess.Message,
                "Open Help > About to request or activate a valid TalviRen license."));
        }

        var targetDpi = ResolveTargetDpi(document, printerName);
        issues.AddRange(PrintPreflightService.EvaluateDocument(document, targetDpi));
        issues.AddRange(GetBarcodeIssues(document, targetDpi));

        return issues;
    }

    public LabelPrintResult Print(LabelDocument document, string printerName, int copies)
    {
        ArgumentNullException.ThrowIfNull(document);

        if (string.IsNullOrWhiteSpace(printerName))
        {
            return LabelPrintResult.Failed("No printer is selected.");
        }

        copies = Math.Clamp(copies, 1, 999);
        var counter = document.VariableData?.Counter ?? new CounterDefinition();
        if (counter.IsEnabled && DocumentUsesCounter(document))
        {
            var currentLabelPlan = PrintJobPlanner.CreateCurrentLabelPlan(copies);
            return Print(document, printerName, currentLabelPlan);
        }

        var printAccess = _licenseService.GetPrintAccess(copies);
        if (!printAccess.CanPrint)
        {
            return LabelPrintResult.Failed(printAccess.Message);
        }

        try
        {
            var validationIssues = GetValidationIssues(document, printerName)
                .Where(issue => issue.Severity == LabelPrintIssueSeverity.Error)
                .ToArray();

            if (validationIssues.Length > 0)
            {
                return LabelPrintResult.Failed(string.Join(Environment.NewLine + Environment.NewLine, validationIssues.Select(issue => $"{issue.Source}: {issue.Message}")));
            }

            using var printServer = new LocalPrintServer();
            using var printQueue = printServer.GetPrintQueue(printerName);
            var printDialog = new System.Windows.Controls.PrintDialog
            {
                PrintQueue = printQueue
            };

            ApplyDocumentPrintTicket(printDialog, document, copies: 1);

            var targetDpi = ResolveTargetDpi(document, printDialog.PrintTicket, printerName);
            var labelSlotsPerPhysicalPage = Math.Max(1, document.Layout.Rows) * Math.Max(1, document.Layout.Columns);
            var pageSize = new Size(
                Math.Max(1d, MillimetersToDips(document.Paper.Width)),
                Math.Max(1d, MillimetersToDips(document.Paper.Height)));

            var paginator = new CurrentLabelPrintDocumentPaginator(
                copies,
                labelSlotsPerPhysicalPage,
                pageSize,
                labelSlots =>
                {
                    var logicalSheet = _visualFactory.CreateSheet(document, targetDpi, showPaperEdge: false, recordContext: null, labelSlots);
                    if (printAccess.RequiresWatermark)
                    {
                        TesterPrintWatermarkRenderer.Apply(logicalSheet, document, printAccess.WatermarkText);
                    }

                    var calibratedSheet = ApplyPrinterCalibration(document, logicalSheet, printerName);
                    var physicalPage = CreatePhysicalPageVisual(document, calibratedSheet, ShouldUseOppositePhysicalFeedDirection(printerName));
                    PrepareForRendering(physicalPage);
                    return physicalPage;
                });

            if (ShouldUseGdiCompatibilityPrinting(printerName))
            {
                PrintPaginatorWithGdi(paginator, document, printerName, targetDpi, document.Name);
            }
            else
            {
                printDialog.PrintDocument(paginator, document.Name);
            }

            _licenseService.RecordSuccessfulPrint(copies);
            return LabelPrintResult.Printed();
        }
        catch (Exception ex)
        {
            return LabelPrintResult.Failed(ex.Message);
        }
    }

    public LabelPrintResult Print(LabelDocument document, string printerName, PrintJobPlan printJobPlan)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(printJobPlan);

        if (string.IsNullOrWhiteSpace(printerName))
        {
            return LabelPrintResult.Failed("No printer is selected.");
        }

        if (!printJobPlan.IsValid || printJobPlan.TotalLabels <= 0 ||
            printJobPlan.SourceMode == PrintJobSourceMode.DataRecords && printJobPlan.Records.Count == 0)
        {
            return LabelPrintResult.Failed("The print job is not valid.");
        }

        if (printJobPlan.TotalLabels > int.MaxValue)
        {
            return LabelPrintResult.Failed("The print job contains too many labels for one Windows print operation.");
        }

        var copies = (int)printJobPlan.TotalLabels;
        var counter = document.VariableData?.Counter ?? new CounterDefinition();
        if (counter.IsEnabled && !counter.TryValidateForPrintJob(printJobPlan.TotalLabels, out var counterIssue, out _, out _, printJobPlan.SourceMode == PrintJobSourceMode.CurrentLabel))
        {
            return LabelPrintResult.Failed(counterIssue);
        }

        var printAccess = _licenseService.GetPrintAccess(copies);
        if (!printAccess.CanPrint)
        {
            return LabelPrintResult.Failed(printAccess.Message);
        }

        try
        {
            var issues = new List<LabelPrintIssue>(GetValidationIssues(document, printerName));
            issues.AddRange(GetResolvedPrintJobBarcodeIssues(document, printJobPlan, counter));
            var validationIssues = issues
                .Where(issue => issue.Severity == LabelPrintIssueSeverity.Error)
                .ToArray();

            if (validationIssues.Length > 0)
            {
                return LabelPrintResult.Failed(string.Join(Environment.NewLine + Environment.NewLine, validationIssues.Select(issue => $"{issue.Source}: {issue.Message}")));
            }

            using var printServer = new LocalPrintServer();
            using var printQueue = printServer.GetPrintQueue(printerName);
            var printDialog = new System.Windows.Controls.PrintDialog
            {
                PrintQueue = printQueue
            };

            ApplyDocumentPrintTicket(printDialog, document, copies: 1);

            var targetDpi = ResolveTargetDpi(document, printDialog.PrintTicket, printerName);
            var labelSlotsPerPhysicalPage = Math.Max(1, document.Layout.Rows) * Math.Max(1, document.Layout.Columns);
            var pageSize = new Size(
                Math.Max(1d, MillimetersToDips(document.Paper.Width)),
                Math.Max(1d, MillimetersToDips(document.Paper.Height)));

            var paginator = new VariableDataPrintDocumentPaginator(
                printJobPlan,
                labelSlotsPerPhysicalPage,
                pageSize,
                counter,
                document.RegionalFormatting,
                pageRecords =>
                {
                    var logicalSheet = _visualFactory.CreateVariableDataSheet(document, targetDpi, showPaperEdge: false, pageRecords);
                    if (printAccess.RequiresWatermark)
                    {
                        TesterPrintWatermarkRenderer.Apply(logicalSheet, document, printAccess.WatermarkText);
                    }

                    var calibratedSheet = ApplyPrinterCalibration(document, logicalSheet, printerName);
                    var physicalPage = CreatePhysicalPageVisual(document, calibratedSheet, ShouldUseOppositePhysicalFeedDirection(printerName));
                    PrepareForRendering(physicalPage);
                    return physicalPage;
                });

            if (ShouldUseGdiCompatibilityPrinting(printerName))
            {
                PrintPaginatorWithGdi(paginator, document, printerName, targetDpi, document.Name);
            }
            else
            {
                printDialog.PrintDocument(paginator, document.Name);
            }

            _licenseService.RecordSuccessfulPrint(copies);
            AdvanceCounterCheckpointAfterSuccessfulPrint(document, printJobPlan.TotalLabels);
            return LabelPrintResult.Printed();
        }
        catch (Exception ex)
        {
            return LabelPrintResult.Failed(ex.Message);
        }
    }

    private static void AdvanceCounterCheckpointAfterSuccessfulPrint(LabelDocument document, long totalPhysicalLabels)
    {
        var counter = document.VariableData?.Counter ?? new CounterDefinition();
        if (!counter.IsEnabled || !counter.ContinueFromNextValue || !DocumentUsesCounter(document) ||
            !counter.TryGetNextRangeAfterPrint(totalPhysicalLabels, out var nextStart, out var nextEnd))
        {
            return;
        }

        counter.StartValue = nextStart;
        if (counter.RangeMode == CounterRangeMode.EndValue)
        {
            counter.EndValue = nextEnd;
        }

        document.IsModified = true;
    }

    private static IReadOnlyList<LabelPrintIssue> GetDocumentStructureIssues(LabelDocument document)
    {
        var issues = new List<LabelPrintIssue>();

        if (document.Paper.Width <= 0d || document.Paper.Height <= 0d)
        {
            issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                "Document",
                "The paper size is invalid.",
                "Open Page Setup and select a valid paper size."));
        }

        if (document.Layout.Rows <= 0 || document.Layout.Columns <= 0 || document.Layout.TemplateWidth <= 0d || document.Layout.TemplateHeight <= 0d)
        {
            issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                "Document",
                "The label layout is invalid.",
                "Open Page Setup and correct the template, rows and columns."));
        }

        var designWidth = PaperGeometry.GetDesignWidth(document.Paper);
        var designHeight = PaperGeometry.GetDesignHeight(document.Paper);
        if (document.Layout.RequiredWidth > designWidth + 0.01d ||
            document.Layout.RequiredHeight > designHeight + 0.01d)
        {
            issues.Add(new LabelPrintIssue(
                LabelPrintIssueSeverity.Error,
                "Document",
                "The label layout does not fit inside the selected paper size.",
                "Open Page Setup and correct the margins, gaps, rows or columns."));
        }

        return issues;
    }

    private IReadOnlyList<LabelPrintIssue> GetBarcodeIssues(LabelDocument document, int targetDpi)
    {
        var issues = new List<LabelPrintIssue>();
        var barcodes = document.Objects
            .OfType<BarcodeObject>()
            .Where(item => item.IsVisible && !BindingUsesCounter(item.DataBinding))
            .ToArray();

        foreach (var barcode in barcodes)
        {
            var rotation = NormalizeRightAngle(barcode.Rotation);
            var isVertical = rotation is 90d or 270d;
            var widthMm = isVertical ? barcode.Height : barcode.Width;
            var heightMm = isVertical ? barcode.Width : barcode.Height;
            var quality = BarcodeQualityValidator.Validate(barcode, _barcodeEncoder, targetDpi, widthMm, heightMm);
            if (!quality.IsValid || quality.Quality == BarcodePrintQualityLevel.Invalid)
            {
                issues.Add(new LabelPrintIssue(
                    LabelPrintIssueSeverity.Error,
                    barcode.Name,
                    quality.ToDisplayText(),
                    "Correct the barcode data or sizing before printing."));
            }
            else if (quality.Quality == BarcodePrintQualityLevel.Warning)
            {
                issues.Add(new LabelPrintIssue(
                    LabelPrintIssueSeverity.Warning,
                    barcode.Name,
                    quality.ToDisplayText(),
                    "Review the barcode quality. Printing remains available."));
            }
        }

        return issues;
    }

    private IReadOnlyList<LabelPrintIssue> GetResolvedPrintJobBarcodeIssues(LabelDocument document, PrintJobPlan printJobPlan, CounterDefinition counter)
    {
        var issues = new List<LabelPrintIssue>();
        var barcodes = document.Objects
            .OfType<BarcodeObject>()
            .Where(item => item.IsVisible && item.DataBinding.SourceKind != ValueSourceKind.Static)
            .ToArray();
        if (barcodes.Length == 0)
        {
            return issues;
        }

        var shouldApplyCounter = counter.IsEnabled && barcodes.Any(barcode => BindingUsesCounter(barcode.DataBinding));
        if (!shouldApplyCounter && printJobPlan.SourceMode == PrintJobSourceMode.DataRecords)
        {
            foreach (var recordPlan in printJobPlan.Records)
            {
                ValidateBarcodeContext(barcodes, recordPlan.Record, $"record {recordPlan.RecordNumber:N0}", issues);
                if (issues.Count >= 20)
                {
                    return issues;
                }
            }

            return issues;
        }

        var counterOccurrence = 0L;
        if (printJobPlan.SourceMode == PrintJobSourceMode.CurrentLabel)
        {
            var context = new VariableDataRecordContext(
                recordIndex: 0,
                fields: new Dictionary<string, string>(),
                variables: null,
                fieldTypes: null);
            context.ApplyRegionalFormatting(document.RegionalFormatting);
            for (; counterOccurrence < printJobPlan.TotalLabels; counterOccurrence++)
            {
                var physicalContext = ApplyCounterToContext(context, counter, counterOccurrence);
                ValidateBarcodeContext(barcodes, physicalContext, $"label {counterOccurrence + 1:N0}", issues);
                if (issues.Count >= 20)
                {
                    return issues;
                }
            }
        }
        else
        {
            foreach (var recordPlan in printJobPlan.Records)
            {
                for (var copy = 0; copy < recordPlan.Quantity; copy++)
                {
                    var physicalContext = ApplyCounterToContext(recordPlan.Record, counter, counterOccurrence);
                    ValidateBarcodeContext(barcodes, physicalContext, $"record {recordPlan.RecordNumber:N0}, copy {copy + 1:N0}", issues);
                    if (issues.Count >= 20)
                    {
                        return issues;
                    }

                    counterOccurrence++;
                }
            }
        }

        return issues;
    }

    private void ValidateBarcodeContext(
        IReadOnlyList<BarcodeObject> barcodes,
        VariableDataRecordContext context,
        string contextDescription,
        ICollection<LabelPrintIssue> issues)
    {
        foreach (var barcode in barcodes)
        {
            var data = barcode.GetResolvedData(context);
            var preflight = _barcodeEncoder.Encode(BarcodeEncodingRequest.FromObject(barcode, data));
            if (!preflight.IsSuccess || preflight.Matrix is null)
            {
                issues.Add(new LabelPrintIssue(
                    LabelPrintIssueSeverity.Error,
                    $"{barcode.Name} / {contextDescription}",
                    preflight.ErrorMessage ?? "The resolved barcode data is invalid.",
                    "Correct the Counter / Serial or barcode settings before printing the batch."));
            }
        }
    }

    private static VariableDataRecordContext ApplyCounterToContext(VariableDataRecordContext context, CounterDefinition counter, long zeroBasedPhysicalLabelIndex)
    {
        if (!counter.IsEnabled)
        {
            return context;
        }

        if (!counter.TryFormatValueAt(zeroBasedPhysicalLabelIndex, out var formattedValue))
        {
            throw new InvalidOperationException("The Counter / Serial value exceeds the supported range.");
        }

        var variableName = string.IsNullOrWhiteSpace(counter.VariableName) ? "Counter" : counter.VariableName.Trim();
        return context.WithVariable(variableName, formattedValue);
    }

    private static bool DocumentUsesCounter(LabelDocument document)
    {
        return document.Objects.Any(labelObject => labelObject switch
        {
            TextObject text => BindingUsesCounter(text.DataBinding),
            BarcodeObject barcode => BindingUsesCounter(barcode.DataBinding),
            _ => false
        });
    }

    private static bool BindingUsesCounter(ObjectValueBinding binding)
    {
        if (binding.SourceKind == ValueSourceKind.Counter)
        {
            return true;
        }

        return binding.SourceKind == ValueSourceKind.Expression
            && (binding.Expression ?? string.Empty).Contains("{#Counter", StringComparison.OrdinalIgnoreCase);
    }

    private static bool PrinterExists(string printerName)
    {
        try
        {
            using var printServer = new LocalPrintServer();
            using var printQueue = printServer.GetPrintQueue(printerName);
            return printQueue is not null;
        }
        catch (PrintSystemException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    private static void ApplyDocumentPrintTicket(System.Windows.Controls.PrintDialog dialog, LabelDocument document, int copies)
    {
        var printQueue = dialog.PrintQueue;
        var baseTicket = GetBasePrintTicket(dialog);

        var requestedTicket = new PrintTicket();

        var pageMediaSize = ResolveDriverPageMediaSize(printQueue, baseTicket, document);
        if (pageMediaSize is not null)
        {
            requestedTicket.PageMediaSize = pageMediaSize;
        }

        requestedTicket.PageOrientation = PageOrientation.Portrait;
        requestedTicket.CopyCount = Math.Clamp(copies, 1, 999);

        if (printQueue is not null)
        {
            try
            {
                // Validate against the queue driver's own capabilities.
                var validation = printQueue.MergeAndValidatePrintTicket(baseTicket, requestedTicket);
                dialog.PrintTicket = validation.ValidatedPrintTicket;
            }
            catch (PrintSystemException)
            {
                ApplyTicketWithoutCapabilityValidation(baseTicket, requestedTicket);
                dialog.PrintTicket = baseTicket;
            }
            catch (ArgumentException)
            {
                ApplyTicketWithoutCapabilityValidation(baseTicket, requestedTicket);
                dialog.PrintTicket = baseTicket;
            }
        }
        else
        {
            ApplyTicketWithoutCapabilityValidation(baseTicket, requestedTicket);
            dialog.PrintTicket = baseTicket;
        }
    }

    private static void ApplyTicketWithoutCapabilityValidation(PrintTicket baseTicket, PrintTicket requestedTicket)
    {
        if (requestedTicket.PageMediaSize is not null)
        {
            baseTicket.PageMediaSize = requestedTicket.PageMediaSize;
        }

        baseTicket.PageOrientation = requestedTicket.PageOrientation;
        baseTicket.CopyCount = requestedTicket.CopyCount;
    }

    private static PrintTicket GetBasePrintTicket(System.Windows.Controls.PrintDialog dialog)
    {
        if (dialog.PrintTicket is not null)
        {
            return dialog.PrintTicket;
        }

        var printQueue = dialog.PrintQueue;
        if (printQueue is null)
        {
            return new PrintTicket();
        }

        try
        {
            return printQueue.UserPrintTicket ?? printQueue.DefaultPrintTicket ?? new PrintTicket();
        }
        catch (PrintSystemException)
        {
            try
            {
                return printQueue.DefaultPrintTicket ?? new PrintTicket();
            }
            catch (PrintSystemException)
            {
                return new PrintTicket();
            }
        }
    }

    private static PageMediaSize? ResolveDriverPageMediaSize(PrintQueue? queue, PrintTicket baseTicket, LabelDocument document)
    {
        var requestedWidth = MillimetersToDips(document.Paper.Width);
        var requestedHeight = MillimetersToDips(document.Paper.Height);
        var exactRequest = new PageMediaSize(requestedWidth, requestedHeight);
        var tolerance = MillimetersToDips(DriverMediaMatchToleranceMm);

        if (MediaSizeMatches(baseTicket.PageMediaSize, requestedWidth, requestedHeight, tolerance))
        {
            return null;
        }

        if (queue is null)
        {
            return exactRequest;
        }

        try
        {
            var exactDriverMedia = queue.GetPrintCapabilities(baseTicket)
                .PageMediaSizeCapability?
                .Where(candidate =>
                    candidate.Width.HasValue &&
                    candidate.Height.HasValue &&
                    Math.Abs(candidate.Width.Value - requestedWidth) <= tolerance &&
                    Math.Abs(candidate.Height.Value - requestedHeight) <= tolerance)
                .OrderBy(candidate => MediaSizeDistance(candidate, requestedWidth, requestedHeight))
                .FirstOrDefault();

            if (exactDriverMedia is not null)
            {
                return exactDriverMedia;
            }
        }
        catch (PrintSystemException)
        {
            // Capability query rejected by the queue. Keep the exact request.
        }
        catch (ArgumentException)
        {
            // Malformed driver capability metadata. Keep the exact request.
        }

        return exactRequest;
    }

    private static bool MediaSizeMatches(PageMediaSize? mediaSize, double requestedWidth, double requestedHeight, double tolerance)
    {
        return mediaSize is not null
            && mediaSize.Width.HasValue
            && mediaSize.Height.HasValue
            && Math.Abs(mediaSize.Width.Value - requestedWidth) <= tolerance
            && Math.Abs(mediaSize.Height.Value - requestedHeight) <= tolerance;
    }

    private static double MediaSizeDistance(PageMediaSize mediaSize, double requestedWidth, double requestedHeight)
    {
        if (!mediaSize.Width.HasValue || !mediaSize.Height.HasValue)
        {
            return double.MaxValue;
        }

        return Math.Abs(mediaSize.Width.Value - requestedWidth) + Math.Abs(mediaSize.Height.Value - requestedHeight);
    }

    private bool ShouldUseOppositePhysicalFeedDirection(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return false;
        }

        var profile = _printerProfileStore.GetProfile(printerName);
        return profile.IsEnabled && profile.UseOppositePhysicalFeedDirection;
    }

    private bool ShouldUseGdiCompatibilityPrinting(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return false;
        }

        var profile = _printerProfileStore.GetProfile(printerName);
        return profile.IsEnabled && profile.UseGdiCompatibilityPrinting;
    }

    private static void PrintPaginatorWithGdi(DocumentPaginator paginator, LabelDocument document, string printerName, int targetDpi, string jobName)
    {
        ArgumentNullException.ThrowIfNull(paginator);
        ArgumentNullException.ThrowIfNull(document);

        using var printDocument = new System.Drawing.Printing.PrintDocument();
        printDocument.PrinterSettings.PrinterName = printerName;
        if (!printDocument.PrinterSettings.IsValid)
        {
            throw new InvalidOperationException($"The printer '{printerName}' is not available through the Windows GDI print system.");
        }

        printDocument.DocumentName = string.IsNullOrWhiteSpace(jobName) ? "TalviRen" : jobName;
        printDocument.PrintController = new System.Drawing.Printing.StandardPrintController();
        // Explicit page dimensions are provided; deliberately avoid GDI's extra origin margin.
        printDocument.OriginAtMargins = false;

        var paperSize = ResolveGdiPaperSize(printDocument.PrinterSettings, document.Paper.Width, document.Paper.Height);
        var zeroMargins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
        printDocument.DefaultPageSettings.PaperSize = paperSize;
        printDocument.DefaultPageSettings.Landscape = false;
        printDocument.DefaultPageSettings.Margins = zeroMargins;

        var printerResolution = FindClosestGdiResolution(printDocument.PrinterSettings, targetDpi);
        if (printerResolution is not null)
        {
            printDocument.DefaultPageSettings.PrinterResolution = printerResolution;
        }

        var pageNumber = 0;
        printDocument.QueryPageSettings += (_, eventArgs) =>
        {
            eventArgs.PageSettings.PaperSize = paperSize;
            eventArgs.PageSettings.Landscape = false;
            eventArgs.PageSettings.Margins = zeroMargins;
            if (printerResolution is not null)
            {
                eventArgs.PageSettings.PrinterResolution = printerResolution;
            }
        };

        printDocument.PrintPage += (_, eventArgs) =>
        {
            if (pageNumber < 0 || pageNumber >= paginator.PageCount)
            {
                eventArgs.HasMorePages = false;
                return;
            }

            var documentPage = paginator.GetPage(pageNumber);
            if (documentPage == DocumentPage.Missing || documentPage.Visual is null)
            {
                throw new InvalidOperationException($"TalviRen could not render print page {pageNumber + 1}.");
            }

            if (eventArgs.Graphics is null)
            {
                throw new InvalidOperationException("Windows did not provide a GDI graphics surface for the print page.");
            }

            var effectiveDpi = targetDpi > 0 ? targetDpi : DefaultPrinterDpi;
            using var pageBitmap = RenderVisualToGdiBitmap(documentPage.Visual, document.Paper.Width, document.Paper.Height, effectiveDpi);
            var graphics = eventArgs.Graphics;
            var graphicsState = graphics.Save();
            try
            {
                graphics.PageUnit = GraphicsUnit.Display;
                var hardMarginX = float.IsFinite(eventArgs.PageSettings.HardMarginX) ? eventArgs.PageSettings.HardMarginX : 0f;
                var hardMarginY = float.IsFinite(eventArgs.PageSettings.HardMarginY) ? eventArgs.PageSettings.HardMarginY : 0f;
                graphics.TranslateTransform(-hardMarginX, -hardMarginY);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;

                var pageWidthGraphicsUnits = (float)(document.Paper.Width * 100.0 / 25.4);
                var pageHeightGraphicsUnits = (float)(document.Paper.Height * 100.0 / 25.4);
                graphics.DrawImage(
                    pageBitmap,
                    new RectangleF(0, 0, pageWidthGraphicsUnits, pageHeightGraphicsUnits),
                    new RectangleF(0, 0, pageBitmap.Width, pageBitmap.Height),
                    GraphicsUnit.Pixel);
            }
            finally
            {
                graphics.Restore(graphicsState);
            }

            pageNumber++;
            eventArgs.HasMorePages = pageNumber < paginator.PageCount;
        };

        printDocument.Print();
    }

    private static System.Drawing.Bitmap RenderVisualToGdiBitmap(System.Windows.Media.Visual visual, double paperWidthMm, double paperHeightMm, int dpi)
    {
        var effectiveDpi = dpi > 0 ? dpi : DefaultPrinterDpi;
        var pixelWidth = Math.Max(1, (int)Math.Round(paperWidthMm * effectiveDpi / 25.4, MidpointRounding.AwayFromZero));
        var pixelHeight = Math.Max(1, (int)Math.Round(paperHeightMm * effectiveDpi / 25.4, MidpointRounding.AwayFromZero));

        var target = new RenderTargetBitmap(
            pixelWidth,
            pixelHeight,
            effectiveDpi,
            effectiveDpi,
            System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(visual);

        var encoder = new System.Windows.Media.Imaging.BmpBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(target));

        using var memoryStream = new MemoryStream();
        encoder.Save(memoryStream);
        memoryStream.Position = 0;

        using var sourceBitmap = new System.Drawing.Bitmap(memoryStream);
        // The returned bitmap must remain valid after MemoryStream is disposed.
        return new System.Drawing.Bitmap(sourceBitmap);
    }

    private static System.Drawing.Printing.PaperSize ResolveGdiPaperSize(System.Drawing.Printing.PrinterSettings printerSettings, double widthMm, double heightMm)
    {
        // GDI paper dimensions are expressed in hundredths of an inch.
        var requestedWidth = Math.Max(1, (int)Math.Round(widthMm * 100.0 / 25.4, MidpointRounding.AwayFromZero));
        var requestedHeight = Math.Max(1, (int)Math.Round(heightMm * 100.0 / 25.4, MidpointRounding.AwayFromZero));

        var closest = printerSettings.PaperSizes.Cast<System.Drawing.Printing.PaperSize>()
            .Select(paper => new
            {
                Paper = paper,
                Error = Math.Abs(paper.Width - requestedWidth) + Math.Abs(paper.Height - requestedHeight)
            })
            .OrderBy(candidate => candidate.Error)
            .FirstOrDefault(candidate => candidate.Error <= 2);

        return closest?.Paper ?? new System.Drawing.Printing.PaperSize($"TalviRen {widthMm:0.##} x {heightMm:0.##} mm", requestedWidth, requestedHeight);
    }

    private static System.Drawing.Printing.PrinterResolution? FindClosestGdiResolution(System.Drawing.Printing.PrinterSettings printerSettings, int targetDpi)
    {
        if (targetDpi <= 0)
        {
            return null;
        }

        return printerSettings.PrinterResolutions.Cast<System.Drawing.Printing.PrinterResolution>()
            .Where(resolution => resolution.X > 0 && resolution.Y > 0)
            .OrderBy(resolution => Math.Abs(resolution.X - targetDpi) + Math.Abs(resolution.Y - targetDpi))
            .FirstOrDefault();
    }

    private FrameworkElement ApplyPrinterCalibration(LabelDocument document, FrameworkElement logicalSheet, string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return logicalSheet;
        }

        var profile = _printerProfileStore.GetProfile(printerName);
        if (!profile.IsEnabled || !profile.HasAdjustment)
        {
            return logicalSheet;
        }

        var designWidth = Math.Max(1d, PaperGeometry.GetDesignWidth(document.Paper));
        var designHeight = Math.Max(1d, PaperGeometry.GetDesignHeight(document.Paper));
        var adjustedWidth = Math.Max(1d, designWidth + profile.WidthAdjustmentMm);
        var adjustedHeight = Math.Max(1d, designHeight + profile.HeightAdjustmentMm);
        var scaleX = Math.Clamp(adjustedWidth / designWidth, 0.5d, 1.5d);
        var scaleY = Math.Clamp(adjustedHeight / designHeight, 0.5d, 1.5d);
        var pageWidth = Math.Max(1d, MillimetersToDips(designWidth));
        var pageHeight = Math.Max(1d, MillimetersToDips(designHeight));

        var canvas = new Canvas
        {
            Width = pageWidth,
            Height = pageHeight,
            Background = System.Windows.Media.Brushes.White,
            ClipToBounds = true,
            SnapsToDevicePixels = false,
            UseLayoutRounding = false
        };

        var transform = new TransformGroup();
        transform.Children.Add(new System.Windows.Media.ScaleTransform(scaleX, scaleY));
        transform.Children.Add(new System.Windows.Media.TranslateTransform(
            MillimetersToDips(profile.XOffsetMm),
            MillimetersToDips(profile.YOffsetMm)));

        logicalSheet.RenderTransformOrigin = new Point(0, 0);
        logicalSheet.RenderTransform = transform;
        Canvas.SetLeft(logicalSheet, 0);
        Canvas.SetTop(logicalSheet, 0);
        canvas.Children.Add(logicalSheet);

        return canvas;
    }

    private static FrameworkElement CreatePhysicalPageVisual(LabelDocument document, FrameworkElement logicalSheet, bool useOppositePhysicalFeedDirection)
    {
        var pageWidth = Math.Max(1d, MillimetersToDips(document.Paper.Width));
        var pageHeight = Math.Max(1d, MillimetersToDips(document.Paper.Height));

        var canvas = new Canvas
        {
            Width = pageWidth,
            Height = pageHeight,
            Background = System.Windows.Media.Brushes.White,
            ClipToBounds = true,
            SnapsToDevicePixels = false,
            UseLayoutRounding = false
        };

        if (document.Paper.Orientation == PaperOrientation.Landscape)
        {
            logicalSheet.RenderTransform = useOppositePhysicalFeedDirection
                ? new System.Windows.Media.MatrixTransform(0, 1, -1, 0, pageWidth, 0)
                : new System.Windows.Media.MatrixTransform(0, -1, 1, 0, 0, pageHeight);
        }
        else
        {
            logicalSheet.RenderTransform = useOppositePhysicalFeedDirection
                ? System.Windows.Media.Transform.Identity
                : new System.Windows.Media.MatrixTransform(-1, 0, 0, -1, pageWidth, pageHeight);
        }

        Canvas.SetLeft(logicalSheet, 0);
        Canvas.SetTop(logicalSheet, 0);
        canvas.Children.Add(logicalSheet);

        return canvas;
    }

    private static int ResolveTargetDpi(LabelDocument document, string printerName)
    {
        var printTicket = TryGetDefaultPrintTicket(printerName);
        return ResolveTargetDpi(document, printTicket, printerName);
    }

    private static int ResolveTargetDpi(LabelDocument document, PrintTicket? printTicket, string printerName)
    {
        if (!string.IsNullOrWhiteSpace(printerName)
            && string.Equals(printerName, document.Printer.PrinterName, StringComparison.OrdinalIgnoreCase)
            && document.Printer.ResolutionDpi is > 0)
        {
            return document.Printer.ResolutionDpi.Value;
        }

        var pageResolution = printTicket?.PageResolution?.X ?? printTicket?.PageResolution?.Y;
        if (pageResolution is > 0)
        {
            return pageResolution.Value;
        }

        if (document.Printer.ResolutionDpi is > 0)
        {
            return document.Printer.ResolutionDpi.Value;
        }

        return DefaultPrinterDpi;
    }

    private static PrintTicket? TryGetDefaultPrintTicket(string printerName)
    {
        if (string.IsNullOrWhiteSpace(printerName))
        {
            return null;
        }

        try
        {
            using var printServer = new LocalPrintServer();
            using var printQueue = printServer.GetPrintQueue(printerName);
            return printQueue.DefaultPrintTicket;
        }
        catch (PrintSystemException)
        {
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    private static void PrepareForRendering(FrameworkElement visual)
    {
        var measureSize = new Size(Math.Max(1d, visual.Width), Math.Max(1d, visual.Height));
        visual.Measure(measureSize);
        visual.Arrange(new Rect(new Point(0, 0), measureSize));
        visual.UpdateLayout();
    }

    private static double NormalizeRightAngle(double angle)
    {
        var normalized = angle % 360d;
        if (normalized < 0d)
        {
            normalized += 360d;
        }

        var snapped = Math.Round(normalized / 90d) * 90d;
        return snapped >= 360d ? snapped - 360d : snapped;
    }

    private static double MillimetersToDips(double millimeters) => millimeters * 96d / 25.4d;
}
