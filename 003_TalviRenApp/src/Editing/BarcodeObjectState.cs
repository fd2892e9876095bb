/*
 * Snapshots every setting of a barcode element into a positional record and later builds a new
 * element from those values. Capture reads each property of a BarcodeObject. It flattens the
 * element's data binding into the Data* fields and turns each GS1 element binding into its own
 * state snapshot. Restore reverses this, building a new BarcodeObject, a new ObjectValueBinding
 * and a new GS1 binding list. The two methods share nothing but the record's values, so one
 * snapshot can be restored any number of times, and each call builds a new element and binding.
 */
using TalviRen.Core.Models;
using TalviRen.Core.Data;
using System.Linq;

namespace TalviRen.App.Editing;

/// <summary>
/// Parameter order is positional. Capture passes its arguments in exactly this order, so a new
/// setting must be added here, at the same position in Capture's argument list, and in Restore's
/// initializer. If the orders drift, mismatched types fail to compile, but two neighbouring
/// strings, doubles or bools would silently swap values.
/// </summary>
internal sealed record BarcodeObjectState(
    string Data,
    ValueSourceKind DataSourceKind,
    string DataFieldName,
    string DataExpression,
    string DataPreviewValue,
    string DataFallbackValue,
    DataValueFormatKind DataFormatKind,
    string DataCustomFormat,
    BarcodeSymbology Symbology,
    BarcodeSizingMode SizingMode,
    double ModuleWidthMm,
    int PrinterModuleDots,
    BarcodeQuietZoneMode QuietZoneMode,
    int QuietZoneModules,
    bool ShowHumanReadableText,
    BarcodeHumanReadableContentMode HumanReadableContentMode,
    string HumanReadableText,
    BarcodeHumanReadablePosition HumanReadablePosition,
    BarcodeHumanReadableFitMode HumanReadableFitMode,
    double HumanReadableGapMm,
    string HumanReadableFontFamily,
    double HumanReadableFontSize,
    bool HumanReadableBold,
    bool HumanReadableItalic,
    bool HumanReadableUnderline,
    TextHorizontalAlignment HumanReadableAlignment,
    double HumanReadableCharacterSpacingMm,
    string HumanReadableColor,
    bool ExtendGuardBars,
    double GuardBarExtensionMm,
    double EanLeadingDigitVerticalOffsetMm,
    double EanLeadingDigitGuardGapMm,
    bool IsGs1,
    Gs1ElementValueBindingState[] Gs1ElementBindings,
    BarcodeErrorCorrectionLevel ErrorCorrectionLevel,
    string CharacterSet,
    string ForegroundColor,
    string BackgroundColor,
    bool ShowQrLogo,
    string QrLogoFileName,
    string QrLogoMimeType,
    string QrLogoDataBase64,
    double QrLogoSizePercent,
    bool QrLogoBackgroundEnabled)
{
    // Copies each property straight across, except the data binding, which is split into separate
    // fields, and the GS1 bindings, which are each captured through Gs1ElementValueBindingState.
    public static BarcodeObjectState Capture(BarcodeObject barcodeObject)
    {
        // A missing binding is replaced by a freshly constructed one, so the Data* fields then
        // hold ObjectValueBinding's default values. Restore always creates a binding, so an
        // element that had a null binding comes back with a default one instead of null.
        ObjectValueBinding dataBinding = barcodeObject.DataBinding ?? new ObjectValueBinding();

        // The binding's StaticValue is never recorded, because Restore derives it from Data. The
        // GS1 bindings go into a new array, so adding or removing entries in the element's list
        // later does not change this snapshot's array.
        return new BarcodeObjectState(
            barcodeObject.Data,
            dataBinding.SourceKind,
            dataBinding.FieldName,
            dataBinding.Expression,
            dataBinding.PreviewValue,
            dataBinding.FallbackValue,
            dataBinding.FormatKind,
            dataBinding.CustomFormat,
            barcodeObject.Symbology,
            barcodeObject.SizingMode,
            barcodeObject.ModuleWidthMm,
            barcodeObject.PrinterModuleDots,
            barcodeObject.QuietZoneMode,
            barcodeObject.QuietZoneModules,
            barcodeObject.ShowHumanReadableText,
            barcodeObject.HumanReadableContentMode,
            barcodeObject.HumanReadableText,
            barcodeObject.HumanReadablePosition,
            barcodeObject.HumanReadableFitMode,
            barcodeObject.HumanReadableGapMm,
            barcodeObject.HumanReadableFontFamily,
            barcodeObject.HumanReadableFontSize,
            barcodeObject.HumanReadableBold,
            barcodeObject.HumanReadableItalic,
            barcodeObject.HumanReadableUnderline,
            barcodeObject.HumanReadableAlignment,
            barcodeObject.HumanReadableCharacterSpacingMm,
            barcodeObject.HumanReadableColor,
            barcodeObject.ExtendGuardBars,
            barcodeObject.GuardBarExtensionMm,
            barcodeObject.EanLeadingDigitVerticalOffsetMm,
            barcodeObject.EanLeadingDigitGuardGapMm,
            barcodeObject.IsGs1,
            barcodeObject.Gs1ElementBindings.Select(Gs1ElementValueBindingState.Capture).ToArray(),
            barcodeObject.ErrorCorrectionLevel,
            barcodeObject.CharacterSet,
            barcodeObject.ForegroundColor,
            barcodeObject.BackgroundColor,
            barcodeObject.ShowQrLogo,
            barcodeObject.QrLogoFileName,
            barcodeObject.QrLogoMimeType,
            barcodeObject.QrLogoDataBase64,
            barcodeObject.QrLogoSizePercent,
            barcodeObject.QrLogoBackgroundEnabled);
    }

    // Does not update an existing element; it returns a new object, so the caller must put the
    // result in place of the old one.
    public BarcodeObject Restore()
    {
        // StaticValue is set from Data. For example, a snapshot with Data "ABC" yields a binding
        // whose StaticValue is "ABC", whatever the captured binding held. The GS1 array becomes a
        // List again, and each entry is rebuilt by its own state's Restore.
        return new BarcodeObject
        {
            Data = Data,
            DataBinding = new ObjectValueBinding
            {
                SourceKind = DataSourceKind,
                StaticValue = Data,
                FieldName = DataFieldName,
                Expression = DataExpression,
                PreviewValue = DataPreviewValue,
                FallbackValue = DataFallbackValue,
                FormatKind = DataFormatKind,
                CustomFormat = DataCustomFormat
            },
            Symbology = Symbology,
            SizingMode = SizingMode,
            ModuleWidthMm = ModuleWidthMm,
            PrinterModuleDots = PrinterModuleDots,
            QuietZoneMode = QuietZoneMode,
            QuietZoneModules = QuietZoneModules,
            ShowHumanReadableText = ShowHumanReadableText,
            HumanReadableContentMode = HumanReadableContentMode,
            HumanReadableText = HumanReadableText,
            HumanReadablePosition = HumanReadablePosition,
            HumanReadableFitMode = HumanReadableFitMode,
            HumanReadableGapMm = HumanReadableGapMm,
            HumanReadableFontFamily = HumanReadableFontFamily,
            HumanReadableFontSize = HumanReadableFontSize,
            HumanReadableBold = HumanReadableBold,
            HumanReadableItalic = HumanReadableItalic,
            HumanReadableUnderline = HumanReadableUnderline,
            HumanReadableAlignment = HumanReadableAlignment,
            HumanReadableCharacterSpacingMm = HumanReadableCharacterSpacingMm,
            HumanReadableColor = HumanReadableColor,
            ExtendGuardBars = ExtendGuardBars,
            GuardBarExtensionMm = GuardBarExtensionMm,
            EanLeadingDigitVerticalOffsetMm = EanLeadingDigitVerticalOffsetMm,
            EanLeadingDigitGuardGapMm = EanLeadingDigitGuardGapMm,
            IsGs1 = IsGs1,
            Gs1ElementBindings = Gs1ElementBindings.Select(state => state.Restore()).ToList(),
            ErrorCorrectionLevel = ErrorCorrectionLevel,
            CharacterSet = CharacterSet,
            ForegroundColor = ForegroundColor,
            BackgroundColor = BackgroundColor,
            ShowQrLogo = ShowQrLogo,
            QrLogoFileName = QrLogoFileName,
            QrLogoMimeType = QrLogoMimeType,
            QrLogoDataBase64 = QrLogoDataBase64,
            QrLogoSizePercent = QrLogoSizePercent,
            QrLogoBackgroundEnabled = QrLogoBackgroundEnabled
        };
    }
}
