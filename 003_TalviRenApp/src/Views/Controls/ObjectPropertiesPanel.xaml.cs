/*
 * Keeps a properties panel in step with the design surface's primary selected object and writes
 * the user's edits back through the surface's SetPrimary methods. Attach subscribes to the
 * surface's SelectionChanged event and to the chosen object's PropertyChanged event, and both lead
 * to RefreshFromSelection. That method copies the model into the editors and shows, hides, enables
 * or disables them by object type, lock state and binding mode. Every handler checks the two
 * shared flags, _isRefreshing and _isApplyingEdit, so programmatic updates never write back and an
 * edit never loops through its own notifications. Edits go through ApplyEdit, which refreshes once
 * and raises PropertyCommitted when the surface reports a change.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TalviRen.App.Services.Images;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Settings;
using TalviRen.Barcode;
using TalviRen.Core.Data;
using TalviRen.Core.Models;
using WpfColor = System.Windows.Media.Color;

namespace TalviRen.App.Views.Controls;

public partial class ObjectPropertiesPanel : UserControl
{
    /// <summary>
    /// The surface whose primary object is shown. It is null until Attach runs; while it is null, a
    /// refresh shows only the no-selection panel and every commit returns early.
    /// </summary>
    private DesignSurfaceControl? _designSurface;
    /// <summary>
    /// The object whose PropertyChanged is currently subscribed. AttachPrimaryObject keeps it equal
    /// to the surface's PrimaryObject, and so does RefreshFromSelection. Both paths call
    /// DetachPrimaryObject before assigning, so at most one object is ever subscribed.
    /// </summary>
    private LabelObject? _primaryObject;
    /// <summary>
    /// True while editors are being filled from the model. Setting SelectedItem, Text or IsChecked
    /// in code raises the same SelectionChanged, Checked and Click-driven paths a user does. Every
    /// handler returns early while this flag is set, so a refresh never writes values back into the
    /// object.
    /// </summary>
    private bool _isRefreshing;
    /// <summary>
    /// True only while ApplyEdit runs the surface call. PropertyChanged notifications raised during
    /// the edit are ignored and RefreshFromSelection refuses to run, so the panel is refreshed once
    /// after the edit rather than once per changed property.
    /// </summary>
    private bool _isApplyingEdit;
    /// <summary>
    /// Fields offered for data binding. This is never null, because SetVariableDataContext
    /// substitutes an empty array. An empty list disables both field combos and blocks switching a
    /// value source to Field.
    /// </summary>
    private IReadOnlyList<DataFieldDefinition> _variableDataFields = Array.Empty<DataFieldDefinition>();
    /// <summary>
    /// The current record, used for previews and resolved values. It may be null, in which case the
    /// preview helpers fall back to the object's static text or data.
    /// </summary>
    private VariableDataRecordContext? _variableDataRecordContext;

    public ObjectPropertiesPanel()
    {
        InitializeComponent();

            // Font names are sorted once by the current culture, ignoring case. The same list
            // instance becomes the ItemsSource of both the text font combo and the readable-text
            // font combo.
            var systemFonts = Fonts.SystemFontFamilies
                .Select(fontFamily => fontFamily.Source)
                .OrderBy(fontFamilyName => fontFamilyName, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            FontFamilyComboBox.ItemsSource = systemFonts;
        BarcodeHumanReadableFontFamilyComboBox.ItemsSource = systemFonts;
    }

    /// <summary>
    /// Raised after an edit only when the surface call returns true. It is not raised for
    /// validation failures, cancelled dialogs, unchanged colours or surface calls that return
    /// false.
    /// </summary>
    public event Action? PropertyCommitted;

    /// <summary>
    /// Replaces the field list and the record context, then reloads both field combos. Combo
    /// entries are ordered by Ordinal and show DisplayName, or Name when DisplayName is blank.
    /// FindFieldDisplayName and FindFieldNameFromDisplayName apply the same rule, so a combo entry
    /// maps back to its field name.
    /// </summary>
    public void SetVariableDataContext(
        IReadOnlyList<DataFieldDefinition>? fields,
        VariableDataRecordContext? recordContext)
    {
        // A null list becomes an empty array, so later code can call Count and Any without null
        // checks.
        _variableDataFields = fields ?? Array.Empty<DataFieldDefinition>();
        _variableDataRecordContext = recordContext;

        var sourceNames = _variableDataFields
            .OrderBy(field => field.Ordinal)
            .Select(field => string.IsNullOrWhiteSpace(field.DisplayName) ? field.Name : field.DisplayName)
            .ToArray();

        // The previous flag value is saved rather than simply cleared, so a call made during a
        // refresh leaves _isRefreshing set when it returns. Replacing ItemsSource can raise
        // SelectionChanged on the field combos, and the flag turns those events into no-ops.
        var wasRefreshing = _isRefreshing;
        _isRefreshing = true;
        try
        {
            TextFieldComboBox.ItemsSource = sourceNames;
            BarcodeFieldComboBox.ItemsSource = sourceNames;
        }
        finally
        {
            _isRefreshing = wasRefreshing;
        }

        // The refresh runs only outside an existing refresh. A nested refresh would return at once
        // anyway, and the outer refresh already selects the combo entries itself.
        if (!wasRefreshing)
        {
            RefreshFromSelection();
        }
    }

    /// <summary>
    /// Connects the panel to a surface. Calling it again with the same surface only refreshes,
    /// which keeps SelectionChanged from being subscribed twice. With a new surface, the old
    /// SelectionChanged handler and the object's PropertyChanged handler are removed before the new
    /// ones are added.
    /// </summary>
    public void Attach(DesignSurfaceControl designSurface)
    {
        ArgumentNullException.ThrowIfNull(designSurface);

        if (ReferenceEquals(_designSurface, designSurface))
        {
            RefreshFromSelection();
            return;
        }

        if (_designSurface is not null)
        {
            _designSurface.SelectionChanged -= DesignSurface_SelectionChanged;
        }

        // The old object is detached before the field changes, so its PropertyChanged handler does
        // not outlive the old surface.
        DetachPrimaryObject();

        _designSurface = designSurface;
        _designSurface.SelectionChanged += DesignSurface_SelectionChanged;
        // Takes the new surface's current primary object straight away, so the panel is filled
        // without waiting for the next selection change.
        AttachPrimaryObject(_designSurface.PrimaryObject);
    }

    /// <summary>
    /// The surface passes the new primary object, which is null when nothing is selected.
    /// </summary>
    private void DesignSurface_SelectionChanged(LabelObject? primaryObject)
    {
        AttachPrimaryObject(primaryObject);
    }

    /// <summary>
    /// Subscribes to the given object's PropertyChanged event and refreshes. When the object is the
    /// same instance as before, only a refresh happens, so the handler is never attached twice to
    /// one object.
    /// </summary>
    private void AttachPrimaryObject(LabelObject? primaryObject)
    {
        if (ReferenceEquals(_primaryObject, primaryObject))
        {
            RefreshFromSelection();
            return;
        }

        DetachPrimaryObject();
        _primaryObject = primaryObject;

        if (_primaryObject is not null)
        {
            _primaryObject.PropertyChanged += PrimaryObject_PropertyChanged;
        }

        RefreshFromSelection();
    }

    /// <summary>
    /// Unsubscribes the tracked object and clears the field. With no object tracked, it only sets
    /// the field to null.
    /// </summary>
    private void DetachPrimaryObject()
    {
        if (_primaryObject is not null)
        {
            _primaryObject.PropertyChanged -= PrimaryObject_PropertyChanged;
        }

        _primaryObject = null;
    }

    /// <summary>
    /// Any change to the object made outside this panel's own edits refreshes the editors.
    /// Notifications raised during a refresh or during ApplyEdit are ignored, because ApplyEdit
    /// refreshes once itself when it finishes.
    /// </summary>
    private void PrimaryObject_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit)
        {
            return;
        }

        RefreshFromSelection();
    }

    /// <summary>
    /// Copies the primary object's state into all editors and decides which sections are visible
    /// and enabled. It reads the object from the surface rather than relying on _primaryObject, and
    /// re-subscribes if the two differ. It then fills the common fields and one block for each
    /// object type. All of this runs with _isRefreshing set, and the finally block releases the
    /// flag so an exception cannot leave every handler ignoring input.
    /// </summary>
    private void RefreshFromSelection()
    {
        // Does nothing during an edit. ApplyEdit calls it again once the edit has finished and
        // _isApplyingEdit is cleared.
        if (_isRefreshing || _isApplyingEdit)
        {
            return;
        }

        _isRefreshing = true;
        try
        {
            var primaryObject = _designSurface?.PrimaryObject;
            // Moves the PropertyChanged subscription to whatever object the surface now reports,
            // even when the refresh was reached by a path other than SelectionChanged.
            if (!ReferenceEquals(primaryObject, _primaryObject))
            {
                DetachPrimaryObject();
                _primaryObject = primaryObject;
                if (_primaryObject is not null)
                {
                    _primaryObject.PropertyChanged += PrimaryObject_PropertyChanged;
                }
            }

            var hasSelection = primaryObject is not null;
            var selectedCount = _designSurface?.SelectedObjects.Count ?? 0;
            // Group mode needs both a selection and the surface's SelectionContainsGroupedObjects
            // flag. It hides the editor and shows only a summary, so no property of a grouped
            // selection is edited from this panel.
            var groupSelectionMode = hasSelection && _designSurface?.SelectionContainsGroupedObjects == true;
            NoSelectionPanel.Visibility = hasSelection ? Visibility.Collapsed : Visibility.Visible;
            GroupSelectionPanel.Visibility = groupSelectionMode ? Visibility.Visible : Visibility.Collapsed;
            EditorScrollViewer.Visibility = hasSelection && !groupSelectionMode
                ? Visibility.Visible
                : Visibility.Collapsed;
            // Every refresh clears the validation message. That is why each failure path calls
            // RefreshFromSelection before ShowValidation and never after it.
            HideValidation();

            // With nothing selected, only the no-selection panel is visible, and the editors keep
            // whatever values they held last.
            if (primaryObject is null || _designSurface is null)
            {
                return;
            }

            if (groupSelectionMode)
            {
                // Example: selected objects with group ids g1, g1 and g1 get the single-group
                // summary. Objects g1, g1 and one ungrouped object get the mixed summary, because
                // the ungrouped object fails the All test. If no object has a GroupId,
                // firstGroupId is null and the mixed text is used.
                var firstGroupId = _designSurface.SelectedObjects.FirstOrDefault(labelObject => labelObject.GroupId.HasValue)?.GroupId;
                var allSelectedShareFirstGroup = firstGroupId.HasValue &&
                    _designSurface.SelectedObjects.All(labelObject => labelObject.GroupId == firstGroupId);
                GroupSelectionSummaryText.Text = allSelectedShareFirstGroup
                    ? UiLanguageService.Format(
                        "Properties_GroupSingleSummary",
                        selectedCount)
                    : UiLanguageService.Format(
                        "Properties_GroupMixedSummary",
                        selectedCount);
                return;
            }
            var objectTypeDisplayName = GetObjectTypeDisplayName(primaryObject);

            ObjectTypeGlyphText.Text = GetObjectTypeGlyph(primaryObject);
            // With one object selected, the header shows its type name and its own name. With
            // several selected, it shows the count and labels the primary object, whose values
            // alone fill the editors below.
            SelectionSummaryText.Text = selectedCount == 1
                ? objectTypeDisplayName
                : UiLanguageService.Format(
                    "Properties_SelectedCount",
                    selectedCount);
            PrimarySummaryText.Text = selectedCount == 1
                ? primaryObject.Name
                : UiLanguageService.Format(
                    "Properties_PrimaryName",
                    primaryObject.Name);
            NameTextBox.Text = primaryObject.Name;
            XTextBox.Text = FormatNumber(primaryObject.X);
            YTextBox.Text = FormatNumber(primaryObject.Y);
            WidthTextBox.Text = FormatNumber(primaryObject.Width);
            HeightTextBox.Text = FormatNumber(primaryObject.Height);
            // Rotation is selected through SelectRotation, which snaps the stored angle to a right
            // angle before matching the combo items.
            SelectRotation(primaryObject.Rotation);
            // Z order is shown read-only; the XAML marks this box IsReadOnly and no handler writes
            // it back.
            ZIndexTextBox.Text = primaryObject.ZIndex.ToString(CultureInfo.CurrentCulture);
            LockedCheckBox.IsChecked = primaryObject.IsLocked;
            VisibleCheckBox.IsChecked = primaryObject.IsVisible;

            // A locked object keeps its name, lock and visibility editors enabled, so it can still
            // be renamed or unlocked. Only the position, size and rotation editors are disabled
            // here, and the notice is shown instead.
            var editable = !primaryObject.IsLocked;
            XTextBox.IsEnabled = editable;
            YTextBox.IsEnabled = editable;
            WidthTextBox.IsEnabled = editable;
            HeightTextBox.IsEnabled = editable;
            RotationComboBox.IsEnabled = editable;
            GeometryLockedNotice.Visibility = editable ? Visibility.Collapsed : Visibility.Visible;
            // Each type section is visible only when the primary object is of that runtime type.
            // The blocks below fill only the section that matches.
            RectangleAppearancePanel.Visibility = primaryObject is RectangleObject
                ? Visibility.Visible
                : Visibility.Collapsed;
            EllipsePropertiesPanel.Visibility = primaryObject is EllipseObject
                ? Visibility.Visible
                : Visibility.Collapsed;
            ImagePropertiesPanel.Visibility = primaryObject is ImageObject
                ? Visibility.Visible
                : Visibility.Collapsed;
            TextPropertiesPanel.Visibility = primaryObject is TextObject
                ? Visibility.Visible
                : Visibility.Collapsed;
            LinePropertiesPanel.Visibility = primaryObject is LineObject
                ? Visibility.Visible
                : Visibility.Collapsed;
            BarcodePropertiesPanel.Visibility = primaryObject is BarcodeObject
                ? Visibility.Visible
                : Visibility.Collapsed;

            if (primaryObject is RectangleObject rectangleObject)
            {
                FillColorTextBox.Text = FormatRgbHex(rectangleObject.FillColor);
                StrokeColorTextBox.Text = FormatRgbHex(rectangleObject.StrokeColor);
                StrokeThicknessTextBox.Text = FormatNumber(rectangleObject.StrokeThickness);
                // GetEffectiveCornerRadii supplies the four radii that are displayed. In
                // synchronized mode the top-left box stays editable and the other three show their
                // values but are disabled until individual radii are switched on.
                var cornerRadii = rectangleObject.GetEffectiveCornerRadii();
                // The checkbox is the inverse of UseIndividualCornerRadii. Setting IsChecked here
                // raises Checked or Unchecked, which SyncCornerRadiiCheckBox_Changed ignores
                // because _isRefreshing is set.
                SyncCornerRadiiCheckBox.IsChecked = !rectangleObject.UseIndividualCornerRadii;
                SyncCornerRadiiCheckBox.IsEnabled = !rectangleObject.IsLocked;
                CornerRadiusTextBox.Text = FormatNumber(cornerRadii.TopLeft);
                CornerRadiusTopRightTextBox.Text = FormatNumber(cornerRadii.TopRight);
                CornerRadiusBottomRightTextBox.Text = FormatNumber(cornerRadii.BottomRight);
                CornerRadiusBottomLeftTextBox.Text = FormatNumber(cornerRadii.BottomLeft);
                CornerRadiusTextBox.IsEnabled = !rectangleObject.IsLocked;
                var individualRadiusEditingEnabled =
                    !rectangleObject.IsLocked &&
                    rectangleObject.UseIndividualCornerRadii;
                CornerRadiusTopRightTextBox.IsEnabled = individualRadiusEditingEnabled;
                CornerRadiusBottomRightTextBox.IsEnabled = individualRadiusEditingEnabled;
                CornerRadiusBottomLeftTextBox.IsEnabled = individualRadiusEditingEnabled;
                UpdateColorPreview(FillColorPreview, rectangleObject.FillColor);
                UpdateColorPreview(StrokeColorPreview, rectangleObject.StrokeColor);
            }
            if (primaryObject is EllipseObject ellipseObject)
            {
                EllipseFillColorTextBox.Text = FormatRgbHex(ellipseObject.FillColor);
                EllipseStrokeColorTextBox.Text = FormatRgbHex(ellipseObject.StrokeColor);
                EllipseStrokeThicknessTextBox.Text = FormatNumber(ellipseObject.StrokeThickness);
                SelectComboBoxItemByTag(EllipseLineStyleComboBox, ellipseObject.LineStyle.ToString());
                UpdateColorPreview(EllipseFillColorPreview, ellipseObject.FillColor);
                UpdateColorPreview(EllipseStrokeColorPreview, ellipseObject.StrokeColor);
                // A lock disables every ellipse editor in this block, in addition to the geometry
                // editors.
                var ellipseEditable = !ellipseObject.IsLocked;
                EllipseFillColorTextBox.IsEnabled = ellipseEditable;
                EllipseStrokeColorTextBox.IsEnabled = ellipseEditable;
                EllipseStrokeThicknessTextBox.IsEnabled = ellipseEditable;
                EllipseLineStyleComboBox.IsEnabled = ellipseEditable;
            }

            if (primaryObject is ImageObject imageObject)
            {
                // The file name is shown only when image data is embedded. Otherwise a fixed
                // placeholder text is shown.
                ImageFileNameText.Text = imageObject.HasImageData
                    ? imageObject.FileName
                    : "No embedded image";
                // Pixel size and the DPI and millimetre tooltip appear only when both pixel
                // dimensions are positive. For example, 600 by 0 pixels shows a dash and no
                // tooltip.
                ImagePixelSizeText.Text = imageObject.PixelWidth > 0 && imageObject.PixelHeight > 0
                    ? $"{imageObject.PixelWidth} × {imageObject.PixelHeight} px"
                    : "—";
                ImagePixelSizeText.ToolTip = imageObject.PixelWidth > 0 && imageObject.PixelHeight > 0
                    ? $"{imageObject.DpiX:0.#} × {imageObject.DpiY:0.#} DPI; {imageObject.SourcePhysicalWidthMm:0.###} × {imageObject.SourcePhysicalHeightMm:0.###} mm"
                    : null;
                SelectComboBoxItemByTag(ImageContentModeComboBox, imageObject.ContentMode.ToString());
                // Opacity is stored as a fraction and edited as a percentage: 0.75 is shown as 75.
                // The ImageOpacity case in CommitNumericValue passes the percentage to the
                // surface.
                ImageOpacityTextBox.Text = FormatNumber(imageObject.Opacity * 100d);
                ImageLockAspectRatioCheckBox.IsChecked = imageObject.LockAspectRatio;
                var imageEditable = !imageObject.IsLocked;
                ImageChooseButton.IsEnabled = imageEditable;
                // Remove and Original size need embedded data as well as an unlocked object.
                // Choose needs only the object to be unlocked.
                ImageRemoveButton.IsEnabled = imageEditable && imageObject.HasImageData;
                ImageContentModeComboBox.IsEnabled = imageEditable;
                ImageOriginalSizeButton.IsEnabled = imageEditable && imageObject.HasImageData;
                ImageOpacityTextBox.IsEnabled = imageEditable;
                // The aspect-ratio lock is enabled only for an unlocked object whose pixel width
                // and height are both positive.
                ImageLockAspectRatioCheckBox.IsEnabled = imageEditable &&
                    imageObject.PixelWidth > 0 &&
                    imageObject.PixelHeight > 0;
            }

            if (primaryObject is LineObject lineObject)
            {
                LineStrokeColorTextBox.Text = FormatRgbHex(lineObject.StrokeColor);
                LineStrokeThicknessTextBox.Text = FormatNumber(lineObject.StrokeThickness);
                SelectComboBoxItemByTag(LineStyleComboBox, lineObject.LineStyle.ToString());
                UpdateColorPreview(LineStrokeColorPreview, lineObject.StrokeColor);
                // A lock disables the line's colour, thickness and style editors.
                var lineEditable = !lineObject.IsLocked;
                LineStrokeColorTextBox.IsEnabled = lineEditable;
                LineStrokeThicknessTextBox.IsEnabled = lineEditable;
                LineStyleComboBox.IsEnabled = lineEditable;
            }

            if (primaryObject is TextObject textObject)
            {
                // Combos are matched by the enum name held in each item's Tag. If no tag matches,
                // SelectComboBoxItemByTag falls back to the first item without writing anything
                // back, because the handlers see _isRefreshing.
                SelectComboBoxItemByTag(TextValueSourceComboBox, textObject.DataBinding.SourceKind.ToString());
                // SelectedItem is the display string. When the bound field is not in the current
                // field list, FindFieldDisplayName returns null and the combo shows no selection.
                TextFieldComboBox.SelectedItem = FindFieldDisplayName(textObject.DataBinding.FieldName);
                TextExpressionTextBox.Text = textObject.DataBinding.Expression;
                SelectComboBoxItemByTag(TextDataFormatComboBox, textObject.DataBinding.FormatKind.ToString());
                TextCustomFormatTextBox.Text = textObject.DataBinding.CustomFormat;
                // The resolved value uses the current record, or a null context when no record is
                // set.
                TextResolvedValueTextBox.Text = textObject.GetResolvedText(_variableDataRecordContext);
                TextContentTextBox.Text = textObject.Text;
                // The editable font combo gets the stored name as text, so a name that is not in
                // the system list is still shown.
                FontFamilyComboBox.Text = textObject.FontFamilyName;
                FontSizeTextBox.Text = FormatNumber(textObject.FontSize);
                BoldCheckBox.IsChecked = textObject.IsBold;
                ItalicCheckBox.IsChecked = textObject.IsItalic;
                UnderlineCheckBox.IsChecked = textObject.IsUnderline;
                SelectComboBoxItemByTag(HorizontalAlignmentComboBox, textObject.HorizontalAlignment.ToString());
                SelectComboBoxItemByTag(VerticalAlignmentComboBox, textObject.VerticalAlignment.ToString());
                SelectComboBoxItemByTag(TextWrappingComboBox, textObject.Wrapping.ToString());
                TextColorTextBox.Text = FormatRgbHex(textObject.TextColor);
                UpdateColorPreview(TextColorPreview, textObject.TextColor);
                SelectComboBoxItemByTag(TextFitModeComboBox, textObject.FitMode.ToString());
                MinimumFontSizeTextBox.Text = FormatNumber(textObject.MinimumFontSize);
                // The effective size and the fit status come from the surface. The status text
                // uses a separate foreground brush when the surface reports overflow.
                EffectiveFontSizeTextBox.Text = FormatNumber(_designSurface.GetPrimaryTextEffectiveFontSize());
                TextFitStatusText.Text = _designSurface.GetPrimaryTextFitStatus();
                var overflowing = _designSurface.IsPrimaryTextOverflowing();
                TextFitStatusText.Foreground = overflowing
                    ? new SolidColorBrush(WpfColor.FromRgb(176, 0, 32))
                    : new SolidColorBrush(WpfColor.FromRgb(62, 92, 54));
                // Minimum font size is editable only in ShrinkToFit mode. Fit now is enabled only
                // in GrowHeightToFit mode and only for an unlocked object.
                MinimumFontSizeTextBox.IsEnabled = textObject.FitMode == TextFitMode.ShrinkToFit;
                FitTextNowButton.IsEnabled = !textObject.IsLocked && textObject.FitMode == TextFitMode.GrowHeightToFit;

                // The editors follow the value source. Typed text needs Static. The field combo
                // needs Field and at least one known field. The expression box needs
                // Expression. Format choices need Field or Expression, and the custom
                // format box also needs the Custom format kind. A Counter source leaves all of
                // these disabled.
                var staticTextEditable = textObject.DataBinding.SourceKind == ValueSourceKind.Static;
                TextContentTextBox.IsEnabled = staticTextEditable;
                TextFieldComboBox.IsEnabled =
                    textObject.DataBinding.SourceKind == ValueSourceKind.Field &&
                    _variableDataFields.Count > 0;
                TextExpressionTextBox.IsEnabled = textObject.DataBinding.SourceKind == ValueSourceKind.Expression;
                var formattingEditable = textObject.DataBinding.SourceKind is
                    ValueSourceKind.Field or ValueSourceKind.Expression;
                TextDataFormatComboBox.IsEnabled = formattingEditable;
                TextCustomFormatTextBox.IsEnabled =
                    formattingEditable &&
                    textObject.DataBinding.FormatKind == DataValueFormatKind.Custom;
            }

            if (primaryObject is BarcodeObject barcodeObject)
            {
                // The capabilities of the current symbology decide which GS1, character-set,
                // guard-bar and error-correction controls are available.
                var symbologyCapabilities = BarcodeCatalog.Get(barcodeObject.Symbology);
                SelectComboBoxItemByTag(BarcodeValueSourceComboBox, barcodeObject.DataBinding.SourceKind.ToString());
                BarcodeFieldComboBox.SelectedItem = FindFieldDisplayName(barcodeObject.DataBinding.FieldName);
                BarcodeExpressionTextBox.Text = barcodeObject.DataBinding.Expression;
                // When the barcode holds structured GS1 data, the resolved box shows the
                // human-readable form instead of the raw resolved data.
                BarcodeResolvedValueTextBox.Text = barcodeObject.IsGs1 && barcodeObject.HasStructuredGs1Data
                    ? barcodeObject.GetHumanReadableText(_variableDataRecordContext)
                    : barcodeObject.GetResolvedData(_variableDataRecordContext);
                SelectComboBoxItemByTag(BarcodeSymbologyComboBox, barcodeObject.Symbology.ToString());
                BarcodeDataTextBox.Text = barcodeObject.Data;
                SelectComboBoxItemByTag(BarcodeSizingModeComboBox, barcodeObject.SizingMode.ToString());
                BarcodeModuleWidthTextBox.Text = FormatNumber(barcodeObject.ModuleWidthMm);
                // Printer module dots and quiet zone modules are integers, so they are formatted
                // directly rather than through FormatNumber.
                BarcodePrinterModuleDotsTextBox.Text = barcodeObject.PrinterModuleDots.ToString(CultureInfo.CurrentCulture);
                SelectComboBoxItemByTag(BarcodeQuietZoneModeComboBox, barcodeObject.QuietZoneMode.ToString());
                BarcodeQuietZoneModulesTextBox.Text = barcodeObject.QuietZoneModules.ToString(CultureInfo.CurrentCulture);
                BarcodeGs1CheckBox.IsChecked = barcodeObject.IsGs1;
                BarcodeCharacterSetTextBox.Text = barcodeObject.CharacterSet;
                BarcodeHumanReadableCheckBox.IsChecked = barcodeObject.ShowHumanReadableText;
                SelectComboBoxItemByTag(
                    BarcodeHumanReadableContentModeComboBox,
                    barcodeObject.HumanReadableContentMode.ToString());
                BarcodeHumanReadableTextBox.Text = barcodeObject.HumanReadableText;
                SelectComboBoxItemByTag(
                    BarcodeHumanReadablePositionComboBox,
                    barcodeObject.HumanReadablePosition.ToString());
                SelectComboBoxItemByTag(
                    BarcodeHumanReadableFitModeComboBox,
                    barcodeObject.HumanReadableFitMode.ToString());
                BarcodeHumanReadableGapTextBox.Text = FormatNumber(barcodeObject.HumanReadableGapMm);
                BarcodeHumanReadableFontFamilyComboBox.Text = barcodeObject.HumanReadableFontFamily;
                BarcodeHumanReadableFontSizeTextBox.Text = FormatNumber(barcodeObject.HumanReadableFontSize);
                BarcodeHumanReadableBoldCheckBox.IsChecked = barcodeObject.HumanReadableBold;
                BarcodeHumanReadableItalicCheckBox.IsChecked = barcodeObject.HumanReadableItalic;
                BarcodeHumanReadableUnderlineCheckBox.IsChecked = barcodeObject.HumanReadableUnderline;
                SelectComboBoxItemByTag(
                    BarcodeHumanReadableAlignmentComboBox,
                    barcodeObject.HumanReadableAlignment.ToString());
                BarcodeHumanReadableSpacingTextBox.Text = FormatNumber(barcodeObject.HumanReadableCharacterSpacingMm);
                BarcodeHumanReadableColorTextBox.Text = FormatRgbHex(barcodeObject.HumanReadableColor);
                UpdateColorPreview(BarcodeHumanReadableColorPreview, barcodeObject.HumanReadableColor);
                BarcodeExtendGuardBarsCheckBox.IsChecked = barcodeObject.ExtendGuardBars;
                BarcodeGuardBarExtensionTextBox.Text = FormatNumber(barcodeObject.GuardBarExtensionMm);
                BarcodeLeadingDigitOffsetTextBox.Text = FormatNumber(barcodeObject.EanLeadingDigitVerticalOffsetMm);
                BarcodeLeadingDigitGuardGapTextBox.Text = FormatNumber(barcodeObject.EanLeadingDigitGuardGapMm);
                SelectComboBoxItemByTag(BarcodeErrorCorrectionComboBox, barcodeObject.ErrorCorrectionLevel.ToString());
                BarcodeQrLogoCheckBox.IsChecked = barcodeObject.ShowQrLogo;
                BarcodeQrLogoFileNameText.Text = barcodeObject.HasQrLogoData
                    ? barcodeObject.QrLogoFileName
                    : "No image selected";
                BarcodeQrLogoSizeTextBox.Text = FormatNumber(barcodeObject.QrLogoSizePercent);
                BarcodeQrLogoBackgroundCheckBox.IsChecked = barcodeObject.QrLogoBackgroundEnabled;
                BarcodeForegroundColorTextBox.Text = FormatRgbHex(barcodeObject.ForegroundColor);
                BarcodeBackgroundColorTextBox.Text = FormatRgbHex(barcodeObject.BackgroundColor);
                UpdateColorPreview(BarcodeForegroundColorPreview, barcodeObject.ForegroundColor);
                UpdateColorPreview(BarcodeBackgroundColorPreview, barcodeObject.BackgroundColor);

                // A lock disables every barcode editor below, not just the geometry editors.
                var barcodeEditable = !barcodeObject.IsLocked;
                var humanReadableTextEditable =
                    barcodeObject.HumanReadableContentMode == BarcodeHumanReadableContentMode.CustomText;
                // Structured GS1 data takes the place of the ordinary value source. While it is
                // present, the source, field, expression and static data editors are disabled. The
                // GS1 wizard button remains enabled whenever the symbology supports GS1.
                var structuredGs1Bound =
                    barcodeObject.IsGs1 && barcodeObject.HasStructuredGs1Data;
                BarcodeSymbologyComboBox.IsEnabled = barcodeEditable;
                BarcodeValueSourceComboBox.IsEnabled = barcodeEditable && !structuredGs1Bound;
                BarcodeFieldComboBox.IsEnabled = barcodeEditable && !structuredGs1Bound &&
                    barcodeObject.DataBinding.SourceKind == ValueSourceKind.Field &&
                    _variableDataFields.Count > 0;
                BarcodeExpressionTextBox.IsEnabled = barcodeEditable && !structuredGs1Bound &&
                    barcodeObject.DataBinding.SourceKind == ValueSourceKind.Expression;
                BarcodeDataTextBox.IsEnabled = barcodeEditable && !structuredGs1Bound &&
                    barcodeObject.DataBinding.SourceKind == ValueSourceKind.Static;
                BarcodeSizingModeComboBox.IsEnabled = barcodeEditable;
                // Module width is editable only in FixedModule mode, and printer module dots
                // only in the other sizing mode. Each box is disabled in the mode that does not
                // use it.
                BarcodeModuleWidthTextBox.IsEnabled = barcodeEditable &&
                    barcodeObject.SizingMode == BarcodeSizingMode.FixedModule;
                BarcodePrinterModuleDotsTextBox.IsEnabled = barcodeEditable &&
                    barcodeObject.SizingMode == BarcodeSizingMode.FixedPrinterDots;
                BarcodeQuietZoneModeComboBox.IsEnabled = barcodeEditable;
                // Quiet zone modules can be typed only in Manual quiet-zone mode.
                BarcodeQuietZoneModulesTextBox.IsEnabled = barcodeEditable &&
                    barcodeObject.QuietZoneMode == BarcodeQuietZoneMode.Custom;
                // GS1 and character-set controls depend on the catalog's capability flags for the
                // current symbology.
                BarcodeGs1CheckBox.IsEnabled = barcodeEditable && symbologyCapabilities.SupportsGs1;
                BarcodeGs1WizardButton.IsEnabled = barcodeEditable && symbologyCapabilities.SupportsGs1;
                BarcodeCharacterSetTextBox.IsEnabled = barcodeEditable && symbologyCapabilities.SupportsCharacterSet;
                BarcodeHumanReadableCheckBox.IsEnabled = barcodeEditable;
                // Every readable-text setting is enabled only while readable text is shown. The
                // text box itself also needs the Custom content mode.
                BarcodeHumanReadableContentModeComboBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableTextBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText && humanReadableTextEditable;
                BarcodeHumanReadablePositionComboBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableFitModeComboBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableGapTextBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableFontFamilyComboBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableFontSizeTextBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableBoldCheckBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableItalicCheckBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableUnderlineCheckBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableAlignmentComboBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableSpacingTextBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                BarcodeHumanReadableColorTextBox.IsEnabled =
                    barcodeEditable && barcodeObject.ShowHumanReadableText;
                // Guard-bar options appear only when the symbology supports extended guard bars.
                // The extension length is editable only once extension is switched on.
                EanBarcodeOptionsPanel.Visibility = symbologyCapabilities.SupportsExtendedGuardBars
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                BarcodeExtendGuardBarsCheckBox.IsEnabled =
                    barcodeEditable && symbologyCapabilities.SupportsExtendedGuardBars;
                BarcodeGuardBarExtensionTextBox.IsEnabled =
                    barcodeEditable &&
                    symbologyCapabilities.SupportsExtendedGuardBars &&
                    barcodeObject.ExtendGuardBars;
                // The two leading-digit settings are limited further: their labels and editors
                // show only for EAN-13.
                var isEanThirteen = barcodeObject.Symbology == BarcodeSymbology.Ean13;
                BarcodeLeadingDigitOffsetLabel.Visibility = isEanThirteen
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                BarcodeLeadingDigitOffsetEditor.Visibility = isEanThirteen
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                BarcodeLeadingDigitOffsetTextBox.IsEnabled = barcodeEditable && isEanThirteen;
                BarcodeLeadingDigitGuardGapLabel.Visibility = isEanThirteen
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                BarcodeLeadingDigitGuardGapEditor.Visibility = isEanThirteen
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                BarcodeLeadingDigitGuardGapTextBox.IsEnabled = barcodeEditable && isEanThirteen;
                // QR options show only when the symbology supports error correction.
                QrBarcodeOptionsPanel.Visibility = symbologyCapabilities.SupportsErrorCorrection
                    ? Visibility.Visible
                    : Visibility.Collapsed;
                // Error correction is disabled while a QR logo is shown.
                BarcodeErrorCorrectionComboBox.IsEnabled = barcodeEditable &&
                    symbologyCapabilities.SupportsErrorCorrection &&
                    !barcodeObject.ShowQrLogo;
                var isQrCode = barcodeObject.Symbology == BarcodeSymbology.QrCode;
                // The logo checkbox is enabled for QR codes that either have logo data or
                // currently show a logo. A logo flag left on without data can therefore still be
                // switched off.
                BarcodeQrLogoCheckBox.IsEnabled = barcodeEditable && isQrCode &&
                    (barcodeObject.HasQrLogoData || barcodeObject.ShowQrLogo);
                BarcodeChooseQrLogoButton.IsEnabled = barcodeEditable && isQrCode;
                BarcodeRemoveQrLogoButton.IsEnabled = barcodeEditable && isQrCode && barcodeObject.HasQrLogoData;
                BarcodeQrLogoSizeTextBox.IsEnabled = barcodeEditable && isQrCode && barcodeObject.ShowQrLogo;
                BarcodeQrLogoBackgroundCheckBox.IsEnabled = barcodeEditable && isQrCode && barcodeObject.ShowQrLogo;
                BarcodeForegroundColorTextBox.IsEnabled = barcodeEditable;
                BarcodeBackgroundColorTextBox.IsEnabled = barcodeEditable;
                // The printer sizing state comes from the surface. It decides whether the previous
                // and next size buttons are enabled and supplies the status text and the print
                // quality level.
                var printerSizing = _designSurface.GetPrimaryBarcodePrinterSizingState();
                BarcodePreviousValidSizeButton.IsEnabled = barcodeEditable && printerSizing.CanUsePreviousSize;
                BarcodeNextValidSizeButton.IsEnabled = barcodeEditable && printerSizing.CanUseNextSize;
                BarcodeStatusText.Text = printerSizing.StatusText;
                var printQuality = printerSizing.Quality;
                // Each quality level maps to its own text colour, and any level other than Good,
                // Acceptable or Warning falls to the last arm. New brushes are created on every
                // refresh.
                BarcodeStatusText.Foreground = printQuality switch
                {
                    BarcodePrintQualityLevel.Good => new SolidColorBrush(WpfColor.FromRgb(46, 100, 48)),
                    BarcodePrintQualityLevel.Acceptable => new SolidColorBrush(WpfColor.FromRgb(79, 92, 42)),
                    BarcodePrintQualityLevel.Warning => new SolidColorBrush(WpfColor.FromRgb(154, 92, 0)),
                    _ => new SolidColorBrush(WpfColor.FromRgb(176, 0, 32))
                };
                // The background and border of the status box follow the same four-way split by
                // quality level as the text colour.
                var (statusBackground, statusBorder) = printQuality switch
                {
                    BarcodePrintQualityLevel.Good => (
                        WpfColor.FromRgb(243, 248, 241),
                        WpfColor.FromRgb(167, 198, 157)),
                    BarcodePrintQualityLevel.Acceptable => (
                        WpfColor.FromRgb(246, 248, 234),
                        WpfColor.FromRgb(199, 208, 138)),
                    BarcodePrintQualityLevel.Warning => (
                        WpfColor.FromRgb(255, 248, 225),
                        WpfColor.FromRgb(228, 198, 106)),
                    _ => (
                        WpfColor.FromRgb(255, 240, 242),
                        WpfColor.FromRgb(223, 163, 175))
                };
                BarcodeStatusBorder.Background = new SolidColorBrush(statusBackground);
                BarcodeStatusBorder.BorderBrush = new SolidColorBrush(statusBorder);
            }
        }
        finally
        {
            _isRefreshing = false;
        }
    }

    /// <summary>
    /// Enter commits the name, and Escape discards the typed text by reloading it from the object.
    /// Both keys are marked handled so they go no further.
    /// </summary>
    private void NameTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitName();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Leaving the box also commits, so a name is saved without pressing Enter.
    /// </summary>
    private void NameTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitName();
    }

    /// <summary>
    /// Trims the text and rejects an empty result. On rejection only the name box is restored and
    /// its text selected, with no full refresh, so the message just shown is not cleared.
    /// </summary>
    private void CommitName()
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is null)
        {
            return;
        }

        var nextName = NameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(nextName))
        {
            ShowValidation("Name cannot be empty.");
            RefreshEditorValue(NameTextBox, _designSurface.PrimaryObject.Name);
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryObjectName(nextName));
    }

    /// <summary>
    /// Shared by every numeric editor. The editor's Tag names the property, Enter commits and
    /// Escape reloads the stored values.
    /// </summary>
    private void NumericTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (!IsNumericEditor(sender))
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            CommitNumericValue(sender);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Focus loss commits too, so values typed and left are applied without pressing Enter.
    /// </summary>
    private void NumericTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (IsNumericEditor(sender))
        {
            CommitNumericValue(sender);
        }
    }

    /// <summary>
    /// Each up or down step commits at once, so every step is its own edit and may raise
    /// PropertyCommitted.
    /// </summary>
    private void NumericUpDownTextBox_StepValueChanged(object? sender, EventArgs e)
    {
        if (sender is not null)
        {
            CommitNumericValue(sender);
        }
    }

    /// <summary>
    /// Accepts plain TextBoxes and NumericUpDownTextBox controls. The key and focus handlers ignore
    /// any other sender.
    /// </summary>
    private static bool IsNumericEditor(object sender)
    {
        return sender is TextBox || sender is NumericUpDownTextBox;
    }

    /// <summary>
    /// Reads the text and the Tag of either editor kind. A missing Tag becomes an empty name, which
    /// matches no case in CommitNumericValue, so nothing is applied.
    /// </summary>
    private static bool TryGetNumericEditorValue(object editor, out string text, out string propertyName)
    {
        if (editor is TextBox textBox)
        {
            text = textBox.Text;
            propertyName = textBox.Tag?.ToString() ?? string.Empty;
            return true;
        }

        if (editor is NumericUpDownTextBox numericUpDownTextBox)
        {
            text = numericUpDownTextBox.Text;
            propertyName = numericUpDownTextBox.Tag?.ToString() ?? string.Empty;
            return true;
        }

        text = string.Empty;
        propertyName = string.Empty;
        return false;
    }

    /// <summary>
    /// Parses the editor's text with TryParseNumber, checks the range for the property named by the
    /// Tag, and applies the value through the matching surface setter. Every rejection follows the
    /// same order: first a refresh, which restores the model value and clears the old message, then
    /// the new message. A Tag with no case does nothing.
    /// </summary>
    private void CommitNumericValue(object editor)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is null)
        {
            return;
        }

        if (!TryGetNumericEditorValue(editor, out var text, out var propertyName))
        {
            return;
        }

        // Unparseable input such as "12mm" is replaced by the stored value before the message
        // appears.
        if (!TryParseNumber(text, out var value))
        {
            RefreshFromSelection();
            ShowValidation($"'{text}' is not a valid number.");
            return;
        }

        switch (propertyName)
        {
            case "X":
                ApplyEdit(() => _designSurface.SetPrimaryObjectX(value));
                break;
            case "Y":
                ApplyEdit(() => _designSurface.SetPrimaryObjectY(value));
                break;
            case "Width":
                // Width and height must be strictly positive, so 0 and negative values are
                // rejected. X and Y accept any value, including negatives.
                if (value <= 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Width must be greater than zero.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryObjectWidth(value));
                break;
            case "Height":
                if (value <= 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Height must be greater than zero.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryObjectHeight(value));
                break;
            // Zero stroke thickness is allowed; only negative values are rejected.
            case "StrokeThickness":
                if (value < 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Stroke thickness cannot be negative.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryRectangleStrokeThickness(value));
                break;
            // The shared radius box and the top-left box both fall to the default arm, so both
            // edit the top-left corner. Zero is allowed; only negative radii are rejected.
            case "CornerRadius":
            case "CornerRadiusTopLeft":
            case "CornerRadiusTopRight":
            case "CornerRadiusBottomRight":
            case "CornerRadiusBottomLeft":
                if (value < 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Corner radius cannot be negative.");
                    return;
                }

                var corner = propertyName switch
                {
                    "CornerRadiusTopRight" => RectangleCorner.TopRight,
                    "CornerRadiusBottomRight" => RectangleCorner.BottomRight,
                    "CornerRadiusBottomLeft" => RectangleCorner.BottomLeft,
                    _ => RectangleCorner.TopLeft
                };

                ApplyEdit(() => _designSurface.SetPrimaryRectangleCornerRadius(corner, value));
                break;
            // Font size and minimum font size must both be strictly positive. No rule here
            // compares one with the other.
            case "FontSize":
                if (value <= 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Font size must be greater than zero.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryTextFontSize(value));
                break;
            case "MinimumFontSize":
                if (value <= 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Minimum font size must be greater than zero.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryTextMinimumFontSize(value));
                break;
            case "ImageOpacity":
                // The range 0 to 100 is inclusive, and 100 corresponds to an Opacity of 1.
                if (value < 0 || value > 100)
                {
                    RefreshFromSelection();
                    ShowValidation("Image opacity must be between 0 and 100 percent.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryImageOpacityPercent(value));
                break;
            case "EllipseStrokeThickness":
                if (value < 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Ellipse stroke thickness cannot be negative.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryEllipseStrokeThickness(value));
                break;
            case "LineStrokeThickness":
                // Line thickness has its own inclusive range of 0.01 to 5 mm, unlike the rectangle
                // and ellipse strokes, which only reject negative values.
                if (value < 0.01 || value > 5)
                {
                    RefreshFromSelection();
                    ShowValidation("Line thickness must be between 0.01 and 5 mm.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryLineStrokeThickness(value));
                break;
            case "BarcodeModuleWidth":
                if (value <= 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Module width must be greater than zero.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryBarcodeModuleWidth(value));
                break;
            case "BarcodePrinterModuleDots":
                // Dots must be a whole number. A value within 0.0001 of an integer counts as whole
                // and is rounded, so 3.00005 becomes 3, while 2.5 is rejected, and anything below
                // 1 fails.
                if (value < 1 || Math.Abs(value - Math.Round(value)) > 0.0001)
                {
                    RefreshFromSelection();
                    ShowValidation("Printer module dots must be a positive whole number.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryBarcodePrinterModuleDots((int)Math.Round(value)));
                break;
            case "BarcodeQuietZoneModules":
                // Uses the same whole-number test as printer dots, but zero is allowed.
                if (value < 0 || Math.Abs(value - Math.Round(value)) > 0.0001)
                {
                    RefreshFromSelection();
                    ShowValidation("Quiet zone modules must be a non-negative whole number.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryBarcodeQuietZoneModules((int)Math.Round(value)));
                break;
            case "BarcodeHumanReadableGap":
                if (value < 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Readable text gap cannot be negative.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableGap(value));
                break;
            case "BarcodeHumanReadableFontSize":
                if (value <= 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Readable text font size must be greater than zero.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableFontSize(value));
                break;
            // Character spacing accepts any number, including negative values.
            case "BarcodeHumanReadableSpacing":
                ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableCharacterSpacing(value));
                break;
            case "BarcodeGuardBarExtension":
                if (value < 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Guard bar extension cannot be negative.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryBarcodeGuardBarExtension(value));
                break;
            case "BarcodeLeadingDigitOffset":
                // The leading-digit offset is not range-checked, so it may be negative.
                ApplyEdit(() => _designSurface.SetPrimaryBarcodeEanLeadingDigitOffset(value));
                break;
            case "BarcodeLeadingDigitGuardGap":
                if (value < 0)
                {
                    RefreshFromSelection();
                    ShowValidation("Leading digit guard gap cannot be negative.");
                    return;
                }

                ApplyEdit(() => _designSurface.SetPrimaryBarcodeEanLeadingDigitGuardGap(value));
                break;
                case "BarcodeQrLogoSize":
                    // Logo size is a percentage with an inclusive range of 8 to 20.
                    if (value < 8 || value > 20)
                    {
                        RefreshFromSelection();
                        ShowValidation("QR logo size must be between 8% and 20%.");
                        return;
                    }

                    ApplyEdit(() => _designSurface.SetPrimaryBarcodeQrLogoSizePercent(value));
                    break;
        }
    }

    /// <summary>
    /// Enter commits the typed colour and Escape restores the stored one. The Tag names the colour
    /// property.
    /// </summary>
    private void ColorTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox textBox)
        {
            return;
        }

        if (e.Key == Key.Enter)
        {
            CommitColorValue(textBox);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
    }

    private void ColorTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox textBox)
        {
            CommitColorValue(textBox);
        }
    }

    /// <summary>
    /// Accepts only six hex digits with an optional leading '#', turns them into opaque ARGB, and
    /// skips the edit when the RGB part equals the stored colour. Both sides go through
    /// FormatRgbHex, so case and alpha are ignored: typing "ff0000" against a stored "#FFFF0000"
    /// applies nothing.
    /// </summary>
    private void CommitColorValue(TextBox textBox)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is null)
        {
            return;
        }

        var propertyName = textBox.Tag?.ToString() ?? string.Empty;
        if (!TryNormalizeRgbColor(textBox.Text, out var normalizedColor))
        {
            RefreshFromSelection();
            // The refresh runs first, so the box already shows the stored colour again when the
            // message appears.
            ShowValidation(UiLanguageService.GetString("Properties_ColorInvalidRgb"));
            return;
        }

        var currentColor = GetCurrentColorValue(propertyName);
        if (currentColor is not null && string.Equals(FormatRgbHex(currentColor), FormatRgbHex(normalizedColor), StringComparison.OrdinalIgnoreCase))
        {
            // An unchanged value only clears any earlier message. No edit is made and
            // PropertyCommitted is not raised.
            HideValidation();
            return;
        }

        ApplyColorValue(propertyName, normalizedColor);
    }

    /// <summary>
    /// Opens the colour picker for the property named by the button's Tag. Nothing happens when the
    /// primary object has no colour for that Tag.
    /// </summary>
    private void ColorPickerButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is null || sender is not Button button)
        {
            return;
        }

        var propertyName = button.Tag?.ToString() ?? string.Empty;
        var currentColor = GetCurrentColorValue(propertyName);
        if (currentColor is null)
        {
            return;
        }

        // The dialog gets the current colour as RGB text, a flag that is true only for the
        // rectangle and ellipse fill colours, and whether the current colour has zero alpha.
        var currentColorIsTransparent = TryParseColor(currentColor, out var parsedCurrentColor) && parsedCurrentColor.A == 0;
        var isFillProperty = propertyName is "FillColor" or "EllipseFillColor";
        var dialog = new TalviRen.App.Views.Windows.ColorPickerWindow(
            FormatRgbHex(currentColor),
            isFillProperty,
            currentColorIsTransparent)
        {
            Owner = Window.GetWindow(this)
        };

        // A cancelled dialog leaves the object unchanged.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // A transparent choice is stored as "#00FFFFFF", whose alpha is zero. Any other choice
        // becomes opaque ARGB, and a hex string that fails to normalize becomes "#FF000000".
        var normalizedColor = dialog.SelectedTransparent
            ? "#00FFFFFF"
            : RgbHexToOpaqueArgb(dialog.SelectedRgbHex);
        // This compares full ARGB strings, ignoring case, so picking the colour already stored
        // does not create an edit.
        if (string.Equals(currentColor, normalizedColor, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ApplyColorValue(propertyName, normalizedColor);
    }

    /// <summary>
    /// Returns the localized type name shown in the header. The type tests run top to bottom, and
    /// any other LabelObject gets the last key.
    /// </summary>
    private static string GetObjectTypeDisplayName(LabelObject labelObject)
    {
        return labelObject switch
        {
            RectangleObject => UiLanguageService.GetString("Summary_Rectangle"),
            EllipseObject => UiLanguageService.GetString("Summary_Ellipse"),
            ImageObject => UiLanguageService.GetString("Ui_50e19fda0d5b"),
            LineObject => UiLanguageService.GetString("Ui_ea9676003762"),
            TextObject => UiLanguageService.GetString("Ui_c3328c39b0e2"),
            BarcodeObject => UiLanguageService.GetString("Ui_8e54dc5331b0"),
            _ => UiLanguageService.GetString("Ui_969bbb1f71b3")
        };
    }

    /// <summary>
    /// Returns the single-character glyph shown beside the type name. Any other LabelObject gets
    /// the last glyph.
    /// </summary>
    private static string GetObjectTypeGlyph(LabelObject labelObject)
    {
        return labelObject switch
        {
            RectangleObject => "▭",
            EllipseObject => "○",
            ImageObject => "▧",
            LineObject => "─",
            TextObject => "T",
            BarcodeObject => "▥",
            _ => "◇"
        };
    }

    /// <summary>
    /// Maps a colour Tag to the stored colour string of the primary object. It returns null both
    /// for an unknown Tag and when the primary object is not the type that the Tag belongs to.
    /// </summary>
    private string? GetCurrentColorValue(string propertyName)
    {
        var primaryObject = _designSurface?.PrimaryObject;
        return propertyName switch
        {
            "FillColor" => primaryObject is RectangleObject rectangle ? rectangle.FillColor : null,
            "StrokeColor" => primaryObject is RectangleObject rectangleObject ? rectangleObject.StrokeColor : null,
            "EllipseFillColor" => primaryObject is EllipseObject ellipse ? ellipse.FillColor : null,
            "EllipseStrokeColor" => primaryObject is EllipseObject ellipseObject ? ellipseObject.StrokeColor : null,
            "LineStrokeColor" => primaryObject is LineObject lineObject ? lineObject.StrokeColor : null,
            "TextColor" => primaryObject is TextObject textObject ? textObject.TextColor : null,
            "BarcodeForegroundColor" => primaryObject is BarcodeObject barcode ? barcode.ForegroundColor : null,
            "BarcodeBackgroundColor" => primaryObject is BarcodeObject barcodeObject ? barcodeObject.BackgroundColor : null,
            "BarcodeHumanReadableColor" => primaryObject is BarcodeObject readableBarcode ? readableBarcode.HumanReadableColor : null,
            _ => null
        };
    }

    /// <summary>
    /// Routes a normalized ARGB string to the setter for the Tag, and an unknown Tag applies
    /// nothing. _designSurface is non-null here because both callers return early without it.
    /// </summary>
    private void ApplyColorValue(string propertyName, string normalizedColor)
    {
        switch (propertyName)
        {
            case "FillColor":
                ApplyEdit(() => _designSurface!.SetPrimaryRectangleFillColor(normalizedColor));
                break;
            case "StrokeColor":
                ApplyEdit(() => _designSurface!.SetPrimaryRectangleStrokeColor(normalizedColor));
                break;
            case "TextColor":
                ApplyEdit(() => _designSurface!.SetPrimaryTextColor(normalizedColor));
                break;
            case "EllipseFillColor":
                ApplyEdit(() => _designSurface!.SetPrimaryEllipseFillColor(normalizedColor));
                break;
            case "EllipseStrokeColor":
                ApplyEdit(() => _designSurface!.SetPrimaryEllipseStrokeColor(normalizedColor));
                break;
            case "LineStrokeColor":
                ApplyEdit(() => _designSurface!.SetPrimaryLineStrokeColor(normalizedColor));
                break;
            case "BarcodeForegroundColor":
                ApplyEdit(() => _designSurface!.SetPrimaryBarcodeForegroundColor(normalizedColor));
                break;
            case "BarcodeBackgroundColor":
                ApplyEdit(() => _designSurface!.SetPrimaryBarcodeBackgroundColor(normalizedColor));
                break;
            case "BarcodeHumanReadableColor":
                ApplyEdit(() => _designSurface!.SetPrimaryBarcodeHumanReadableColor(normalizedColor));
                break;
        }

        // Only colours with nonzero alpha are remembered, stored as six-digit RGB, so a
        // transparent choice never enters the recent-colour list.
        if (TryParseColor(normalizedColor, out var parsedColor) && parsedColor.A != 0)
        {
            RecentColorStore.Remember(FormatRgbHex(normalizedColor));
        }
    }

    /// <summary>
    /// Changes where a text object's value comes from. CreateBindingForSource rebuilds the binding
    /// from the current one and stores the object's current text as both the static and the
    /// fallback value.
    /// </summary>
    private void TextValueSourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not TextObject textObject ||
            TextValueSourceComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out ValueSourceKind sourceKind))
        {
            return;
        }

        // Field is refused while no fields are known, and the refresh puts the combo back on
        // the stored source.
        if (sourceKind == ValueSourceKind.Field && _variableDataFields.Count == 0)
        {
            RefreshFromSelection();
            ShowValidation("Connect a data source before selecting a data field.");
            return;
        }

        var binding = CreateBindingForSource(textObject.DataBinding, sourceKind, textObject.Text);
        // When leaving Static for a field or an expression with no format chosen, the format
        // becomes General. The preview is then resolved again, because CreateBindingForSource
        // computed it before the format changed. The barcode handler has no such step.
        if ((sourceKind == ValueSourceKind.Field || sourceKind == ValueSourceKind.Expression) &&
            textObject.DataBinding.SourceKind == ValueSourceKind.Static &&
            binding.FormatKind == DataValueFormatKind.General)
        {
            binding.FormatKind = DataValueFormatKind.General;
            binding.PreviewValue = ResolveBindingPreview(binding, textObject.Text);
        }

        ApplyEdit(() => _designSurface.SetPrimaryTextDataBinding(binding));
    }

    /// <summary>
    /// Binds the text to the chosen field. The combo holds display names, so the field name is
    /// looked up again, and an unknown display name leaves the binding unchanged.
    /// </summary>
    private void TextFieldComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not TextObject textObject ||
            textObject.DataBinding.SourceKind != ValueSourceKind.Field ||
            TextFieldComboBox.SelectedItem is not string displayName)
        {
            return;
        }

        var fieldName = FindFieldNameFromDisplayName(displayName);
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return;
        }

        // The binding is cloned and changed, then handed to the surface, so the object's own
        // binding is not modified before the edit.
        var binding = textObject.DataBinding.Clone();
        binding.FieldName = fieldName;
        // The static and fallback values are refreshed from the current text on every field
        // change.
        binding.StaticValue = textObject.Text;
        binding.FallbackValue = textObject.Text;
        binding.PreviewValue = ResolveBindingPreview(binding, textObject.Text);
        ApplyEdit(() => _designSurface.SetPrimaryTextDataBinding(binding));
    }

    /// <summary>
    /// Escape restores the stored expression and Enter commits it. The expression box is
    /// single-line, so plain Enter is used.
    /// </summary>
    private void TextExpressionTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            CommitTextExpression();
            e.Handled = true;
        }
    }

    private void TextExpressionTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitTextExpression();
    }

    /// <summary>
    /// Applies only while the source is Expression, so losing focus on a disabled box writes
    /// nothing. The preview is resolved with the new expression and falls back to the current text
    /// when it comes out empty.
    /// </summary>
    private void CommitTextExpression()
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not TextObject textObject ||
            textObject.DataBinding.SourceKind != ValueSourceKind.Expression)
        {
            return;
        }

        var binding = textObject.DataBinding.Clone();
        binding.Expression = TextExpressionTextBox.Text ?? string.Empty;
        binding.StaticValue = textObject.Text;
        binding.FallbackValue = textObject.Text;
        binding.PreviewValue = ResolveBindingPreview(binding, textObject.Text);
        ApplyEdit(() => _designSurface.SetPrimaryTextDataBinding(binding));
    }

    /// <summary>
    /// Format changes are ignored for static text. The preview is recomputed with the new format
    /// kind.
    /// </summary>
    private void TextDataFormatComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not TextObject textObject ||
            textObject.DataBinding.SourceKind == ValueSourceKind.Static ||
            TextDataFormatComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out DataValueFormatKind formatKind))
        {
            return;
        }

        var binding = textObject.DataBinding.Clone();
        binding.FormatKind = formatKind;
        binding.PreviewValue = ResolveBindingPreview(binding, textObject.Text);
        ApplyEdit(() => _designSurface.SetPrimaryTextDataBinding(binding));
    }

    private void TextCustomFormatTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            CommitTextCustomFormat();
            e.Handled = true;
        }
    }

    private void TextCustomFormatTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitTextCustomFormat();
    }

    /// <summary>
    /// Custom format text is committed only for a non-static source whose format kind is Custom.
    /// </summary>
    private void CommitTextCustomFormat()
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not TextObject textObject ||
            textObject.DataBinding.SourceKind == ValueSourceKind.Static ||
            textObject.DataBinding.FormatKind != DataValueFormatKind.Custom)
        {
            return;
        }

        var binding = textObject.DataBinding.Clone();
        binding.CustomFormat = TextCustomFormatTextBox.Text ?? string.Empty;
        binding.PreviewValue = ResolveBindingPreview(binding, textObject.Text);
        ApplyEdit(() => _designSurface.SetPrimaryTextDataBinding(binding));
    }

    /// <summary>
    /// Follows the same flow as the text value source but without the General-format default. The
    /// barcode's current Data becomes the static and fallback value.
    /// </summary>
    private void BarcodeValueSourceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject barcodeObject ||
            BarcodeValueSourceComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out ValueSourceKind sourceKind))
        {
            return;
        }

        if (sourceKind == ValueSourceKind.Field && _variableDataFields.Count == 0)
        {
            RefreshFromSelection();
            ShowValidation("Connect a data source before selecting a data field.");
            return;
        }

        var binding = CreateBindingForSource(barcodeObject.DataBinding, sourceKind, barcodeObject.Data);
        ApplyEdit(() => _designSurface.SetPrimaryBarcodeDataBinding(binding));
    }

    /// <summary>
    /// Binds the barcode to a field. The preview here is the raw field value from the current
    /// record, not a resolved binding, and it falls back to the current Data.
    /// </summary>
    private void BarcodeFieldComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject barcodeObject ||
            barcodeObject.DataBinding.SourceKind != ValueSourceKind.Field ||
            BarcodeFieldComboBox.SelectedItem is not string displayName)
        {
            return;
        }

        var fieldName = FindFieldNameFromDisplayName(displayName);
        if (string.IsNullOrWhiteSpace(fieldName))
        {
            return;
        }

        var binding = barcodeObject.DataBinding.Clone();
        binding.FieldName = fieldName;
        binding.StaticValue = barcodeObject.Data;
        binding.FallbackValue = barcodeObject.Data;
        binding.PreviewValue = ResolveFieldPreview(fieldName, barcodeObject.Data);
        ApplyEdit(() => _designSurface.SetPrimaryBarcodeDataBinding(binding));
    }

    private void BarcodeExpressionTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            CommitBarcodeExpression();
            e.Handled = true;
        }
    }

    private void BarcodeExpressionTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitBarcodeExpression();
    }

    /// <summary>
    /// Works like the text expression commit, with the barcode's Data as the static, fallback and
    /// preview fallback value.
    /// </summary>
    private void CommitBarcodeExpression()
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject barcodeObject ||
            barcodeObject.DataBinding.SourceKind != ValueSourceKind.Expression)
        {
            return;
        }

        var binding = barcodeObject.DataBinding.Clone();
        binding.Expression = BarcodeExpressionTextBox.Text ?? string.Empty;
        binding.StaticValue = barcodeObject.Data;
        binding.FallbackValue = barcodeObject.Data;
        binding.PreviewValue = ResolveBindingPreview(binding, barcodeObject.Data);
        ApplyEdit(() => _designSurface.SetPrimaryBarcodeDataBinding(binding));
    }

    /// <summary>
    /// Clones the current binding, sets the new source kind, and uses staticValue as the static and
    /// fallback value, with null becoming empty. Field keeps the existing field name if it
    /// matches a known field ignoring case, and otherwise takes the field with the lowest Ordinal.
    /// Expression resolves the binding for its preview. Counter clears the field, expression and
    /// formatting. Static previews its own value.
    /// </summary>
    private ObjectValueBinding CreateBindingForSource(
        ObjectValueBinding currentBinding,
        ValueSourceKind sourceKind,
        string staticValue)
    {
        var binding = currentBinding.Clone();
        binding.SourceKind = sourceKind;
        binding.StaticValue = staticValue ?? string.Empty;
        binding.FallbackValue = staticValue ?? string.Empty;

        if (sourceKind == ValueSourceKind.Field)
        {
            if (!_variableDataFields.Any(field => string.Equals(field.Name, binding.FieldName, StringComparison.OrdinalIgnoreCase)))
            {
                // Example: fields A with Ordinal 2 and B with Ordinal 1, and a stored field name
                // "c". Since "c" is not found, B is chosen. With no fields at all, the name
                // becomes empty.
                binding.FieldName = _variableDataFields
                    .OrderBy(field => field.Ordinal)
                    .Select(field => field.Name)
                    .FirstOrDefault() ?? string.Empty;
            }

            binding.PreviewValue = ResolveFieldPreview(binding.FieldName, staticValue ?? string.Empty);
            return binding;
        }

        if (sourceKind == ValueSourceKind.Expression)
        {
            binding.PreviewValue = ResolveBindingPreview(binding, staticValue ?? string.Empty);
            return binding;
        }

        if (sourceKind == ValueSourceKind.Counter)
        {
            // A counter binding keeps no field, expression or format settings. These are cleared
            // so a later switch to another source starts from empty values.
            binding.FieldName = string.Empty;
            binding.Expression = string.Empty;
            binding.FormatKind = DataValueFormatKind.General;
            binding.CustomFormat = string.Empty;
            binding.PreviewValue = ResolveCounterPreview(staticValue ?? string.Empty);
            return binding;
        }

        binding.PreviewValue = staticValue ?? string.Empty;
        return binding;
    }

    /// <summary>
    /// Previews the counter's value at index 0. It returns the fallback when the document or
    /// counter is missing or TryFormatValueAt fails.
    /// </summary>
    private string ResolveCounterPreview(string fallbackValue)
    {
        var counter = _designSurface?.Document?.VariableData?.Counter;
        return counter is not null && counter.TryFormatValueAt(0, out var formattedValue)
            ? formattedValue
            : fallbackValue ?? string.Empty;
    }

    /// <summary>
    /// Looks the field up in the current record. A missing context or a missing field yields the
    /// fallback.
    /// </summary>
    private string ResolveFieldPreview(string fieldName, string fallbackValue)
    {
        return _variableDataRecordContext?.TryGetFieldValue(fieldName, out var value) == true
            ? value
            : fallbackValue ?? string.Empty;
    }

    /// <summary>
    /// Resolves the whole binding against the current record. Null or empty results are replaced by
    /// the fallback, so the preview is empty only when the fallback is also empty.
    /// </summary>
    private string ResolveBindingPreview(ObjectValueBinding binding, string fallbackValue)
    {
        var value = binding.ResolveValue(_variableDataRecordContext);
        return string.IsNullOrEmpty(value) ? fallbackValue ?? string.Empty : value;
    }

    /// <summary>
    /// Returns the name shown in the field combos for a stored field name, matched ignoring case,
    /// or null when no such field exists.
    /// </summary>
    private string? FindFieldDisplayName(string fieldName)
    {
        var match = _variableDataFields.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, fieldName, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            return null;
        }

        return string.IsNullOrWhiteSpace(match.DisplayName) ? match.Name : match.DisplayName;
    }

    /// <summary>
    /// Does the reverse of FindFieldDisplayName. If two fields show the same name ignoring case,
    /// the first one in the list wins.
    /// </summary>
    private string? FindFieldNameFromDisplayName(string displayName)
    {
        return _variableDataFields.FirstOrDefault(candidate =>
            string.Equals(
                string.IsNullOrWhiteSpace(candidate.DisplayName) ? candidate.Name : candidate.DisplayName,
                displayName,
                StringComparison.OrdinalIgnoreCase))
            ?.Name;
    }

    /// <summary>
    /// The text box accepts Return as a new line, so Ctrl+Enter commits while plain Enter stays a
    /// line break. Escape restores the stored text.
    /// </summary>
    private void TextContentTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            CommitTextContent();
            e.Handled = true;
        }
    }

    private void TextContentTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitTextContent();
    }

    /// <summary>
    /// Writes the text exactly as typed, untrimmed and possibly empty. The box is enabled only when
    /// the source is Static.
    /// </summary>
    private void CommitTextContent()
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not TextObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryTextContent(TextContentTextBox.Text));
    }

    /// <summary>
    /// Enter commits the name typed into the editable combo, and Escape restores the stored family.
    /// </summary>
    private void FontFamilyComboBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitFontFamily();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
    }

    private void FontFamilyComboBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitFontFamily();
    }

    /// <summary>
    /// Picking from the dropdown commits when it closes, and the name is read from the combo's
    /// Text.
    /// </summary>
    private void FontFamilyComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        CommitFontFamily();
    }

    /// <summary>
    /// Trims the typed name and rejects blank names. Any other name, even one missing from the
    /// system font list, is passed to the surface.
    /// </summary>
    private void CommitFontFamily()
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not TextObject)
        {
            return;
        }

        var nextFontFamily = FontFamilyComboBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(nextFontFamily))
        {
            RefreshFromSelection();
            ShowValidation("Font family cannot be empty.");
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryTextFontFamily(nextFontFamily));
    }

    /// <summary>
    /// One handler serves the three style boxes. The Tag picks the setter, and the box's state
    /// after the click is the value.
    /// </summary>
    private void TextStyleCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not TextObject || sender is not CheckBox checkBox)
        {
            return;
        }

        var isChecked = checkBox.IsChecked == true;
        switch (checkBox.Tag?.ToString())
        {
            case "Bold":
                ApplyEdit(() => _designSurface.SetPrimaryTextBold(isChecked));
                break;
            case "Italic":
                ApplyEdit(() => _designSurface.SetPrimaryTextItalic(isChecked));
                break;
            case "Underline":
                ApplyEdit(() => _designSurface.SetPrimaryTextUnderline(isChecked));
                break;
        }
    }

    /// <summary>
    /// Enum combos all follow one pattern: the item's Tag is parsed as an enum name, ignoring case,
    /// and a Tag that fails to parse is ignored.
    /// </summary>
    private void HorizontalAlignmentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not TextObject ||
            HorizontalAlignmentComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out TextHorizontalAlignment alignment))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryTextHorizontalAlignment(alignment));
    }

    private void VerticalAlignmentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not TextObject ||
            VerticalAlignmentComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out TextVerticalAlignment alignment))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryTextVerticalAlignment(alignment));
    }

    private void TextWrappingComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not TextObject ||
            TextWrappingComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out TextWrappingMode wrapping))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryTextWrapping(wrapping));
    }

    private void TextFitModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not TextObject ||
            TextFitModeComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out TextFitMode fitMode))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryTextFitMode(fitMode));
    }

    /// <summary>
    /// Runs the surface's text fit once. The button is enabled only in GrowHeightToFit fit mode.
    /// </summary>
    private void FitTextNowButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not TextObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.FitPrimaryTextNow());
    }

    private void ImageContentModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not ImageObject ||
            ImageContentModeComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out ImageContentMode contentMode))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryImageContentMode(contentMode));
    }

    /// <summary>
    /// Resizes the object to the image's original size. The button is enabled only when image data
    /// exists.
    /// </summary>
    private void ImageOriginalSizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not ImageObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.ResizePrimaryImageToOriginalSize());
    }

    private void ImageLockAspectRatioCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not ImageObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryImageLockAspectRatio(
            ImageLockAspectRatioCheckBox.IsChecked == true));
    }

    /// <summary>
    /// Lets the user pick a PNG or JPEG file and reads it through EmbeddedImageSourceFactory, which
    /// supplies the data, MIME type, pixel size and DPI stored on the object. The dialog is owned
    /// by the panel's window.
    /// </summary>
    private void ImageChooseButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not ImageObject)
        {
            return;
        }

        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose Image",
            Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|PNG files (*.png)|*.png|JPEG files (*.jpg;*.jpeg)|*.jpg;*.jpeg",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            return;
        }

        // A read failure shows the factory's message and changes nothing on the object.
        if (!EmbeddedImageSourceFactory.TryReadFile(dialog.FileName, out var imageData, out var error) ||
            imageData is null)
        {
            ShowValidation(error!);
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryImageSource(
            imageData.FileName,
            imageData.MimeType,
            imageData.DataBase64,
            imageData.PixelWidth,
            imageData.PixelHeight,
            imageData.DpiX,
            imageData.DpiY));
    }

    private void ImageRemoveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not ImageObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.RemovePrimaryImageSource());
    }

    private void EllipseLineStyleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not EllipseObject ||
            EllipseLineStyleComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out LabelLineStyle lineStyle))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryEllipseLineStyle(lineStyle));
    }

    private void LineStyleComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not LineObject ||
            LineStyleComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out LabelLineStyle lineStyle))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryLineStyle(lineStyle));
    }

    /// <summary>
    /// Steps the barcode to the previous valid printer size. The button's enabled state comes from
    /// the printer sizing state read during the last refresh.
    /// </summary>
    private void BarcodePreviousValidSizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.ResizePrimaryBarcodeToPreviousPrinterSize());
    }

    private void BarcodeNextValidSizeButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.ResizePrimaryBarcodeToNextPrinterSize());
    }

    /// <summary>
    /// Barcode data may span several lines, so Ctrl+Enter commits and Escape restores the stored
    /// data.
    /// </summary>
    private void BarcodeDataTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            CommitBarcodeData();
            e.Handled = true;
        }
    }

    private void BarcodeDataTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitBarcodeData();
    }

    /// <summary>
    /// Sends the data as typed. The box is enabled only for a Static source without structured GS1
    /// data.
    /// </summary>
    private void CommitBarcodeData()
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeData(BarcodeDataTextBox.Text));
    }

    private void BarcodeCharacterSetTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitBarcodeCharacterSet();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
    }

    private void BarcodeCharacterSetTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitBarcodeCharacterSet();
    }

    /// <summary>
    /// Character-set text is sent as typed, without trimming or checking.
    /// </summary>
    private void CommitBarcodeCharacterSet()
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeCharacterSet(BarcodeCharacterSetTextBox.Text));
    }

    /// <summary>
    /// Readable text may span lines, so Ctrl+Enter commits.
    /// </summary>
    private void BarcodeHumanReadableTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            CommitBarcodeHumanReadableText();
            e.Handled = true;
        }
    }

    private void BarcodeHumanReadableTextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitBarcodeHumanReadableText();
    }

    private void CommitBarcodeHumanReadableText()
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableText(BarcodeHumanReadableTextBox.Text));
    }

    private void BarcodeHumanReadableFontFamilyComboBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitBarcodeHumanReadableFontFamily();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RefreshFromSelection();
            e.Handled = true;
        }
    }

    private void BarcodeHumanReadableFontFamilyComboBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        CommitBarcodeHumanReadableFontFamily();
    }

    private void BarcodeHumanReadableFontFamilyComboBox_DropDownClosed(object? sender, EventArgs e)
    {
        CommitBarcodeHumanReadableFontFamily();
    }

    /// <summary>
    /// Follows the same rule as the text font family. The name is trimmed and must not be blank;
    /// otherwise the stored name is restored and a message is shown.
    /// </summary>
    private void CommitBarcodeHumanReadableFontFamily()
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
        {
            return;
        }

        var nextFontFamily = BarcodeHumanReadableFontFamilyComboBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(nextFontFamily))
        {
            RefreshFromSelection();
            ShowValidation("Readable text font family cannot be empty.");
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableFontFamily(nextFontFamily));
    }

    /// <summary>
    /// Changing the symbology is a single surface call. The following refresh re-reads the
    /// capabilities and shows or hides the EAN and QR options.
    /// </summary>
    private void BarcodeSymbologyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject ||
            BarcodeSymbologyComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out BarcodeSymbology symbology))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeSymbology(symbology));
    }

    private void BarcodeSizingModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject ||
            BarcodeSizingModeComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out BarcodeSizingMode sizingMode))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeSizingMode(sizingMode));
    }

    private void BarcodeQuietZoneModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject ||
            BarcodeQuietZoneModeComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out BarcodeQuietZoneMode quietZoneMode))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeQuietZoneMode(quietZoneMode));
    }

    private void BarcodeErrorCorrectionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject ||
            BarcodeErrorCorrectionComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out BarcodeErrorCorrectionLevel level))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeErrorCorrectionLevel(level));
    }

    private void BarcodeHumanReadableContentModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject ||
            BarcodeHumanReadableContentModeComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out BarcodeHumanReadableContentMode contentMode))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableContentMode(contentMode));
    }

    private void BarcodeHumanReadablePositionComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject ||
            BarcodeHumanReadablePositionComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out BarcodeHumanReadablePosition position))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadablePosition(position));
    }

    private void BarcodeHumanReadableFitModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject ||
            BarcodeHumanReadableFitModeComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out BarcodeHumanReadableFitMode fitMode))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableFitMode(fitMode));
    }

    private void BarcodeHumanReadableAlignmentComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject ||
            BarcodeHumanReadableAlignmentComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !Enum.TryParse(selectedItem.Tag?.ToString(), true, out TextHorizontalAlignment alignment))
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableAlignment(alignment));
    }

    private void BarcodeHumanReadableStyleCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is not BarcodeObject ||
            sender is not CheckBox checkBox)
        {
            return;
        }

        var isChecked = checkBox.IsChecked == true;
        switch (checkBox.Tag?.ToString())
        {
            case "Bold":
                ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableBold(isChecked));
                break;
            case "Italic":
                ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableItalic(isChecked));
                break;
            case "Underline":
                ApplyEdit(() => _designSurface.SetPrimaryBarcodeHumanReadableUnderline(isChecked));
                break;
        }
    }

    /// <summary>
    /// Reads the checkbox after the click has toggled it. The readable-text settings become enabled
    /// or disabled on the refresh that follows.
    /// </summary>
    private void BarcodeHumanReadableCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
        {
            return;
        }

        var showText = BarcodeHumanReadableCheckBox.IsChecked == true;
        ApplyEdit(() => _designSurface.SetPrimaryBarcodeShowHumanReadableText(showText));
    }

    private void BarcodeExtendGuardBarsCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeExtendGuardBars(
            BarcodeExtendGuardBarsCheckBox.IsChecked == true));
    }

    private void BarcodeGs1CheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeIsGs1(
            BarcodeGs1CheckBox.IsChecked == true));
    }

    /// <summary>
    /// Re-checks GS1 support before opening the wizard. The wizard receives the barcode, the field
    /// list, the current record and whether the document's counter is enabled.
    /// </summary>
    private void BarcodeGs1WizardButton_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject barcodeObject)
        {
            return;
        }

        var capabilities = BarcodeCatalog.Get(barcodeObject.Symbology);
        if (!capabilities.SupportsGs1)
        {
            ShowValidation(UiLanguageService.GetString("Gs1Wizard_UnsupportedSymbology"));
            return;
        }

        var dialog = new TalviRen.App.Views.Windows.Gs1WizardWindow(
            barcodeObject,
            _variableDataFields,
            _variableDataRecordContext,
            _designSurface?.Document?.VariableData.Counter.IsEnabled == true)
        {
            Owner = Window.GetWindow(this)
        };

        // The result is applied only when the dialog is accepted and returns non-blank data, a
        // binding and at least one element binding. All three go to the surface in a single edit.
        if (dialog.ShowDialog() != true ||
            string.IsNullOrWhiteSpace(dialog.ResultData) ||
            dialog.ResultBinding is null ||
            dialog.ResultGs1ElementBindings is null ||
            dialog.ResultGs1ElementBindings.Count == 0)
        {
            return;
        }

        ApplyEdit(() => _designSurface.SetPrimaryBarcodeGs1Binding(
            dialog.ResultData,
            dialog.ResultBinding,
            dialog.ResultGs1ElementBindings));
    }

        private void BarcodeQrLogoCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
            {
                return;
            }

            ApplyEdit(() => _designSurface.SetPrimaryBarcodeShowQrLogo(
                BarcodeQrLogoCheckBox.IsChecked == true));
        }

        private void BarcodeQrLogoBackgroundCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
            {
                return;
            }

            ApplyEdit(() => _designSurface.SetPrimaryBarcodeQrLogoBackgroundEnabled(
                BarcodeQrLogoBackgroundCheckBox.IsChecked == true));
        }

        /// <summary>
        /// Reads a PNG or JPEG logo for a QR code and stores its original bytes as Base64. The file
        /// size is checked before reading, and the bytes are decoded once only to confirm they form
        /// an image.
        /// </summary>
        private void BarcodeChooseQrLogoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing ||
                _isApplyingEdit ||
                _designSurface?.PrimaryObject is not BarcodeObject barcodeObject ||
                barcodeObject.Symbology != BarcodeSymbology.QrCode)
            {
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Choose QR Center Logo",
                Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|PNG files (*.png)|*.png|JPEG files (*.jpg;*.jpeg)|*.jpg;*.jpeg",
                CheckFileExists = true,
                Multiselect = false
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            try
            {
                var fileInfo = new System.IO.FileInfo(dialog.FileName);
                // 2_097_152 bytes is 2 × 1024 × 1024, the 2 MB limit stated in the message. A file
                // of exactly that size is accepted.
                if (fileInfo.Length > 2_097_152)
                {
                    ShowValidation("QR logo image must be 2 MB or smaller.");
                    return;
                }

                var bytes = System.IO.File.ReadAllBytes(dialog.FileName);
                using var stream = new System.IO.MemoryStream(bytes, writable: false);
                var image = new System.Windows.Media.Imaging.BitmapImage();
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, while the memory stream is still
                // open. The stream is disposed when the try block ends.
                image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
                // A decoded image without pixels is rejected before anything is stored.
                if (image.PixelWidth <= 0 || image.PixelHeight <= 0)
                {
                    ShowValidation("The selected file is not a valid image.");
                    return;
                }

                var extension = fileInfo.Extension.ToLowerInvariant();
                // The MIME type comes from the extension only: ".png" gives image/png, and any
                // other extension gives image/jpeg.
                var mimeType = extension == ".png" ? "image/png" : "image/jpeg";
                ApplyEdit(() => _designSurface.SetPrimaryBarcodeQrLogoImage(
                    fileInfo.Name,
                    mimeType,
                    Convert.ToBase64String(bytes)));
            }
            catch (System.IO.FileFormatException exception)
            {
                // Decoder, file-system, format and access errors each show their own message with
                // the exception text, and the object is left unchanged.
                ShowValidation("The selected logo is not a valid PNG or JPEG image: " + exception.Message);
            }
            catch (System.IO.IOException exception)
            {
                ShowValidation("The logo image could not be read: " + exception.Message);
            }
            catch (NotSupportedException exception)
            {
                ShowValidation("The logo image format is not supported: " + exception.Message);
            }
            catch (UnauthorizedAccessException exception)
            {
                ShowValidation("The logo image could not be opened: " + exception.Message);
            }
        }

        private void BarcodeRemoveQrLogoButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not BarcodeObject)
            {
                return;
            }

            ApplyEdit(() => _designSurface.RemovePrimaryBarcodeQrLogoImage());
        }

        /// <summary>
        /// Applies one of the right-angle rotations from the combo. Both angles are snapped with
        /// NormalizeRightAngle, and their difference is reduced to 0 to 3 quarter turns. An odd
        /// count swaps which side runs across the template, so the object must fit the other way
        /// round first.
        /// </summary>
        private void RotationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshing ||
            _isApplyingEdit ||
            _designSurface?.PrimaryObject is null ||
            RotationComboBox.SelectedItem is not ComboBoxItem selectedItem ||
            !double.TryParse(selectedItem.Tag?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var nextRotation))
        {
            return;
        }

        var currentObject = _designSurface.PrimaryObject;
        var currentRotation = NormalizeRightAngle(currentObject.Rotation);
        var requestedRotation = NormalizeRightAngle(nextRotation);
        // C# % keeps the sign of the dividend, hence the +4. Example: current 90 and requested 0
        // give (0 − 90) / 90 = −1, −1 % 4 = −1, +4 = 3, and 3 % 4 = 3, an odd count. From 0 to 180
        // the count is 2, which is even, so no fit check runs.
        var rotationQuarterTurns = ((int)Math.Round((requestedRotation - currentRotation) / 90d) % 4 + 4) % 4;
        var rotatesByQuarterTurns = rotationQuarterTurns % 2 == 1;

        if (rotatesByQuarterTurns && _designSurface.Document is not null)
        {
            // After a quarter turn, the object's height spans the template width and its width
            // spans the template height, and 0.0001 absorbs rounding. Without a document the check
            // is skipped.
            var fitsVertically = currentObject.Height <= _designSurface.Document.Layout.TemplateWidth + 0.0001;
            var fitsHorizontally = currentObject.Width <= _designSurface.Document.Layout.TemplateHeight + 0.0001;

            if (!fitsVertically || !fitsHorizontally)
            {
                // The refresh puts the combo back on the stored rotation before the message is
                // shown.
                RefreshFromSelection();
                ShowValidation("The object is too large to fit in the template after this rotation.");
                return;
            }
        }

        ApplyEdit(() => _designSurface.SetPrimaryObjectRotation(requestedRotation));
    }

    /// <summary>
    /// The lock checkbox itself is never disabled here, so an object can always be unlocked. The
    /// next refresh re-enables the geometry editors.
    /// </summary>
    private void LockedCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is null)
        {
            return;
        }

        var isLocked = LockedCheckBox.IsChecked == true;
        ApplyEdit(() => _designSurface.SetPrimaryObjectLocked(isLocked));
    }

    private void VisibleCheckBox_Click(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is null)
        {
            return;
        }

        var isVisible = VisibleCheckBox.IsChecked == true;
        ApplyEdit(() => _designSurface.SetPrimaryObjectVisible(isVisible));
    }

    /// <summary>
    /// Wired to both Checked and Unchecked, which also fire on programmatic changes, so the
    /// _isRefreshing guard stops a refresh from writing back. Checked means one shared radius, so
    /// the surface receives the inverse as UseIndividualCornerRadii.
    /// </summary>
    private void SyncCornerRadiiCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (_isRefreshing || _isApplyingEdit || _designSurface?.PrimaryObject is not RectangleObject)
        {
            return;
        }

        var synchronize = SyncCornerRadiiCheckBox.IsChecked == true;
        ApplyEdit(() => _designSurface.SetPrimaryRectangleUseIndividualCornerRadii(!synchronize));
    }

    /// <summary>
    /// Runs one surface call with _isApplyingEdit set, so the PropertyChanged notifications and
    /// refreshes it triggers are ignored. The flag is cleared in finally. Afterwards the panel
    /// refreshes once from the new state, which also clears any validation message.
    /// PropertyCommitted fires only when the call returned true, and a re-entrant call made while
    /// an edit runs is dropped.
    /// </summary>
    private void ApplyEdit(Func<bool> editAction)
    {
        if (_isApplyingEdit)
        {
            return;
        }

        _isApplyingEdit = true;
        bool changed;
        try
        {
            changed = editAction();
        }
        finally
        {
            _isApplyingEdit = false;
        }

        RefreshFromSelection();
        if (changed)
        {
            PropertyCommitted?.Invoke();
        }
    }

    /// <summary>
    /// Selects the item whose Tag equals the given text, ignoring case. With no match it selects
    /// the first item, or clears the selection of an empty combo. During a refresh that fallback
    /// raises SelectionChanged without writing back.
    /// </summary>
    private static void SelectComboBoxItemByTag(ComboBox comboBox, string tag)
    {
        foreach (var item in comboBox.Items)
        {
            if (item is ComboBoxItem comboBoxItem &&
                string.Equals(comboBoxItem.Tag?.ToString(), tag, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = comboBoxItem;
                return;
            }
        }

        comboBox.SelectedIndex = comboBox.Items.Count > 0 ? 0 : -1;
    }

    /// <summary>
    /// Snaps the stored rotation to a right angle and selects the item whose numeric Tag equals it
    /// within 0.0001. Tags are parsed with the invariant culture, and an unmatched angle selects
    /// the first item.
    /// </summary>
    private void SelectRotation(double rotation)
    {
        var normalized = NormalizeRightAngle(rotation);
        foreach (var item in RotationComboBox.Items)
        {
            if (item is ComboBoxItem comboBoxItem &&
                comboBoxItem.Tag is string tag &&
                double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var itemValue) &&
                Math.Abs(itemValue - normalized) < 0.0001)
            {
                RotationComboBox.SelectedItem = comboBoxItem;
                return;
            }
        }

        RotationComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Reduces an angle to the range 0 inclusive to 360 exclusive and rounds it to the nearest
    /// multiple of 90. For −90, −90 % 360 is −90 and adding 360 gives 270. Math.Round rounds halves
    /// to even, so 45 becomes 0 and 135 becomes 180. An angle that rounds up to 360, such as 359,
    /// wraps to 0.
    /// </summary>
    private static double NormalizeRightAngle(double angle)
    {
        var normalized = angle % 360d;
        if (normalized < 0)
        {
            normalized += 360d;
        }

        var rounded = Math.Round(normalized / 90d) * 90d;
        return rounded >= 360 ? rounded - 360 : rounded;
    }

    /// <summary>
    /// Tries the current culture, then the invariant culture, then the invariant culture after
    /// turning commas into dots. NumberStyles.Float allows no thousands separators, so in an
    /// English culture "1,5" fails the first two attempts and parses as 1.5 on the third. In a
    /// German culture "1.5" parses on the second attempt.
    /// </summary>
    private static bool TryParseNumber(string text, out double value)
    {
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value) ||
            double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        var invariant = text.Trim().Replace(',', '.');
        return double.TryParse(
            invariant,
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out value);
    }

    /// <summary>
    /// Accepts exactly six hex digits after an optional '#', with surrounding whitespace trimmed,
    /// and returns opaque ARGB: " #1a2b3c " becomes "#FF1A2B3C". Three-digit shorthand and
    /// eight-digit ARGB are rejected, so transparency cannot be typed and can be set only through
    /// the picker.
    /// </summary>
    private static bool TryNormalizeRgbColor(string? text, out string normalizedColor)
    {
        normalizedColor = string.Empty;
        var trimmed = (text ?? string.Empty).Trim();
        if (trimmed.StartsWith('#'))
        {
            trimmed = trimmed[1..];
        }

        if (trimmed.Length != 6 ||
            !uint.TryParse(trimmed, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            return false;
        }

        normalizedColor = $"#FF{rgb:X6}";
        return true;
    }

    /// <summary>
    /// A picker result that fails to normalize falls back to opaque black.
    /// </summary>
    private static string RgbHexToOpaqueArgb(string rgbHex)
    {
        return TryNormalizeRgbColor(rgbHex, out var normalizedColor) ? normalizedColor : "#FF000000";
    }

    /// <summary>
    /// Parses any form that WPF's ColorConverter understands, including named colours and ARGB hex.
    /// Blank input and converter format or support errors return false, leaving Transparent in the
    /// out value.
    /// </summary>
    private static bool TryParseColor(string? text, out WpfColor color)
    {
        color = Colors.Transparent;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        try
        {
            if (System.Windows.Media.ColorConverter.ConvertFromString(text.Trim()) is WpfColor parsedColor)
            {
                color = parsedColor;
                return true;
            }
        }
        catch (FormatException)
        {
            return false;
        }
        catch (NotSupportedException)
        {
            return false;
        }

        return false;
    }

    /// <summary>
    /// Drops the alpha channel: "#80FF0000" becomes "#FF0000". Unparseable text becomes "#000000",
    /// so a bad stored value is displayed as black.
    /// </summary>
    private static string FormatRgbHex(string? colorText)
    {
        return TryParseColor(colorText, out var color)
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            : "#000000";
    }

    /// <summary>
    /// Unparseable text gives a transparent swatch. Zero alpha gives a checkerboard with a
    /// localized tooltip. Otherwise the swatch is drawn opaque from the RGB part, and the tooltip
    /// shows the six-digit hex.
    /// </summary>
    private static void UpdateColorPreview(Border preview, string? colorText)
    {
        if (!TryParseColor(colorText, out var color))
        {
            preview.Background = Brushes.Transparent;
            return;
        }

        if (color.A == 0)
        {
            preview.Background = CreateTransparencyBrush();
            preview.ToolTip = UiLanguageService.GetString("ColorPicker_TransparentPreview");
            return;
        }

        preview.Background = new SolidColorBrush(WpfColor.FromRgb(color.R, color.G, color.B));
        preview.ToolTip = FormatRgbHex(colorText);
    }

    /// <summary>
    /// Builds an 8 × 8 tile: a full square in a light fill, with white 4 × 4 squares in the
    /// top-left and bottom-right quarters, giving a two-by-two checker. Absolute viewport units
    /// keep each square 4 units wide however large the swatch is, and tiling repeats the pattern.
    /// </summary>
    private static Brush CreateTransparencyBrush()
    {
        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(
            new SolidColorBrush(WpfColor.FromRgb(226, 226, 226)),
            null,
            new RectangleGeometry(new Rect(0, 0, 8, 8))));
        var whiteBrush = new SolidColorBrush(Colors.White);
        drawing.Children.Add(new GeometryDrawing(
            whiteBrush,
            null,
            new RectangleGeometry(new Rect(0, 0, 4, 4))));
        drawing.Children.Add(new GeometryDrawing(
            whiteBrush,
            null,
            new RectangleGeometry(new Rect(4, 4, 4, 4))));

        return new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, 8, 8),
            ViewportUnits = BrushMappingMode.Absolute
        };
    }

    /// <summary>
    /// Shows up to three decimals with trailing zeros dropped, in the current culture. For example,
    /// 12.34567 shows as "12.346", 5.0 as "5", and 0.5 as "0,5" in a German culture. TryParseNumber
    /// reads these strings back.
    /// </summary>
    private static string FormatNumber(double value)
    {
        return value.ToString("0.###", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// A single message line serves the whole panel, and each new message replaces the previous
    /// one.
    /// </summary>
    private void ShowValidation(string message)
    {
        ValidationText.Text = message;
        ValidationText.Visibility = Visibility.Visible;
    }

    private void HideValidation()
    {
        ValidationText.Text = string.Empty;
        ValidationText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Restores a box's text and selects all of it, so the user can retype at once without a
    /// refresh clearing the message.
    /// </summary>
    private static void RefreshEditorValue(TextBox textBox, string value)
    {
        textBox.Text = value;
        textBox.SelectAll();
    }
}
