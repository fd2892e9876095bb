/*
 * Holds the design surface's tuning constants and shared state, the properties and events the host
 * reads, and the public commands for zoom, undo and redo, selection, clipboard, duplicate and
 * grouping. Most editing commands follow one order: finish any inline text edit, check Document
 * and the active tool, capture a history snapshot, change Document.Objects or object fields, then
 * call CommitHistoryEdit with a status message and return focus to the designer. Selection is an
 * ordered list whose first entry counts as the primary object. Undo history and view state are
 * stored per document instance in weak tables. Copied objects are kept as snapshots in a private
 * list, and a counter tracks how many times they have been pasted.
 */
using TalviRen.App.Editing;
using TalviRen.App.Services.Settings;
using TalviRen.App.ViewModels;
using TalviRen.Barcode;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Layout;
using TalviRen.Core.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Shapes;
using CoreTextObject = TalviRen.Core.Models.TextObject;
using WpfImage = System.Windows.Controls.Image;
using WpfTextBox = System.Windows.Controls.TextBox;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace TalviRen.App.Views.Controls
{
    public partial class DesignSurfaceControl : WpfUserControl
    {
        /// <summary>
        /// Together these two give 96 / 25.4, about 3.78 DIPs per millimetre.
        /// </summary>
        private const double MillimetersPerInch = 25.4d;
        private const double DipsPerInch = 96d;
        private const double MaximumTemplateWidth = 700d;
        private const double MaximumTemplateHeight = 500d;
        private const double MinimumTemplateSize = 48d;
        private const double HorizontalRulerHeight = 25d;
        private const double VerticalRulerWidth = 34d;
        private const double WorkspaceMarginMillimeters = 25d;
        private const double MinimumWorkspaceMargin = 160d;
        private const double MaximumWorkspaceMargin = 360d;
        private const double MajorTickLength = 11d;
        private const double MediumTickLength = 8d;
        private const double MinorTickLength = 5d;
        private const double DefaultRectangleMaximumWidth = 30d;
        private const double DefaultRectangleMaximumHeight = 15d;
        private const double DefaultRectangleMinimumSize = 5d;
        private const double DefaultEllipseMaximumWidth = 25d;
        private const double DefaultEllipseMaximumHeight = 15d;
        private const double DefaultEllipseMinimumSize = 5d;
        private const double DefaultImageMaximumWidth = 35d;
        private const double DefaultImageMaximumHeight = 25d;
        private const double DefaultImageMinimumSize = 6d;
        private const double DefaultTextMaximumWidth = 40d;
        private const double DefaultTextMaximumHeight = 12d;
        private const double DefaultTextMinimumWidth = 10d;
        private const double DefaultTextMinimumHeight = 6d;
        private const double DefaultTextFontSizePoints = 12d;
        /// <summary>
        /// With DefaultTextFontSizePoints, 12 points is 12 / 72 of an inch, which is 16 DIPs at 96
        /// DIPs per inch.
        /// </summary>
        private const double PointsPerInch = 72d;
        private const double DefaultBarcodeMaximumWidth = 40d;
        private const double DefaultBarcodeMaximumHeight = 15d;
        private const double DefaultBarcodeMinimumWidth = 15d;
        private const double DefaultBarcodeMinimumHeight = 8d;
        private const double DefaultQrCodeMaximumSize = 25d;
        private const double DefaultQrCodeMinimumSize = 10d;
        private const double DefaultLineMaximumWidth = 30d;
        private const double DefaultLineMinimumWidth = 8d;
        private const double DefaultLineHeight = 2d;
        private const double MinimumObjectSize = 1d;
        private const double MinimumTextFontSize = 1d;
        private const double MaximumTextFontSize = 500d;
        private const double DefaultMinimumTextFitFontSize = 6d;
        private const double TextVisualPaddingDips = 2d;
        private const double TextFitToleranceDips = 0.75d;
        private const double MarqueeDragThreshold = 4d;
        private const double ClipboardPasteOffsetMillimeters = 2d;
        private const double SmartSnapScreenToleranceDips = 6d;
        private const double MoveAxisLockThresholdDips = 3d;
        private const double InteractionHudOffsetDips = 8d;
        /// <summary>
        /// Zoom factors run from 0.1 to 8, shown as 10% to 800%. ZoomOut falls back to the lower
        /// bound when no smaller preset exists, and ZoomIn falls back to the upper bound when no
        /// larger one exists.
        /// </summary>
        private const double MinimumZoomFactor = 0.1d;
        private const double MaximumZoomFactor = 8d;
        /// <summary>
        /// FitTemplate, FitWidth and FitSelection subtract this from each viewport dimension before
        /// computing a scale, and never let the result go below 1.
        /// </summary>
        private const double ZoomFitPadding = 56d;

        /// <summary>
        /// Swaps the element shown in VariableDataNavigationHost, replacing any content already
        /// there.
        /// </summary>
        public void SetVariableDataNavigationContent(UIElement content)
        {
            VariableDataNavigationHost.Content = content;
        }
        /// <summary>
        /// Zoom factors are relative to _baseScale: the fit commands divide their fitted scale by
        /// it. For example, a fitted scale of 6 with a base scale of 4 gives a factor of 1.5, shown
        /// as 150%.
        /// </summary>
        private double _baseScale;
        private double _effectiveScale;
        /// <summary>
        /// 1 means 100%. ZoomPercentage multiplies this value by 100.
        /// </summary>
        private double _zoomFactor = 1d;
        private double _templateLeft;
        private double _templateTop;
        private double _templateWidth;
        private double _templateHeight;
        /// <summary>
        /// RefreshFromDocument sets this before RebuildWorkspace so the rebuilt workspace is
        /// centred and not left where it was scrolled.
        /// </summary>
        private bool _centerWorkspaceAfterRebuild;
        private bool _mouseIndicatorVisible;
        private Point _mouseWorkspacePosition;
        private bool _isUpdatingZoomControls;
        private bool _isRestoringViewState;
        /// <summary>
        /// RefreshFromDocument clears both pending viewport values so a full rebuild never
        /// reapplies a position captured for the previous layout.
        /// </summary>
        private ViewportAnchor? _pendingViewportAnchor;
        private Point? _pendingScrollOffsets;
        private bool _isPanPointerDown;
        private bool _isPanning;
        private bool _isSpacePanMode;
        private Point _panStartViewportPoint;
        private double _panStartHorizontalOffset;
        private double _panStartVerticalOffset;
        private Line _horizontalMouseIndicator;
        private Line _verticalMouseIndicator;
        private Grid _placementPreview;
        private Rectangle _placementPreviewOutline;
        private TextBlock _placementPreviewText;
        private bool _isMarqueePointerDown;
        private bool _isMarqueeDragging;
        private Point _marqueeStartPoint;
        private ModifierKeys _marqueeModifiers;
        /// <summary>
        /// The keys are document instances, so each open document keeps its own undo stack and view
        /// state. An entry lasts only while its document is still reachable elsewhere.
        /// </summary>
        private readonly ConditionalWeakTable<LabelDocument, DocumentUndoRedoHistory> _documentHistories =
            new ConditionalWeakTable<LabelDocument, DocumentUndoRedoHistory>();
        private readonly ConditionalWeakTable<LabelDocument, DocumentViewState> _documentViewStates =
            new ConditionalWeakTable<LabelDocument, DocumentViewState>();
        /// <summary>
        /// Order matters: index 0 is what PrimaryObject and SelectedObject return, and
        /// SelectAllObjects keeps the existing primary at the front.
        /// </summary>
        private readonly List<LabelObject> _selectedObjects = new();
        private readonly HashSet<LabelObject> _selectedObjectSet = new();
        private readonly List<LabelObject> _selectionBeforeMarquee = new();
        private readonly Dictionary<LabelObject, ObjectBounds> _moveInteractionStartBounds = new();
        private LabelDocument _subscribedDocument;
        private readonly HashSet<LabelObject> _subscribedObjects = new();
        private readonly Dictionary<LabelObject, DesignItemControl> _designItems = new();
        private readonly IBarcodeEncoder _barcodeEncoder = new ZxingBarcodeEncoder();
        private readonly IBarcodePreferenceService _barcodePreferenceService = new BarcodePreferenceService();
        private readonly ConditionalWeakTable<BarcodeObject, BarcodeUsageState> _recordedBarcodeUsages =
            new ConditionalWeakTable<BarcodeObject, BarcodeUsageState>();
        private VariableDataRecordContext _variableDataRecordContext;
        private DesignerTool _activeTool;
        private BarcodeSymbology? _barcodePlacementSymbologyOverride;
        private LabelObject _resizeInteractionObject;
        private ObjectBounds _resizeInteractionStartBounds;
        private bool _resizeBarcodeWidthSnapEnabled;
        private int _resizeBarcodeTotalWidthModules;
        private double _resizeBarcodeDotSizeMm;
        private bool _isApplyingHistory;
        private ObjectDocumentSnapshot _moveHistoryBefore;
        private ObjectDocumentSnapshot _resizeHistoryBefore;
        private int _moveAxisLockDirection;
        private bool _isInlineTextEditing;
        private bool _isClosingInlineTextEditor;
        private CoreTextObject _inlineTextObject;
        private ObjectDocumentSnapshot _inlineTextHistoryBefore;
        /// <summary>
        /// Filled only by CopySelection and replaced as a whole after every selected object has
        /// been captured. PasteClipboard reads it, and DuplicateSelection never touches it.
        /// </summary>
        private readonly List<LabelObjectSnapshot> _clipboardObjects = new();
        /// <summary>
        /// Reset to 0 on each copy and set to the paste index only after a successful paste. The
        /// first paste after a copy therefore uses index 1, the next uses 2, and so on.
        /// </summary>
        private int _clipboardPasteSequence;

        /// <summary>
        /// Handlers are attached after InitializeComponent so the named XAML elements exist.
        /// UpdateZoomControls runs once so the zoom controls start in step with the initial factor
        /// of 1.
        /// </summary>
        public DesignSurfaceControl()
        {
            InitializeComponent();

            Loaded += OnDesignSurfaceLoaded;
            SizeChanged += OnDesignSurfaceSizeChanged;
            LostKeyboardFocus += OnDesignSurfaceLostKeyboardFocus;
            UpdateZoomControls();
        }

        public LabelDocument Document
        {
            get => (LabelDocument)GetValue(DocumentProperty);
            set => SetValue(DocumentProperty, value);
        }

        public DesignerTool ActiveTool => _activeTool;
        public BarcodeSymbology? BarcodePlacementSymbologyOverride => _barcodePlacementSymbologyOverride;
        public IReadOnlyList<LabelObject> SelectedObjects => _selectedObjects;
        /// <summary>
        /// Null when nothing is selected. SelectedObject is the same value under another name.
        /// </summary>
        public LabelObject PrimaryObject => _selectedObjects.Count > 0 ? _selectedObjects[0] : null;
        public LabelObject SelectedObject => PrimaryObject;

        /// <summary>
        /// GetCurrentHistory can return null, so with no history these report false and the
        /// descriptions report null.
        /// </summary>
        public bool CanUndo => GetCurrentHistory()?.CanUndo == true;
        public bool CanRedo => GetCurrentHistory()?.CanRedo == true;
        public string UndoDescription => GetCurrentHistory()?.UndoDescription;
        public string RedoDescription => GetCurrentHistory()?.RedoDescription;

        /// <summary>
        /// Copying, cutting and duplicating all need a document, the Select tool and at least one
        /// selected object. Pasting needs only a document and a non-empty clipboard list.
        /// </summary>
        public bool CanCopySelection => Document != null && _activeTool == DesignerTool.Select && _selectedObjects.Count > 0;
        public bool CanCutSelection => CanCopySelection;
        public bool CanPasteClipboard => Document != null && _clipboardObjects.Count > 0;
        public bool CanDuplicateSelection => CanCopySelection;
        public bool SelectionContainsGroupedObjects => _selectedObjects.Any(labelObject => labelObject.GroupId.HasValue);
        /// <summary>
        /// Per-object utilities are offered only when the selection has no object that belongs to a
        /// group.
        /// </summary>
        public bool CanUseIndividualObjectUtilities => _selectedObjects.Count > 0 && !SelectionContainsGroupedObjects;
        public bool CanMoveSelection => GetMovableSelectedObjects().Count > 0;
        public bool IsInlineTextEditing => _isInlineTextEditing;

        /// <summary>
        /// Lets a caller write an open inline text edit into the document without moving keyboard
        /// focus into the designer.
        /// </summary>
        public void CommitPendingEdit()
        {
            CompleteInlineTextEditing(commitChanges: true, focusDesigner: false);
        }

        public event Action<string> DocumentEdited;
        public event Action<LabelDocument> DocumentChanged;
        public event Action<DesignerTool> ActiveToolChanged;
        public event Action<LabelObject> SelectionChanged;
        public event Action HistoryChanged;
        public event Action ClipboardChanged;

        public double ZoomPercentage => _zoomFactor * 100d;

        /// <summary>
        /// A full rebuild. RefreshObjects, by contrast, only re-renders the objects and keeps the
        /// workspace and scroll position.
        /// </summary>
        public void RefreshFromDocument()
        {
            _pendingViewportAnchor = null;
            _pendingScrollOffsets = null;
            _centerWorkspaceAfterRebuild = true;
            RebuildWorkspace();
        }

        public void RefreshObjects()
        {
            RenderObjects();
        }

        public VariableDataRecordContext VariableDataRecordContext => _variableDataRecordContext;

        /// <summary>
        /// Returns early for the same context instance. Otherwise the open inline edit is committed
        /// before the switch, so text typed while the old record was previewed is written before
        /// objects re-render with the new record's data.
        /// </summary>
        public void SetVariableDataRecordContext(VariableDataRecordContext recordContext)
        {
            if (ReferenceEquals(_variableDataRecordContext, recordContext))
            {
                return;
            }

            CompleteInlineTextEditing(commitChanges: true, focusDesigner: false);
            _variableDataRecordContext = recordContext;
            RenderObjects();
            RefreshSelectionVisuals();
        }

        public bool ZoomIn()
        {
            if (Document == null)
            {
                return false;
            }

            // For doubles, FirstOrDefault yields 0 when no preset is larger, and that 0 sends the
            // code to the maximum. The 0.0001 margin skips a preset equal to the current factor,
            // so at exactly 1.0 a preset of 1.0 is passed over and the next preset is chosen.
            var nextZoom = ZoomPresetFactors.FirstOrDefault(factor => factor > _zoomFactor + 0.0001d);
            if (nextZoom <= 0d)
            {
                nextZoom = MaximumZoomFactor;
            }

            // Zoom steps keep the point at the viewport centre fixed while the scale changes.
            return ApplyZoomFactor(nextZoom, CaptureViewportCenterAnchor(), centerTemplate: false);
        }

        public bool ZoomOut()
        {
            if (Document == null)
            {
                return false;
            }

            // Takes the largest preset clearly below the current factor. If there is none,
            // DefaultIfEmpty supplies MinimumZoomFactor.
            var previousZoom = ZoomPresetFactors.Where(factor => factor < _zoomFactor - 0.0001d)
                .DefaultIfEmpty(MinimumZoomFactor)
                .Max();

            return ApplyZoomFactor(previousZoom, CaptureViewportCenterAnchor(), centerTemplate: false);
        }

        public bool SetZoomPercentage(double percentage)
        {
            if (Document == null || double.IsNaN(percentage) || double.IsInfinity(percentage))
            {
                return false;
            }

            // A value such as 150 becomes a factor of 1.5. NaN and infinite input are rejected
            // above before ApplyZoomFactor runs.
            return ApplyZoomFactor(percentage / 100d, CaptureViewportCenterAnchor(), centerTemplate: false);
        }

        public bool ResetZoom()
        {
            if (Document == null)
            {
                return false;
            }

            // Unlike the zoom steps, this passes no viewport anchor.
            return ApplyZoomFactor(1d, anchor: null);
        }

        public bool FitTemplate()
        {
            if (Document == null || Document.Layout.TemplateWidth <= 0d || Document.Layout.TemplateHeight <= 0d)
            {
                return false;
            }

            // The base scale must be known before the fitted scale can be turned into a zoom
            // factor.
            EnsureBaseScale();
            var viewportSize = GetViewportSize();
            var availableWidth = Math.Max(1d, viewportSize.Width - ZoomFitPadding);
            var availableHeight = Math.Max(1d, viewportSize.Height - ZoomFitPadding);
            // The smaller ratio makes both sides fit. For example, a 856 x 656 viewport leaves 800
            // x 600; a 100 x 50 template gives min(8, 12) = 8; with a base scale of 4 the factor
            // is 2.
            var fittedScale = Math.Min(availableWidth / Document.Layout.TemplateWidth, availableHeight / Document.Layout.TemplateHeight);
            return ApplyZoomFactor(fittedScale / _baseScale, anchor: null);
        }

        public bool FitWidth()
        {
            if (Document == null || Document.Layout.TemplateWidth <= 0d)
            {
                return false;
            }

            EnsureBaseScale();
            var availableWidth = Math.Max(1d, GetViewportSize().Width - ZoomFitPadding);
            // Only the width is considered, so a tall template can extend below the viewport.
            var fittedScale = availableWidth / Document.Layout.TemplateWidth;
            return ApplyZoomFactor(fittedScale / _baseScale, anchor: null);
        }

        public bool FitSelection()
        {
            if (Document == null || _selectedObjects.Count == 0)
            {
                return false;
            }

            EnsureBaseScale();
            // Builds the bounding box of every selected object from X, Y, Width and Height.
            var left = _selectedObjects.Min(labelObject => labelObject.X);
            var top = _selectedObjects.Min(labelObject => labelObject.Y);
            var right = _selectedObjects.Max(labelObject => labelObject.X + labelObject.Width);
            var bottom = _selectedObjects.Max(labelObject => labelObject.Y + labelObject.Height);
            // The minimum of 1 stops a zero-width or zero-height selection, such as a single flat
            // line, from dividing by zero.
            var selectionWidth = Math.Max(1d, right - left);
            var selectionHeight = Math.Max(1d, bottom - top);
            var viewportSize = GetViewportSize();
            var availableWidth = Math.Max(1d, viewportSize.Width - ZoomFitPadding);
            var availableHeight = Math.Max(1d, viewportSize.Height - ZoomFitPadding);
            var fittedScale = Math.Min(availableWidth / selectionWidth, availableHeight / selectionHeight);
            // The anchor maps the selection's centre to the viewport's centre, so the fitted
            // selection is centred. Objects at 10 to 30 horizontally centre on 20.
            var anchor = new ViewportAnchor((left + right) / 2d, (top + bottom) / 2d, viewportSize.Width / 2d, viewportSize.Height / 2d);
            return ApplyZoomFactor(fittedScale / _baseScale, anchor, centerTemplate: false);
        }

        public bool Undo()
        {
            // The open inline edit is finished first so it is in the document and history before
            // an entry is taken.
            CompleteInlineTextEditing(commitChanges: true, focusDesigner: true);
            if (Document == null)
            {
                return false;
            }

            // TakeUndoEntry returns null when there is nothing to undo. Undo restores the entry's
            // Before snapshot, and Redo restores its After snapshot.
            var entry = GetHistory(Document).TakeUndoEntry();
            if (entry == null)
            {
                return false;
            }

            ApplyHistorySnapshot(entry.Before, "Undo: " + entry.Description);
            RaiseHistoryChanged();
            return true;
        }

        public bool Redo()
        {
            CompleteInlineTextEditing(commitChanges: true, focusDesigner: true);
            if (Document == null)
            {
                return false;
            }

            var entry = GetHistory(Document).TakeRedoEntry();
            if (entry == null)
            {
                return false;
            }

            ApplyHistorySnapshot(entry.After, "Redo: " + entry.Description);
            RaiseHistoryChanged();
            return true;
        }

        /// <summary>
        /// Selects only visible objects, in ascending ZIndex order. Does nothing unless the Select
        /// tool is active.
        /// </summary>
        public void SelectAllObjects()
        {
            if (Document == null || _activeTool != DesignerTool.Select)
            {
                return;
            }

            var currentPrimary = PrimaryObject;
            var objects = Document.Objects
                .Where(labelObject => labelObject.IsVisible)
                .OrderBy(labelObject => labelObject.ZIndex) as IEnumerable<LabelObject>;

            // The current primary keeps index 0 if it is still visible and still in the document.
            // The rest follow in ZIndex order without repeating it.
            if (currentPrimary != null && currentPrimary.IsVisible && Document.Objects.Contains(currentPrimary))
            {
                objects = new[] { currentPrimary }.Concat(objects.Where(labelObject => !ReferenceEquals(labelObject, currentPrimary)));
            }

            ReplaceSelection(objects);
            FocusDesigner();
        }

        public void ClearObjectSelection()
        {
            ClearSelection();
        }

        public bool CopySelection()
        {
            CompleteInlineTextEditing(commitChanges: true, focusDesigner: true);

            if (!CanCopySelection)
            {
                return false;
            }

            List<LabelObjectSnapshot> snapshots;
            // If any object cannot be captured, NotSupportedException ends the copy. The clipboard
            // list and paste counter are then left unchanged.
            try
            {
                snapshots = _selectedObjects
                    .Select(LabelObjectSnapshot.Capture)
                    .ToList();
            }
            catch (NotSupportedException)
            {
                return false;
            }

            if (snapshots.Count == 0)
            {
                return false;
            }

            _clipboardObjects.Clear();
            _clipboardObjects.AddRange(snapshots);
            _clipboardPasteSequence = 0;
            ClipboardChanged?.Invoke();
            FocusDesigner();
            return true;
        }

        public bool CutSelection()
        {
            CompleteInlineTextEditing(commitChanges: true, focusDesigner: true);

            if (!CanCutSelection || Document == null)
            {
                return false;
            }

            if (!CopySelection())
            {
                return false;
            }

            // The before-snapshot is taken after the copy succeeds but before anything is removed.
            // Selection is cleared before removal so it never holds objects that have left the
            // document.
            var before = CaptureHistorySnapshot();
            var removedObjects = _selectedObjects.ToArray();
            ClearSelection();

            var removedCount = 0;
            foreach (var labelObject in removedObjects)
            {
                // Remove returns false for an object that is no longer in the collection. Only
                // actual removals are counted.
                if (Document.Objects.Remove(labelObject))
                {
                    removedCount++;
                }
            }

            if (removedCount == 0)
            {
                return false;
            }

            // Runs before CommitHistoryEdit so the recorded after-state includes the adjusted Z
            // order.
            NormalizeDocumentZIndexes();
            // One object is named in the message, for example "Logo cut."; more objects give a
            // count, for example "3 objects cut.".
            CommitHistoryEdit(before, removedCount == 1
                ? removedObjects[0].Name + " cut."
                : string.Format(CultureInfo.InvariantCulture, "{0} objects cut.", removedCount));
            FocusDesigner();
            return true;
        }

        public bool PasteClipboard()
        {
            CompleteInlineTextEditing(commitChanges: true, focusDesigner: true);

            if (!CanPasteClipboard || Document == null)
            {
                return false;
            }

            // Pasted objects become the new selection, which needs the Select tool.
            if (_activeTool != DesignerTool.Select)
            {
                ActivateTool(DesignerTool.Select);
            }

            var before = CaptureHistorySnapshot();
            // The paste index is stored back into _clipboardPasteSequence only after at least one
            // copy was made, so a failed paste does not advance it.
            var pasteIndex = _clipboardPasteSequence + 1;
            // skippedCount counts snapshots that produced no object; the message below describes
            // these as not fitting in the template.
            var pastedObjects = CreateCopiesFromSnapshots(_clipboardObjects, pasteIndex, out var skippedCount);

            if (pastedObjects.Count == 0)
            {
                FocusDesigner();
                return false;
            }

            foreach (var labelObject in pastedObjects)
            {
                Document.Objects.Add(labelObject);
            }

            ReplaceSelection(pastedObjects);
            _clipboardPasteSequence = pasteIndex;

            // For 3 pasted and 1 skipped, the message reads "3 objects pasted. 1 object could not
            // fit in the template and were skipped.".
            var skippedText = skippedCount <= 0
                ? string.Empty
                : string.Format(
                    CultureInfo.InvariantCulture,
                    " {0} object{1} could not fit in the template and were skipped.",
                    skippedCount,
                    skippedCount == 1 ? string.Empty : "s");

            CommitHistoryEdit(before, pastedObjects.Count == 1
                ? pastedObjects[0].Name + " pasted." + skippedText
                : string.Format(CultureInfo.InvariantCulture, "{0} objects pasted.{1}", pastedObjects.Count, skippedText));
            FocusDesigner();
            return true;
        }

        public bool DuplicateSelection()
        {
            CompleteInlineTextEditing(commitChanges: true, focusDesigner: true);

            if (!CanDuplicateSelection || Document == null)
            {
                return false;
            }

            // Captures fresh snapshots of the current selection and never writes to the clipboard
            // list, so a later paste still uses what was last copied.
            List<LabelObjectSnapshot> snapshots;
            try
            {
                snapshots = _selectedObjects
                    .Select(LabelObjectSnapshot.Capture)
                    .ToList();
            }
            catch (NotSupportedException)
            {
                return false;
            }

            var before = CaptureHistorySnapshot();
            // Always paste index 1, whatever the clipboard counter says.
            var duplicateObjects = CreateCopiesFromSnapshots(snapshots, 1, out var skippedCount);

            if (duplicateObjects.Count == 0)
            {
                FocusDesigner();
                return false;
            }

            foreach (var labelObject in duplicateObjects)
            {
                Document.Objects.Add(labelObject);
            }

            ReplaceSelection(duplicateObjects);

            var skippedText = skippedCount <= 0
                ? string.Empty
                : string.Format(
                    CultureInfo.InvariantCulture,
                    " {0} object{1} could not fit in the template and were skipped.",
                    skippedCount,
                    skippedCount == 1 ? string.Empty : "s");

            CommitHistoryEdit(before, duplicateObjects.Count == 1
                ? duplicateObjects[0].Name + " duplicated." + skippedText
                : string.Format(CultureInfo.InvariantCulture, "{0} objects duplicated.{1}", duplicateObjects.Count, skippedText));
            FocusDesigner();
            return true;
        }

        /// <summary>
        /// Grouping needs at least two objects and none may already have a GroupId, so groups are
        /// never merged or nested here.
        /// </summary>
        public bool CanGroupSelection()
        {
            return Document != null
                && _activeTool == DesignerTool.Select
                && _selectedObjects.Count >= 2
                && _selectedObjects.All(labelObject => !labelObject.GroupId.HasValue);
        }

        public bool GroupSelection()
        {
            CompleteInlineTextEditing(commitChanges: true, focusDesigner: true);

            if (!CanGroupSelection() || Document == null)
            {
                FocusDesigner();
                return false;
            }

            var before = CaptureHistorySnapshot();
            // One new Guid is shared by every selected object, and that shared value is what makes
            // them a group.
            var groupId = Guid.NewGuid();
            var selectedObjects = _selectedObjects.ToArray();

            foreach (var labelObject in selectedObjects)
            {
                labelObject.GroupId = groupId;
            }

            // Visuals and the selection event are updated before the history commit. The command
            // returns whatever CommitHistoryEdit reports.
            RefreshSelectionVisuals();
            RaiseSelectionChanged();

            var result = CommitHistoryEdit(before, string.Format(CultureInfo.InvariantCulture, "{0} objects grouped.", selectedObjects.Length));
            FocusDesigner();
            return result;
        }

        /// <summary>
        /// A single grouped object in the selection is enough to allow ungrouping.
        /// </summary>
        public bool CanUngroupSelection()
        {
            return Document != null
                && _activeTool == DesignerTool.Select
                && _selectedObjects.Any(labelObject => labelObject.GroupId.HasValue);
        }
    }
}
