/*
 * Applies the inspector's edits to the primary selected text or barcode object on the design
 * surface. Each public setter follows the same sequence. It requires a loaded Document and a
 * primary object of the right type, then normalizes the input: null becomes empty, numbers are
 * clamped, and font names are trimmed and checked. It returns false if the value already matches;
 * otherwise it captures a history snapshot, changes the model and passes both to CommitHistoryEdit
 * with a readable description. Text edits that can change the measured size also run
 * ApplyGrowHeightToFit between snapshot and commit. Read-only helpers lay out the text resolved
 * against _variableDataRecordContext to report fit state.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using TalviRen.App.Commands;
using TalviRen.App.Editing;
using TalviRen.App.Views;
using TalviRen.Barcode;
using TalviRen.BartenderImport;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using Ellipse = System.Windows.Shapes.Ellipse;
using Line = System.Windows.Shapes.Line;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace TalviRen.App.Views.Controls;

public partial class DesignSurfaceControl : UserControl
{
    /// <summary>
    /// Updates the primary selected text object's data source.
    /// Returns false when the primary selection is not editable text.
    /// </summary>
    public bool SetPrimaryTextDataBinding(TalviRen.Core.Models.ObjectValueBinding binding)
    {
        // A null binding throws instead of returning false, unlike the other inputs in this class,
        // which are normalized or rejected quietly.
        System.ArgumentNullException.ThrowIfNull(binding);

        // `Document is not { }` is a null test, so with no document loaded, or a primary object
        // that is not a TextObject, nothing is captured and false is returned.
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject)
        {
            return false;
        }

        // Works on the object returned by Clone rather than the passed binding, and overwrites its
        // StaticValue with the current text. The comparison below therefore ignores whatever
        // static value the caller supplied.
        TalviRen.Core.Models.ObjectValueBinding normalizedBinding = binding.Clone();
        normalizedBinding.StaticValue = textObject.Text ?? string.Empty;

        // An equivalent binding returns false before any snapshot is taken, so repeated identical
        // selections in the inspector add no undo entries.
        if (BindingsEqual(textObject.DataBinding, normalizedBinding))
        {
            return false;
        }

        // The snapshot must be taken before DataBinding is replaced so that the undo step can
        // restore the previous binding.
        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();

        textObject.DataBinding = normalizedBinding;

        // The result of CommitHistoryEdit becomes this method's result; the description names the
        // new source kind through GetValueSourceDescription.
        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} data source changed to {GetValueSourceDescription(normalizedBinding.SourceKind)}.");
    }


    /// <summary>
    /// Barcode counterpart of SetPrimaryTextDataBinding: same null rule, clone and equality check.
    /// The cloned binding's StaticValue is set from the barcode's Data (null treated as empty)
    /// instead of from text.
    /// </summary>
    public bool SetPrimaryBarcodeDataBinding(TalviRen.Core.Models.ObjectValueBinding binding)
    {
        System.ArgumentNullException.ThrowIfNull(binding);

        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcodeObject)
        {
            return false;
        }

        // As with text, the static value always mirrors the object's current content, so only the
        // source kind, field, expression, preview and fallback settings can make the binding
        // differ.
        TalviRen.Core.Models.ObjectValueBinding normalizedBinding = binding.Clone();
        normalizedBinding.StaticValue = barcodeObject.Data ?? string.Empty;

        if (BindingsEqual(barcodeObject.DataBinding, normalizedBinding))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();

        barcodeObject.DataBinding = normalizedBinding;

        return CommitHistoryEdit(
            beforeState,
            $"{barcodeObject.Name} data source changed to {GetValueSourceDescription(normalizedBinding.SourceKind)}.");
    }

    /// <summary>
    /// Field names compare case-insensitively and every other string compares ordinally. For
    /// example, bindings that differ only as "Sku" versus "SKU" count as equal, while preview
    /// values "a" and "A" do not.
    /// </summary>
    private static bool BindingsEqual(
        TalviRen.Core.Models.ObjectValueBinding left,
        TalviRen.Core.Models.ObjectValueBinding right) =>
        left.SourceKind == right.SourceKind &&
        string.Equals(left.StaticValue, right.StaticValue, StringComparison.Ordinal) &&
        string.Equals(left.FieldName, right.FieldName, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(left.Expression, right.Expression, StringComparison.Ordinal) &&
        string.Equals(left.PreviewValue, right.PreviewValue, StringComparison.Ordinal) &&
        string.Equals(left.FallbackValue, right.FallbackValue, StringComparison.Ordinal);

    /// <summary>
    /// Maps a source kind to the phrase used in history descriptions. Field and Expression have
    /// their own wording; every other kind falls through to "static value".
    /// </summary>
    private static string GetValueSourceDescription(TalviRen.Core.Models.ValueSourceKind sourceKind) =>
        sourceKind switch
        {
            TalviRen.Core.Models.ValueSourceKind.Field => "data field",
            TalviRen.Core.Models.ValueSourceKind.Expression => "expression",
            _ => "static value"
        };

    /// <summary>
    /// Updates the primary selected text object's content.
    /// Returns false when the primary selection is not editable text.
    /// </summary>
    public bool SetPrimaryTextContent(string text)
    {
        // Same guard as the other text setters; a missing document or a non-text selection yields
        // false with no history entry.
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject)
        {
            return false;
        }

        // Null is stored as an empty string, so passing null to text that is already empty is a
        // no-op.
        string normalizedText = text ?? string.Empty;

        // Ordinal comparison makes a case-only edit, such as "abc" to "ABC", count as a real
        // change.
        if (string.Equals(textObject.Text, normalizedText, StringComparison.Ordinal))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        textObject.Text = normalizedText;
        // Runs after the new text is stored and before the commit, so any height growth it applies
        // is captured in the same undo step as the text change.
        ApplyGrowHeightToFit(textObject);

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} text changed.");
    }

    /// <summary>
    /// Updates the primary selected text object's font family.
    /// Returns false when the primary selection is not editable text.
    /// </summary>
    public bool SetPrimaryTextFontFamily(string fontFamilyName)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject)
        {
            return false;
        }

        // A blank or whitespace name falls back to "Segoe UI"; other names are trimmed, so " Arial
        // " is stored as "Arial".
        string normalizedFontFamily = string.IsNullOrWhiteSpace(fontFamilyName)
            ? "Segoe UI"
            : fontFamilyName.Trim();

        try
        {
            // The FontFamily instance is discarded; constructing it only lets a name that the
            // constructor rejects with ArgumentException end the method with false before any
            // snapshot.
            _ = new System.Windows.Media.FontFamily(normalizedFontFamily);
        }
        catch (System.ArgumentException)
        {
            return false;
        }

        // The comparison ignores case, so changing "arial" to "Arial" is treated as unchanged and
        // the stored casing stays as it was.
        if (string.Equals(textObject.FontFamilyName, normalizedFontFamily, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        textObject.FontFamilyName = normalizedFontFamily;
        // A new font can change measured extents, so grow-to-fit is re-run inside the same history
        // step.
        ApplyGrowHeightToFit(textObject);

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} font changed to {normalizedFontFamily}.");
    }

    /// <summary>
    /// Updates the primary selected text object's font size.
    /// The value is clamped between 1 and 500 points.
    /// </summary>
    public bool SetPrimaryTextFontSize(double value)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject)
        {
            return false;
        }

        // Out-of-range requests are clamped rather than rejected: 0 becomes 1 and 720 becomes 500.
        // Comparison uses AreEqual rather than ==.
        double normalizedFontSize = System.Math.Clamp(value, 1d, 500d);
        if (AreEqual(textObject.FontSize, normalizedFontSize))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        textObject.FontSize = normalizedFontSize;

        // Keep the automatic fit floor valid without changing the user's explicit minimum afterward.
        if (textObject.MinimumFontSize > normalizedFontSize)
        {
            // For example, a minimum of 12 with a new size of 8 lowers the minimum to 8. Raising
            // the size back to 20 later leaves the minimum at 8.
            textObject.MinimumFontSize = normalizedFontSize;
        }

        // Runs after both the size and any lowered minimum are stored, so fitting sees the final
        // values.
        ApplyGrowHeightToFit(textObject);

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} font size changed to {normalizedFontSize:0.###} pt.");
    }

    /// <summary>
    /// Updates bold formatting for the primary selected text object.
    /// </summary>
    public bool SetPrimaryTextBold(bool isBold)
    {
        // The no-change test is part of the guard, so setting bold to its current value returns
        // false without a snapshot.
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject || textObject.IsBold == isBold)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        textObject.IsBold = isBold;
        // Bold changes glyph widths, so the height fit is recalculated within the same history
        // entry.
        ApplyGrowHeightToFit(textObject);

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} bold {(isBold ? "enabled" : "disabled")}.");
    }

    /// <summary>
    /// Updates italic formatting for the primary selected text object.
    /// </summary>
    public bool SetPrimaryTextItalic(bool isItalic)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject || textObject.IsItalic == isItalic)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        textObject.IsItalic = isItalic;
        // Italic is treated like bold: grow-to-fit runs before the commit.
        ApplyGrowHeightToFit(textObject);

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} italic {(isItalic ? "enabled" : "disabled")}.");
    }

    /// <summary>
    /// Updates underline formatting for the primary selected text object.
    /// </summary>
    public bool SetPrimaryTextUnderline(bool isUnderline)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject || textObject.IsUnderline == isUnderline)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        textObject.IsUnderline = isUnderline;
        // Underline also triggers grow-to-fit, matching the other style toggles.
        ApplyGrowHeightToFit(textObject);

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} underline {(isUnderline ? "enabled" : "disabled")}.");
    }

    /// <summary>
    /// Updates horizontal text alignment.
    /// </summary>
    public bool SetPrimaryTextHorizontalAlignment(TextHorizontalAlignment alignment)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject || textObject.HorizontalAlignment == alignment)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        // Alignment setters do not call ApplyGrowHeightToFit; only the position of the text inside
        // the object changes.
        textObject.HorizontalAlignment = alignment;

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} horizontal alignment changed to {alignment}.");
    }

    /// <summary>
    /// Updates vertical text alignment.
    /// </summary>
    public bool SetPrimaryTextVerticalAlignment(TextVerticalAlignment alignment)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject || textObject.VerticalAlignment == alignment)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        // The history description uses the enum member name directly.
        textObject.VerticalAlignment = alignment;

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} vertical alignment changed to {alignment}.");
    }

    /// <summary>
    /// Updates the primary text wrapping mode.
    /// </summary>
    public bool SetPrimaryTextWrapping(TextWrappingMode wrapping)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject || textObject.Wrapping == wrapping)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        textObject.Wrapping = wrapping;
        // Wrapping changes the number of lines laid out, so grow-to-fit runs before the commit.
        ApplyGrowHeightToFit(textObject);

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} wrapping changed to {wrapping}.");
    }

    /// <summary>
    /// Updates the primary text color.
    /// </summary>
    public bool SetPrimaryTextColor(string colorText)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject)
        {
            return false;
        }

        // Blank colour text is rejected outright. Otherwise the comparison ignores case, so
        // "#FFAA00" and "#ffaa00" count as the same colour. The string is stored exactly as
        // passed; nothing here parses it.
        if (string.IsNullOrWhiteSpace(colorText) ||
            string.Equals(textObject.TextColor, colorText, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        // Colour changes do not affect layout, so no grow-to-fit step follows.
        textObject.TextColor = colorText;

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} text color changed.");
    }

    /// <summary>
    /// Updates the primary text fitting mode.
    /// </summary>
    public bool SetPrimaryTextFitMode(TalviRen.Core.Models.TextFitMode fitMode)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject || textObject.FitMode == fitMode)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        textObject.FitMode = fitMode;
        // Grow-to-fit runs immediately so that switching into a growing mode enlarges the object
        // inside this same undo step.
        ApplyGrowHeightToFit(textObject);

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} text fitting changed to {GetTextFitModeDescription(fitMode)}.");
    }

    /// <summary>
    /// Updates the primary text automatic-shrink minimum.
    /// </summary>
    public bool SetPrimaryTextMinimumFontSize(double value)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject)
        {
            return false;
        }

        // The upper bound is the current FontSize, but never below 1. Max keeps Math.Clamp's
        // maximum from dropping under its minimum, which would throw. For example, with FontSize
        // 10, a request of 14 becomes 10 and 0.5 becomes 1.
        double normalizedMinimum = System.Math.Clamp(value, 1d, System.Math.Max(1d, textObject.FontSize));
        if (AreEqual(textObject.MinimumFontSize, normalizedMinimum))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        // Changing only the minimum does not call ApplyGrowHeightToFit.
        textObject.MinimumFontSize = normalizedMinimum;

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} minimum font size changed to {normalizedMinimum:0.###} pt.");
    }

    /// <summary>
    /// Grows the primary text object immediately so its laid-out bounds fit the current content.
    /// Returns false when content already fits or the layout could not be measured.
    /// </summary>
    public bool FitPrimaryTextNow()
    {
        // Only an unlocked text object whose FitMode is GrowHeightToFit can be fitted on demand; every
        // other case returns false without a snapshot.
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.TextObject textObject || textObject.IsLocked || textObject.FitMode != TalviRen.Core.Models.TextFitMode.GrowHeightToFit)
        {
            return false;
        }

        // The snapshot is taken before fitting is attempted because ApplyGrowHeightToFit may
        // already have changed the object by the time its result is known.
        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();

        if (!ApplyGrowHeightToFit(textObject))
        {
            // When fitting reports nothing to apply, the item is refreshed through
            // UpdateDesignItem with refreshObjectVisual: true. False is then returned without a
            // commit, so the captured snapshot is dropped and no history entry appears.
            UpdateDesignItem(textObject, refreshObjectVisual: true);
            return false;
        }

        return CommitHistoryEdit(
            beforeState,
            $"{textObject.Name} fitted to its text.");
    }

    /// <summary>
    /// Returns the size actually used for the primary text. Auto-shrink can be
    /// smaller than FontSize while the selected text still fits.
    /// </summary>
    public double GetPrimaryTextEffectiveFontSize() =>
        PrimaryObject is not TalviRen.Core.Models.TextObject textObject
            ? 0d
            : CalculateTextLayout(textObject, textObject.GetResolvedText(_variableDataRecordContext)).EffectiveFontSize;

    /// <summary>
    /// Returns a concise fit status for the inspector.
    /// </summary>
    public string GetPrimaryTextFitStatus()
    {
        // A non-text selection, or no selection, produces an empty status string for the
        // inspector.
        if (PrimaryObject is not TalviRen.Core.Models.TextObject textObject)
        {
            return string.Empty;
        }

        // Layout uses the text resolved for the current record context, not the raw Text, so the
        // status can change with the active data record.
        TextLayoutInfo layout = CalculateTextLayout(textObject, textObject.GetResolvedText(_variableDataRecordContext));

        if (!layout.IsOverflowing)
        {
            // When the text fits, ShrinkToFit reports a shrink only if the effective size is more
            // than 0.0001 below FontSize; for example, 12 pt shrunk to 9.5 gives "Fits after
            // shrinking to 9.5 pt." GrowHeightToFit always gets its grow message, and every other case
            // reads as a plain fit.
            return textObject.FitMode switch
            {
                TalviRen.Core.Models.TextFitMode.ShrinkToFit when layout.EffectiveFontSize < textObject.FontSize - 0.0001 =>
                    $"Fits after shrinking to {layout.EffectiveFontSize:0.###} pt.",
                TalviRen.Core.Models.TextFitMode.GrowHeightToFit =>
                    "Fits after growing the object.",
                _ =>
                    "Text fits inside the object."
            };
        }

        // The shrink floor here is min(FontSize, max(1, MinimumFontSize)). With FontSize 12 and
        // minimum 6, an overflowing layout at 6 pt reports that the minimum was reached; a minimum
        // of 0 gives a floor of 1.
        if (textObject.FitMode == TalviRen.Core.Models.TextFitMode.ShrinkToFit &&
            AreEqual(layout.EffectiveFontSize, System.Math.Min(textObject.FontSize, System.Math.Max(1d, textObject.MinimumFontSize))))
        {
            return "Minimum font size reached; text still overflows.";
        }

        return "Text overflows the object.";
    }

    /// <summary>
    /// Returns whether the primary text currently overflows according to its selected fit mode.
    /// </summary>
    public bool IsPrimaryTextOverflowing() =>
        PrimaryObject is TalviRen.Core.Models.TextObject textObject &&
        CalculateTextLayout(textObject, textObject.GetResolvedText(_variableDataRecordContext)).IsOverflowing;

    /// <summary>
    /// Updates the primary selected barcode's encoded data.
    /// Returns false when the primary selection is not editable barcode data.
    /// </summary>
    public bool SetPrimaryBarcodeData(string data)
    {
        // Barcode data setters follow the same guard and no-op rules as the text setters, but
        // never call ApplyGrowHeightToFit.
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode)
        {
            return false;
        }

        string normalizedData = data ?? string.Empty;

        // Ordinal comparison, so any character or case difference is recorded as an edit.
        if (string.Equals(barcode.Data, normalizedData, StringComparison.Ordinal))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.Data = normalizedData;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} data changed.");
    }

    /// <summary>
    /// Updates the primary barcode symbology and selects that barcode's encoding-specific readable-text default.
    /// Returns false when the primary selection is not a barcode or the symbology is unchanged.
    /// </summary>
    public bool SetPrimaryBarcodeSymbology(TalviRen.Core.Models.BarcodeSymbology symbology)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode || barcode.Symbology == symbology)
        {
            return false;
        }

        // The old symbology is kept only for the history description.
        TalviRen.Core.Models.BarcodeSymbology previousSymbology = barcode.Symbology;
        // Despite the variable name, the capabilities come from the symbology being switched to.
        // They decide GS1 support and the readable-text default applied below.
        BarcodeCapabilities previousCapabilities = BarcodeCatalog.Get(symbology);
        // This is read before anything changes, because it must be computed from the existing GS1
        // element bindings. It is non-null only when the target symbology lacks GS1 support and
        // the barcode currently uses GS1 with at least one element binding.
        string? preservedGs1HumanReadableText = !previousCapabilities.SupportsGs1 && barcode.IsGs1 && barcode.Gs1ElementBindings.Count > 0
            ? barcode.GetHumanReadableText(_variableDataRecordContext)
            : null;
        // The snapshot is captured after that read but before any mutation, so undo restores the
        // previous symbology, GS1 flag and bindings together.
        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.Symbology = symbology;
        // Readable-text visibility is always reset to the new symbology's default, overriding
        // whatever the user had chosen before.
        barcode.ShowHumanReadableText = previousCapabilities.DefaultShowHumanReadableText;

        // A target without GS1 support clears the GS1 flag and replaces the element bindings with
        // an empty list.
        if (!previousCapabilities.SupportsGs1)
        {
            barcode.IsGs1 = false;
            barcode.Gs1ElementBindings = new List<TalviRen.Core.Models.Gs1ElementValueBinding>();
            if (preservedGs1HumanReadableText is not null)
            {
                // The flattened GS1 text becomes a static binding whose static, preview and
                // fallback values all match. Together with Data below, this keeps the previously
                // shown content as fixed data after the element bindings are dropped.
                barcode.DataBinding = new ObjectValueBinding
                {
                    SourceKind = ValueSourceKind.Static,
                    StaticValue = preservedGs1HumanReadableText,
                    PreviewValue = preservedGs1HumanReadableText,
                    FallbackValue = preservedGs1HumanReadableText
                };
                barcode.Data = preservedGs1HumanReadableText;
            }
        }

        // Only barcodes with a recorded usage entry touch the preference service. The old and new
        // symbology are passed to ReplaceUsage, and the stored record is updated so a later switch
        // replaces the correct symbology.
        if (_recordedBarcodeUsages.TryGetValue(barcode, out BarcodeUsageState? usage))
        {
            _barcodePreferenceService.ReplaceUsage(usage.Symbology, symbology);
            usage.Symbology = symbology;
        }

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} changed from {GetBarcodeSymbologyDescription(previousSymbology)} to {GetBarcodeSymbologyDescription(symbology)}.");
    }

    /// <summary>
    /// Updates whether the primary barcode module size is automatic or fixed.
    /// </summary>
    public bool SetPrimaryBarcodeSizingMode(TalviRen.Core.Models.BarcodeSizingMode sizingMode)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode || barcode.SizingMode == sizingMode)
        {
            return false;
        }

        // The starting value is the stored dot count. If print sizing can be computed and yields a
        // positive ModuleDots, that computed value is used instead; it is read while the old
        // sizing mode is still in effect.
        int previousPrinterModuleDots = barcode.PrinterModuleDots;
        if (TryGetBarcodePrintSizing(barcode, out BarcodePrintSizingResult printSizing, out _) &&
            printSizing?.ModuleDots is > 0 and var selectedDots)
        {
            previousPrinterModuleDots = selectedDots;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.SizingMode = sizingMode;

        // Only switching to FixedPrinterDots stores the value, so fixing keeps the size in effect
        // at that moment. For example, if the computed sizing chose 3 dots while 2 was stored, the
        // barcode is fixed at 3. Other modes leave PrinterModuleDots untouched.
        if (sizingMode == TalviRen.Core.Models.BarcodeSizingMode.FixedPrinterDots)
        {
            barcode.PrinterModuleDots = previousPrinterModuleDots;
        }

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} sizing mode changed to {sizingMode}.");
    }

    /// <summary>
    /// Updates the primary barcode module width in millimetres.
    /// </summary>
    public bool SetPrimaryBarcodeModuleWidth(double value)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode)
        {
            return false;
        }

        // Width is clamped to the range 0.05 to 10 mm; for example, 0.01 becomes 0.05.
        double normalizedValue = System.Math.Clamp(value, 0.05d, 10d);

        if (AreEqual(barcode.ModuleWidthMm, normalizedValue))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.ModuleWidthMm = normalizedValue;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} module width changed to {normalizedValue:0.###} mm.");
    }

    /// <summary>
    /// Updates the primary barcode to a positive whole number of physical printer dots per module.
    /// </summary>
    public bool SetPrimaryBarcodePrinterModuleDots(int value)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode)
        {
            return false;
        }

        // Dot counts are clamped to 1 through 100, so zero or negative input becomes 1.
        int normalizedValue = System.Math.Clamp(value, 1, 100);
        if (barcode.PrinterModuleDots == normalizedValue)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();

        barcode.PrinterModuleDots = normalizedValue;

        // The unit is pluralised for the description: 1 gives "1 dot" and 3 gives "3 dots".
        return CommitHistoryEdit(beforeState, $"{barcode.Name} printer module changed to {normalizedValue} dot{(normalizedValue == 1 ? string.Empty : "s")}.");

    }

    /// <summary>
    /// Applies the nearest smaller printable dot size with tight-quiet-zone geometry.
    /// </summary>
    public bool ResizePrimaryBarcodeToPreviousPrinterSize() =>
        ResizePrimaryBarcodeToAdjacentPrinterSize(-1);

    /// <summary>
    /// Applies the nearest larger printable dot size with tight-quiet-zone geometry.
    /// </summary>
    public bool ResizePrimaryBarcodeToNextPrinterSize() =>
        ResizePrimaryBarcodeToAdjacentPrinterSize(1);

    /// <summary>
    /// Returns whether the primary barcode has a smaller dot size that fits with its configured margin.
    /// </summary>
    public bool CanResizePrimaryBarcodeToPreviousPrinterSize() =>
        GetPrimaryBarcodePrinterSizingState().CanUsePreviousSize;

    /// <summary>
    /// Returns whether the primary barcode has a larger dot size that fits with its configured margin.
    /// </summary>
    public bool CanResizePrimaryBarcodeToNextPrinterSize() =>
        GetPrimaryBarcodePrinterSizingState().CanUseNextSize;

    /// <summary>
    /// Updates the primary barcode quiet-zone mode.
    /// </summary>
    public bool SetPrimaryBarcodeQuietZoneMode(TalviRen.Core.Models.BarcodeQuietZoneMode quietZoneMode)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode || barcode.QuietZoneMode == quietZoneMode)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        // Only the mode changes; the manual module count set by SetPrimaryBarcodeQuietZoneModules
        // is kept as it is.
        barcode.QuietZoneMode = quietZoneMode;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} quiet zone mode changed to {quietZoneMode}.");
    }

    /// <summary>
    /// Updates the primary barcode manual quiet-zone width in modules.
    /// </summary>
    public bool SetPrimaryBarcodeQuietZoneModules(int value)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode)
        {
            return false;
        }

        // Zero is allowed here, unlike the dot count; the upper bound is 100 modules.
        int normalizedValue = System.Math.Clamp(value, 0, 100);

        if (barcode.QuietZoneModules == normalizedValue)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.QuietZoneModules = normalizedValue;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} quiet zone changed to {normalizedValue} modules.");
    }

    /// <summary>
    /// Toggles the readable text directly. SetPrimaryBarcodeSymbology overwrites this choice with
    /// the new symbology's default whenever the symbology changes.
    /// </summary>
    public bool SetPrimaryBarcodeShowHumanReadableText(bool showText)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode || barcode.ShowHumanReadableText == showText)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.ShowHumanReadableText = showText;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} human-readable text {(showText ? "enabled" : "disabled")}.");
    }

    /// <summary>
    /// Records a change of readable-text source; the history description uses the enum member name
    /// as is.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadableContentMode(TalviRen.Core.Models.BarcodeHumanReadableContentMode contentMode)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode || barcode.HumanReadableContentMode == contentMode)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.HumanReadableContentMode = contentMode;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} readable text source changed to {contentMode}.");
    }

    /// <summary>
    /// Sets the barcode's HumanReadableText, storing null as empty and comparing ordinally so
    /// case-only changes are recorded.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadableText(string text)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode)
        {
            return false;
        }

        string normalizedText = text ?? string.Empty;

        if (string.Equals(barcode.HumanReadableText, normalizedText, StringComparison.Ordinal))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.HumanReadableText = normalizedText;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} readable text changed.");
    }

    /// <summary>
    /// Moves the readable text; the description lower-cases the enum member name with
    /// ToLowerInvariant.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadablePosition(TalviRen.Core.Models.BarcodeHumanReadablePosition position)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode || barcode.HumanReadablePosition == position)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.HumanReadablePosition = position;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} readable text moved {position.ToString().ToLowerInvariant()}.");
    }

    /// <summary>
    /// Changes how the readable text is sized; the same no-op rule applies, so re-selecting the
    /// current mode adds no history.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadableFitMode(TalviRen.Core.Models.BarcodeHumanReadableFitMode fitMode)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode || barcode.HumanReadableFitMode == fitMode)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.HumanReadableFitMode = fitMode;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} readable text sizing changed to {fitMode}.");
    }

    /// <summary>
    /// The gap is clamped to 0 through 25 mm, so a negative gap becomes 0 and 40 becomes 25.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadableGap(double value)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode)
        {
            return false;
        }

        double normalizedGap = System.Math.Clamp(value, 0d, 25d);
        if (AreEqual(barcode.HumanReadableGapMm, normalizedGap))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.HumanReadableGapMm = normalizedGap;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} readable text gap changed to {normalizedGap:0.###} mm.");
    }

    /// <summary>
    /// Uses the same font-name rules as SetPrimaryTextFontFamily: a blank name falls back to "Segoe
    /// UI", the name is trimmed, a name rejected by the FontFamily constructor returns false, and a
    /// case-only difference is a no-op.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadableFontFamily(string fontFamilyName)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode)
        {
            return false;
        }

        string normalizedFontFamily = string.IsNullOrWhiteSpace(fontFamilyName) ? "Segoe UI" : fontFamilyName.Trim();

        try
        {
            _ = new System.Windows.Media.FontFamily(normalizedFontFamily);
        }
        catch (ArgumentException)
        {
            return false;
        }

        if (string.Equals(barcode.HumanReadableFontFamily, normalizedFontFamily, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.HumanReadableFontFamily = normalizedFontFamily;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} readable text font changed to {normalizedFontFamily}.");
    }

    /// <summary>
    /// The readable-text font size is clamped to 1 through 200 pt, a lower ceiling than the 500 pt
    /// allowed for text objects.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadableFontSize(double value)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode)
        {
            return false;
        }

        double normalizedFontSize = System.Math.Clamp(value, 1d, 200d);
        if (AreEqual(barcode.HumanReadableFontSize, normalizedFontSize))
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.HumanReadableFontSize = normalizedFontSize;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} readable text font size changed to {normalizedFontSize:0.###} pt.");
    }

    /// <summary>
    /// Readable-text style toggles compare with the current flag first, so a repeated value returns
    /// false without a snapshot.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadableBold(bool isBold)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode || barcode.HumanReadableBold == isBold)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.HumanReadableBold = isBold;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} readable text bold {(isBold ? "enabled" : "disabled")}.");
    }

    /// <summary>
    /// Same pattern as the bold toggle, applied to HumanReadableItalic.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadableItalic(bool isItalic)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode || barcode.HumanReadableItalic == isItalic)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.HumanReadableItalic = isItalic;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} readable text italic {(isItalic ? "enabled" : "disabled")}.");
    }

    /// <summary>
    /// Same pattern as the other readable-text toggles, applied to HumanReadableUnderline; none of
    /// them re-run any fitting.
    /// </summary>
    public bool SetPrimaryBarcodeHumanReadableUnderline(bool isUnderline)
    {
        if (Document is not { } || PrimaryObject is not TalviRen.Core.Models.BarcodeObject barcode || barcode.HumanReadableUnderline == isUnderline)
        {
            return false;
        }

        TalviRen.App.Editing.ObjectDocumentSnapshot beforeState = CaptureHistorySnapshot();
        barcode.HumanReadableUnderline = isUnderline;

        return CommitHistoryEdit(
            beforeState,
            $"{barcode.Name} readable text underline {(isUnderline ? "enabled" : "disabled")}.");
    }
}
