/*
 * Places new image, ellipse, line and barcode objects on the label, previews the pending object
 * while a placement tool is active, routes selection clicks, and starts inline text editing. Click
 * points arrive in canvas units and are divided by _effectiveScale to get label millimetres. Each
 * object is centred on that point, then clamped so it stays on the label. Every add method takes a
 * history snapshot before it changes Document.Objects, selects the new object, switches back to
 * the Select tool, and then commits the snapshot with a message. The GetDefault*Size helpers share
 * the sizing rules, so the hover preview and the placed object agree on size.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using TalviRen.App.Editing;
using TalviRen.App.Services.Images;
using TalviRen.Barcode;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;

namespace TalviRen.App.Views.Controls;

public partial class DesignSurfaceControl : UserControl
{
    private void AddImageAt(Point position)
    {
        // A click outside the object canvas returns before the dialog opens, so the Image tool
        // stays active for another try.
        if (Document is null || _effectiveScale <= 0 || !IsPointInsideObjectCanvas(position))
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Choose Image",
            Filter = "Image files (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg|PNG files (*.png)|*.png|JPEG files (*.jpg;*.jpeg)|*.jpg;*.jpeg",
            CheckFileExists = true,
            Multiselect = false
        };

        // Cancelling the dialog still returns to the Select tool, so one Image click never leaves
        // the tool armed.
        if (dialog.ShowDialog(Window.GetWindow(this)) != true)
        {
            ActivateTool(DesignerTool.Select);
            return;
        }

        // Both the failed read and a null result end here; the warning shows whatever message the
        // factory returned, then the tool resets to Select.
        if (!EmbeddedImageSourceFactory.TryReadFile(dialog.FileName, out var imageData, out var errorMessage) || imageData is null)
        {
            MessageBox.Show(Window.GetWindow(this), errorMessage, "Insert Image", MessageBoxButton.OK, MessageBoxImage.Warning);
            ActivateTool(DesignerTool.Select);
            return;
        }

        // The pixel size only sets the aspect ratio. GetDefaultImageSize fits that ratio into
        // millimetre limits taken from the label.
        var size = GetDefaultImageSize(imageData.PixelWidth, imageData.PixelHeight);
        var width = size.widthMm;
        var height = size.heightMm;
        // Dividing by _effectiveScale turns canvas units into label millimetres. The Math.Max(0,
        // ...) upper bounds stop Clamp from throwing when the object is larger than the label;
        // such an object is pinned to 0.
        var objectX = position.X / _effectiveScale;
        var objectY = position.Y / _effectiveScale;
        var maximumX = Math.Max(0, Document.Layout.TemplateWidth - width);
        var maximumY = Math.Max(0, Document.Layout.TemplateHeight - height);
        var x = Math.Clamp(objectX - (width / 2), 0, maximumX);
        var y = Math.Clamp(objectY - (height / 2), 0, maximumY);
        // The snapshot is taken before the object is added, so undo goes back to the label without
        // it.
        var beforeState = CaptureHistorySnapshot();

        var imageObject = new ImageObject
        {
            Name = CreateUniqueObjectName(Document, "Image"),
            X = x,
            Y = y,
            Width = width,
            Height = height,
            ZIndex = GetNextZIndex(Document),
            FileName = imageData.FileName,
            MimeType = imageData.MimeType,
            ImageDataBase64 = imageData.DataBase64,
            PixelWidth = imageData.PixelWidth,
            PixelHeight = imageData.PixelHeight,
            DpiX = imageData.DpiX,
            DpiY = imageData.DpiY,
            ContentMode = ImageContentMode.Fit,
            LockAspectRatio = true,
            Opacity = 1
        };

        Document.Objects.Add(imageObject);
        SelectOnlyObject(imageObject);
        ActivateTool(DesignerTool.Select);
        CommitHistoryEdit(beforeState, imageObject.Name + " added.");
    }
    private void AddEllipseAt(Point position)
    {
        // This is called before the null check; on a null Document it returns (0, 0), which is
        // then discarded by the early return.
        var defaultSize = GetDefaultEllipseSize();
        if (Document is null || _effectiveScale <= 0 || !IsPointInsideObjectCanvas(position))
        {
            return;
        }

        const double strokeThickness = 0.3;
        const string fillColor = "#00FFFFFF"; // Transparent
        const string strokeColor = "#FF000000"; // Black

        var defaultWidth = defaultSize.widthMm;
        var defaultHeight = defaultSize.heightMm;
        var objectX = position.X / _effectiveScale;
        var objectY = position.Y / _effectiveScale;
        var maximumX = Math.Max(0, Document.Layout.TemplateWidth - defaultWidth);
        var maximumY = Math.Max(0, Document.Layout.TemplateHeight - defaultHeight);
        // Example: on a 50 x 30 mm label the default ellipse is 20 x 12 mm. A click at (45, 5) mm
        // gives x = 35, clamped to 30, and y = -1, clamped to 0.
        var x = Math.Clamp(objectX - (defaultWidth / 2), 0, maximumX);
        var y = Math.Clamp(objectY - (defaultHeight / 2), 0, maximumY);
        var beforeState = CaptureHistorySnapshot();

        var ellipse = new EllipseObject
        {
            Name = CreateUniqueObjectName(Document, "Ellipse"),
            X = x,
            Y = y,
            Width = defaultWidth,
            Height = defaultHeight,
            ZIndex = GetNextZIndex(Document),
            FillColor = fillColor,
            StrokeColor = strokeColor,
            StrokeThickness = strokeThickness,
            LineStyle = LabelLineStyle.Solid
        };

        Document.Objects.Add(ellipse);
        SelectOnlyObject(ellipse);
        ActivateTool(DesignerTool.Select);
        CommitHistoryEdit(beforeState, ellipse.Name + " added.");
    }
    private void AddLineAt(Point position)
    {
        var defaultSize = GetDefaultLineSize();
        if (Document is null || _effectiveScale <= 0 || !IsPointInsideObjectCanvas(position))
        {
            return;
        }

        const double strokeThickness = 0.3;
        const string strokeColor = "#FF000000";

        var defaultWidth = defaultSize.widthMm;
        var defaultHeight = defaultSize.heightMm;
        var objectX = position.X / _effectiveScale;
        var objectY = position.Y / _effectiveScale;
        var maximumX = Math.Max(0, Document.Layout.TemplateWidth - defaultWidth);
        var maximumY = Math.Max(0, Document.Layout.TemplateHeight - defaultHeight);
        // The line lies horizontally inside its box. Its width and height are the box it spans,
        // centred on the click the same way as other objects.
        var x = Math.Clamp(objectX - (defaultWidth / 2), 0, maximumX);
        var y = Math.Clamp(objectY - (defaultHeight / 2), 0, maximumY);
        var beforeState = CaptureHistorySnapshot();

        var line = new LineObject
        {
            Name = CreateUniqueObjectName(Document, "Line"),
            X = x,
            Y = y,
            Width = defaultWidth,
            Height = defaultHeight,
            ZIndex = GetNextZIndex(Document),
            StrokeColor = strokeColor,
            StrokeThickness = strokeThickness,
            LineStyle = LabelLineStyle.Solid
        };

        Document.Objects.Add(line);
        SelectOnlyObject(line);
        ActivateTool(DesignerTool.Select);
        CommitHistoryEdit(beforeState, line.Name + " added.");
    }
    private void AddBarcodeAt(Point position)
    {
        if (Document is null || _effectiveScale <= 0 || !IsPointInsideObjectCanvas(position))
        {
            return;
        }

        // A one-shot override wins over the stored preference and is cleared right away, so the
        // next placement falls back to the preferred symbology.
        var selectedSymbology = _barcodePlacementSymbologyOverride ?? _barcodePreferenceService.GetPreferredSymbology();
        _barcodePlacementSymbologyOverride = null;
        // Capabilities give the per-symbology defaults for sample data, quiet zone, human-readable
        // text and guard bars, so each new barcode starts with valid content for its type.
        var capabilities = BarcodeCatalog.Get(selectedSymbology);
        var defaultSize = GetDefaultBarcodeSize(selectedSymbology);
        var objectX = position.X / _effectiveScale;
        var objectY = position.Y / _effectiveScale;
        // Same centre-and-clamp rule as the other tools, written inline, using a size that may be
        // square for symbologies that need square modules.
        var x = Math.Clamp(objectX - (defaultSize.widthMm / 2), 0, Math.Max(0, Document.Layout.TemplateWidth - defaultSize.widthMm));
        var y = Math.Clamp(objectY - (defaultSize.heightMm / 2), 0, Math.Max(0, Document.Layout.TemplateHeight - defaultSize.heightMm));
        var beforeState = CaptureHistorySnapshot();
        var data = capabilities.DefaultData;

        // The same sample data is used as Data and as the static binding's value, preview and
        // fallback, so the barcode shows the same content wherever it is rendered.
        var barcode = new BarcodeObject
        {
            Name = CreateUniqueObjectName(Document, "Barcode"),
            X = x,
            Y = y,
            Width = defaultSize.widthMm,
            Height = defaultSize.heightMm,
            ZIndex = GetNextZIndex(Document),
            Data = data,
            DataBinding = new ObjectValueBinding
            {
                SourceKind = ValueSourceKind.Static,
                StaticValue = data,
                PreviewValue = data,
                FallbackValue = data
            },
            Symbology = selectedSymbology,
            SizingMode = BarcodeSizingMode.AutoFit,
            ModuleWidthMm = 0.25,
            QuietZoneMode = BarcodeQuietZoneMode.Automatic,
            QuietZoneModules = capabilities.AutomaticQuietZoneModules,
            ShowHumanReadableText = capabilities.DefaultShowHumanReadableText,
            HumanReadableContentMode = BarcodeHumanReadableContentMode.EncodedData,
            HumanReadableText = string.Empty,
            HumanReadablePosition = BarcodeHumanReadablePosition.Below,
            HumanReadableFitMode = BarcodeHumanReadableFitMode.AutoFit,
            HumanReadableGapMm = 0,
            HumanReadableFontFamily = "Segoe UI",
            HumanReadableFontSize = 9,
            HumanReadableAlignment = TextHorizontalAlignment.Center,
            HumanReadableCharacterSpacingMm = 0,
            HumanReadableColor = "#FF000000",
            ExtendGuardBars = capabilities.SupportsExtendedGuardBars,
            GuardBarExtensionMm = 1.5,
            EanLeadingDigitVerticalOffsetMm = -0.5,
            EanLeadingDigitGuardGapMm = 0.5,
            ShowQrLogo = false,
            QrLogoSizePercent = 15,
            QrLogoBackgroundEnabled = true,
            IsGs1 = false,
            ErrorCorrectionLevel = BarcodeErrorCorrectionLevel.Medium,
            CharacterSet = "UTF-8",
            ForegroundColor = "#FF000000",
            BackgroundColor = "#FFFFFFFF"
        };

        Document.Objects.Add(barcode);
        // Usage is recorded only after the object is really added. The per-object entry in
        // _recordedBarcodeUsages remembers which symbology was counted for this barcode.
        _barcodePreferenceService.RecordUsage(selectedSymbology);
        _recordedBarcodeUsages.Add(barcode, new BarcodeUsageState(selectedSymbology));
        SelectOnlyObject(barcode);
        ActivateTool(DesignerTool.Select);
        CommitHistoryEdit(beforeState, barcode.Name + " added.");
    }
    private void UpdatePlacementPreview(Point position)
    {
        // Select and Hand place nothing, so they hide the preview, just as a pointer that leaves
        // the object canvas does.
        if (Document is null || _effectiveScale <= 0 || !IsPointInsideObjectCanvas(position) || _activeTool is DesignerTool.Select or DesignerTool.Hand)
        {
            HidePlacementPreview();
            return;
        }

        var (widthMm, heightMm) = _activeTool switch
        {
            DesignerTool.Text => GetDefaultTextSize(),
            DesignerTool.Barcode => GetDefaultBarcodeSize(_barcodePlacementSymbologyOverride ?? _barcodePreferenceService.GetPreferredSymbology()),
            DesignerTool.Image => GetDefaultImageSize(4, 3),
            DesignerTool.Line => GetDefaultLineSize(),
            DesignerTool.Ellipse => GetDefaultEllipseSize(),
            _ => GetDefaultRectangleSize()
        };

        var width = widthMm * _effectiveScale;
        var height = heightMm * _effectiveScale;
        // Here both sides are in canvas units, so _templateWidth and _templateHeight are compared
        // against scaled sizes, unlike the millimetre clamps in the add methods.
        var left = Math.Clamp(position.X - (width / 2), 0, Math.Max(0, _templateWidth - width));
        var top = Math.Clamp(position.Y - (height / 2), 0, Math.Max(0, _templateHeight - height));

        EnsurePlacementPreview();
        // EnsurePlacementPreview sets all three fields together. This guard returns early only if
        // they are out of step.
        if (_placementPreview is null || _placementPreviewOutline is null || _placementPreviewText is null)
        {
            return;
        }

        var isText = _activeTool == DesignerTool.Text;
        var isBarcode = _activeTool == DesignerTool.Barcode;
        var isImage = _activeTool == DesignerTool.Image;
        var isLine = _activeTool == DesignerTool.Line;
        var isEllipse = _activeTool == DesignerTool.Ellipse;

        // Only the fallback rectangle tool gets the light blue tint; all the named tools show just
        // the dashed outline.
        _placementPreviewOutline.Fill = isText || isBarcode || isImage || isLine || isEllipse ? Brushes.Transparent : new SolidColorBrush(Color.FromArgb(35, 0, 120, 212));
        _placementPreviewText.Text = isBarcode ? GetBarcodeSymbologyDescription(_barcodePlacementSymbologyOverride ?? _barcodePreferenceService.GetPreferredSymbology()) : isImage ? "Image" : isLine ? "Line" : isEllipse ? "Ellipse" : "Text";
        _placementPreviewText.HorizontalAlignment = isBarcode ? HorizontalAlignment.Center : HorizontalAlignment.Stretch;
        _placementPreviewText.VerticalAlignment = isBarcode ? VerticalAlignment.Center : VerticalAlignment.Top;
        _placementPreviewText.TextAlignment = isBarcode ? TextAlignment.Center : TextAlignment.Left;
        // Ellipse hides its caption and the other named tools show theirs. The fallback tool's
        // caption visibility is left as it was.
        _placementPreviewText.Visibility = isText || isBarcode || isImage || isLine ? Visibility.Visible : Visibility.Collapsed;
        // Barcode caption size follows the box height: 40 DIPs gives 9.6, and 100 DIPs gives 24,
        // capped to 14. Other captions use 12 pt scaled to the current zoom.
        _placementPreviewText.FontSize = isBarcode ? Math.Max(8, Math.Min(14, height * 0.24)) : Math.Max(1, ConvertPointsToScaledDips(DefaultTextFontSizePoints));
        _placementPreview.Width = width;
        _placementPreview.Height = height;
        Canvas.SetLeft(_placementPreview, left);
        Canvas.SetTop(_placementPreview, top);
        _placementPreview.Visibility = Visibility.Visible;
    }
    private void EnsurePlacementPreview()
    {
        // The preview is built once and reused. Later calls only move, size and restyle it.
        if (_placementPreview is not null)
        {
            return;
        }

        // IsHitTestVisible is false on the grid and its children, so mouse clicks pass through the
        // preview to the canvas that places the object.
        _placementPreview = new Grid { IsHitTestVisible = false };
        _placementPreviewOutline = new Rectangle
        {
            Fill = Brushes.Transparent,
            Stroke = new SolidColorBrush(Color.FromRgb(0, 120, 212)),
            StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 4, 2 },
            IsHitTestVisible = false
        };
        _placementPreviewText = new TextBlock
        {
            Text = "Text",
            FontFamily = new FontFamily("Segoe UI"),
            Foreground = Brushes.Black,
            Margin = new Thickness(2),
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed
        };

        _placementPreview.Children.Add(_placementPreviewOutline);
        _placementPreview.Children.Add(_placementPreviewText);
        // It is added to InteractionCanvas, whose coordinates match the position values passed to
        // UpdatePlacementPreview.
        InteractionCanvas.Children.Add(_placementPreview);
    }
    private void HidePlacementPreview()
    {
        if (_placementPreview is not null)
        {
            _placementPreview.Visibility = Visibility.Collapsed;
        }
    }
    private (double widthMm, double heightMm) GetDefaultRectangleSize()
    {
        if (Document is null)
        {
            return (0, 0);
        }

        var templateWidth = Document.Layout.TemplateWidth;
        var templateHeight = Document.Layout.TemplateHeight;
        // Width is half the label, kept between 5 and 30 mm and never wider than the label.
        // Example: a 100 x 20 mm label gives 30 x 8 mm.
        var widthMm = Math.Min(templateWidth, Math.Min(DefaultRectangleMaximumWidth, Math.Max(DefaultRectangleMinimumSize, templateWidth * 0.50)));
        var heightMm = Math.Min(templateHeight, Math.Min(DefaultRectangleMaximumHeight, Math.Max(DefaultRectangleMinimumSize, templateHeight * 0.40)));
        return (widthMm, heightMm);
    }
    private (double widthMm, double heightMm) GetDefaultEllipseSize()
    {
        if (Document is null)
        {
            return (0, 0);
        }

        var templateWidth = Document.Layout.TemplateWidth;
        var templateHeight = Document.Layout.TemplateHeight;
        // Like the rectangle but narrower: 40% of the label width, kept between 5 and 25 mm.
        var widthMm = Math.Min(templateWidth, Math.Min(DefaultEllipseMaximumWidth, Math.Max(DefaultEllipseMinimumSize, templateWidth * 0.40)));
        var heightMm = Math.Min(templateHeight, Math.Min(DefaultEllipseMaximumHeight, Math.Max(DefaultEllipseMinimumSize, templateHeight * 0.40)));
        return (widthMm, heightMm);
    }
    private (double widthMm, double heightMm) GetDefaultImageSize(int pixelWidth, int pixelHeight)
    {
        if (Document is null)
        {
            return (0, 0);
        }

        var templateWidth = Document.Layout.TemplateWidth;
        var templateHeight = Document.Layout.TemplateHeight;
        // Each limit is a share of the label, at least 6 mm where the label allows it, and never
        // more than the label itself.
        var maximumWidth = Math.Min(templateWidth, Math.Max(Math.Min(DefaultImageMinimumSize, templateWidth), Math.Min(DefaultImageMaximumWidth, templateWidth * 0.60)));
        var maximumHeight = Math.Min(templateHeight, Math.Max(Math.Min(DefaultImageMinimumSize, templateHeight), Math.Min(DefaultImageMaximumHeight, templateHeight * 0.55)));
        // A missing or zero pixel size falls back to 4:3, which avoids dividing by zero.
        var sourceRatio = pixelWidth > 0 && pixelHeight > 0 ? (double)pixelWidth / pixelHeight : 4.0 / 3.0;
        var widthMm = maximumWidth;
        var heightMm = widthMm / sourceRatio;

        if (heightMm > maximumHeight)
        {
            heightMm = maximumHeight;
            widthMm = heightMm * sourceRatio;
        }

        // The 6 mm minimums apply only when the label is at least 6 mm in that direction. Raising
        // one side keeps the ratio by recomputing the other.
        if (widthMm < DefaultImageMinimumSize && templateWidth >= DefaultImageMinimumSize)
        {
            widthMm = DefaultImageMinimumSize;
            heightMm = widthMm / sourceRatio;
        }

        if (heightMm < DefaultImageMinimumSize && templateHeight >= DefaultImageMinimumSize)
        {
            heightMm = DefaultImageMinimumSize;
            widthMm = heightMm * sourceRatio;
        }

        // fitScale shrinks both sides together when a minimum pushed one past the label. 0.0001
        // guards against dividing by zero. Example: 8 x 30 mm label, 4:3 source gives 6 x 4.5,
        // height raised to 6 and width 8, fitScale 1, result 8 x 6.
        var fitScale = Math.Min(1, Math.Min(templateWidth / Math.Max(0.0001, widthMm), templateHeight / Math.Max(0.0001, heightMm)));
        return (
            Math.Max(Math.Min(DefaultImageMinimumSize, templateWidth), widthMm * fitScale),
            Math.Max(Math.Min(DefaultImageMinimumSize, templateHeight), heightMm * fitScale)
        );
    }
    private (double widthMm, double heightMm) GetDefaultTextSize()
    {
        if (Document is null)
        {
            return (0, 0);
        }

        var templateWidth = Document.Layout.TemplateWidth;
        var templateHeight = Document.Layout.TemplateHeight;
        // Text boxes take 60% of the label width, kept between 10 and 40 mm, and 30% of its
        // height, kept between 6 and 12 mm. Example: a 50 x 30 mm label gives 30 x 9 mm.
        var widthMm = Math.Min(templateWidth, Math.Min(DefaultTextMaximumWidth, Math.Max(DefaultTextMinimumWidth, templateWidth * 0.6)));
        var heightMm = Math.Min(templateHeight, Math.Min(DefaultTextMaximumHeight, Math.Max(DefaultTextMinimumHeight, templateHeight * 0.3)));
        return (widthMm, heightMm);
    }
    private (double widthMm, double heightMm) GetDefaultLineSize()
    {
        if (Document is null)
        {
            return (0, 0);
        }

        // Width is 65% of the label, kept between 8 and 30 mm and capped at the label width.
        // Height is 2 mm, or less on a very short label.
        var widthMm = Math.Min(Document.Layout.TemplateWidth, Math.Max(Math.Min(DefaultLineMinimumWidth, Document.Layout.TemplateWidth), Math.Min(DefaultLineMaximumWidth, Document.Layout.TemplateWidth * 0.65)));
        var heightMm = Math.Min(Document.Layout.TemplateHeight, DefaultLineHeight);
        // The 1 mm minimum height is capped by the label height too. Example: a label 0.5 mm tall
        // gives a line box 0.5 mm tall.
        return (widthMm, Math.Max(Math.Min(MinimumObjectSize, Document.Layout.TemplateHeight), heightMm));
    }
    private (double widthMm, double heightMm) GetDefaultBarcodeSize(BarcodeSymbology symbology)
    {
        if (Document is null)
        {
            return (0, 0);
        }

        var capabilities = BarcodeCatalog.Get(symbology);
        var templateWidth = Document.Layout.TemplateWidth;
        var templateHeight = Document.Layout.TemplateHeight;
        var widthMm = Math.Min(templateWidth, Math.Max(Math.Min(DefaultBarcodeMinimumWidth, templateWidth), Math.Min(capabilities.DefaultWidthMm, templateWidth * 0.65)));
        var heightMm = Math.Min(templateHeight, Math.Max(Math.Min(DefaultBarcodeMinimumHeight, templateHeight), Math.Min(capabilities.DefaultHeightMm, templateHeight * 0.45)));

        // For symbologies that need square modules the smaller side is used for both, so 30 x 20
        // mm becomes 20 x 20 mm.
        if (capabilities.RequiresSquareModules)
        {
            var size = Math.Min(widthMm, heightMm);
            return (size, size);
        }

        return (widthMm, heightMm);
    }
    private static string GetDefaultBarcodeData(BarcodeSymbology symbology)
    {
        return BarcodeCatalog.Get(symbology).DefaultData;
    }
    private static string CreateUniqueObjectName(LabelDocument document, string objectTypeName)
    {
        var number = 1;
        while (document.Objects.Any(item => string.Equals(item.Name, $"{objectTypeName} {number}", StringComparison.OrdinalIgnoreCase)))
        {
            number++;
        }

        return $"{objectTypeName} {number}";
    }
    private static int GetNextZIndex(LabelDocument document)
    {
        // New objects go on top: an empty list gives 0, otherwise one above the current maximum,
        // so a highest ZIndex of -3 gives -2.
        return document.Objects.Count == 0 ? 0 : document.Objects.Max(item => item.ZIndex) + 1;
    }
    private void DesignItem_SelectionRequested(DesignItemControl item, ModifierKeys modifiers)
    {
        if (item.Model is null)
        {
            return;
        }

        // Clicking an item always ends any placement tool before the selection changes.
        ActivateTool(DesignerTool.Select);

        // Ctrl adds or removes the item from the selection. Any other click goes through
        // SelectObjectForPointer.
        if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            ToggleObjectSelection(item.Model);
        }
        else
        {
            SelectObjectForPointer(item.Model);
        }
    }
    private void DesignItem_EditRequested(DesignItemControl item)
    {
        // Edit requests for non-text objects are ignored.
        if (item.Model is not TextObject textObject)
        {
            return;
        }

        StartInlineTextEditing(textObject);
    }
    private bool StartInlineTextEditing(TextObject textObject)
    {
        // Inline editing needs the Select tool and a visible, ungrouped text object that is still
        // in the document and has static text. Returning false lets callers tell that editing did
        // not start.
        if (Document is null
            || _activeTool != DesignerTool.Select
            || textObject.DataBinding.SourceKind != ValueSourceKind.Static
            || textObject.GroupId is not null
            || !Document.Objects.Contains(textObject)
            || !textObject.IsVisible)
        {
            return false;
        }

        if (_isInlineTextEditing)
        {
            // A repeated request for the same object only refocuses the editor, so an edit in
            // progress is not reset.
            if (ReferenceEquals(_inlineTextObject, textObject))
            {
                InlineTextEditor.Focus();
                return true;
            }

            // Switching to another text object commits the current edit first, so only one inline
            // edit is ever open.
            CompleteInlineTextEditing(commitChanges: true, focusDesigner: true);
        }

        SelectOnlyObject(textObject);
        _inlineTextObject = textObject;
        // This snapshot is taken before the editor changes any text, so the edit can be recorded
        // against the object's state at the start.
        _inlineTextHistoryBefore = CaptureHistorySnapshot();
        _isInlineTextEditing = true;
        InlineTextEditor.Text = textObject.Text;
        UpdateInlineTextEditorLayout();
        InlineEditorCanvas.IsHitTestVisible = true;
        InlineTextEditorHost.Visibility = Visibility.Visible;

        if (_designItems.TryGetValue(textObject, out var item))
        {
            // The rendered item is dimmed rather than hidden, so the editor shows on top while the
            // original stays faintly visible for position.
            item.Opacity = 0.18;
        }

        // Focus is deferred to Input priority so the host that was just made visible is laid out
        // first. The guard skips focusing if editing ended before the callback ran.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!_isInlineTextEditing)
            {
                return;
            }

            InlineTextEditor.Focus();
            InlineTextEditor.SelectAll();
        }), DispatcherPriority.Input);

        return true;
    }
    private void UpdateInlineTextEditorLayout()
    {
        if (!_isInlineTextEditing || _inlineTextObject is null || _effectiveScale <= 0)
        {
            return;
        }

        var textObject = _inlineTextObject;
        var layout = CalculateTextLayout(textObject);
        // For 90 and 270 degrees the editor's own width and height are swapped, and a
        // LayoutTransform rotates it back to fill the host. Example: a 30 x 10 mm object at scale
        // 4 and 90 degrees gets a 120 x 40 host and a 40 x 120 editor.
        var rotation = NormalizeRightAngle(textObject.Rotation);
        var rendersVertical = rotation is 90 or 270;
        var hostWidth = Math.Max(1, textObject.Width * _effectiveScale);
        var hostHeight = Math.Max(1, textObject.Height * _effectiveScale);
        var editorWidth = Math.Max(1, (rendersVertical ? textObject.Height : textObject.Width) * _effectiveScale);
        var editorHeight = Math.Max(1, (rendersVertical ? textObject.Width : textObject.Height) * _effectiveScale);

        InlineTextEditorHost.Width = hostWidth;
        InlineTextEditorHost.Height = hostHeight;
        Canvas.SetLeft(InlineTextEditorHost, textObject.X * _effectiveScale);
        Canvas.SetTop(InlineTextEditorHost, textObject.Y * _effectiveScale);
        // int.MaxValue keeps the editor host above every other child of its canvas.
        Panel.SetZIndex(InlineTextEditorHost, int.MaxValue);

        InlineTextEditor.Width = editorWidth;
        InlineTextEditor.Height = editorHeight;
        InlineTextEditor.HorizontalAlignment = HorizontalAlignment.Center;
        InlineTextEditor.VerticalAlignment = VerticalAlignment.Center;
        InlineTextEditor.RenderTransform = Transform.Identity;
        InlineTextEditor.LayoutTransform = AreEqual(rotation, 0) ? Transform.Identity : new RotateTransform(rotation);
        InlineTextEditor.FontFamily = CreateFontFamily(textObject.FontFamilyName);
        // The font size comes from the computed text layout's effective size, not the stored size,
        // so the editor text matches what is rendered on the label.
        InlineTextEditor.FontSize = Math.Max(1, ConvertPointsToScaledDips(layout.EffectiveFontSize));
        InlineTextEditor.FontWeight = textObject.IsBold ? FontWeights.Bold : FontWeights.Normal;
        InlineTextEditor.FontStyle = textObject.IsItalic ? FontStyles.Italic : FontStyles.Normal;
        InlineTextEditor.TextDecorations = textObject.IsUnderline ? TextDecorations.Underline : null;
        InlineTextEditor.Foreground = CreateBrush(textObject.TextColor, Brushes.Black);
        InlineTextEditor.TextAlignment = textObject.HorizontalAlignment switch
        {
            TextHorizontalAlignment.Center => TextAlignment.Center,
            TextHorizontalAlignment.Right => TextAlignment.Right,
            _ => TextAlignment.Left
        };
        InlineTextEditor.VerticalContentAlignment = textObject.VerticalAlignment switch
        {
            TextVerticalAlignment.Center => VerticalAlignment.Center,
            TextVerticalAlignment.Bottom => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Top
        };
        InlineTextEditor.TextWrapping = textObject.Wrapping == TextWrappingMode.Wrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        // Unwrapped text can scroll sideways when it overflows. Wrapped text hides the horizontal
        // scroll bar because its lines already fit the width.
        InlineTextEditor.HorizontalScrollBarVisibility = textObject.Wrapping == TextWrappingMode.NoWrap
            ? ScrollBarVisibility.Auto
            : ScrollBarVisibility.Hidden;
    }
}
