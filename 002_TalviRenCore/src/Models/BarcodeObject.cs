/*
 * Holds the content and print settings of one barcode element, and produces both the string to
 * encode and the text printed with it. Every setter follows the same pattern. It first normalises
 * the incoming value, turning null or blank into a default, trimming it or clamping it. It then
 * returns early when nothing changes, and only after that calls OnPropertyChanged, so listeners
 * hear only real changes. Some settings are coupled: Data mirrors the static value of DataBinding,
 * and showing a QR logo forces high error correction. GetResolvedData and GetHumanReadableText
 * choose between the GS1 element list, the data binding and custom text, and can resolve against a
 * record context.
 */
using TalviRen.Core.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TalviRen.Core.Models;

public sealed class BarcodeObject : LabelObject
{
    /// <summary>
    /// Data and every value of the default static binding start out equal, so the two agree before
    /// any setter runs.
    /// </summary>
    private string _data = "1234567890";
    private ObjectValueBinding _dataBinding = new()
    {
        SourceKind = ValueSourceKind.Static,
        StaticValue = "1234567890",
        PreviewValue = "1234567890",
        FallbackValue = "1234567890"
    };
    private BarcodeSymbology _symbology =
        BarcodeSymbology.Ean13;

    private BarcodeSizingMode _sizingMode =
        BarcodeSizingMode.AutoFit;

    /// <summary>
    /// Module width is kept both in millimetres and as a whole number of printer dots, each with
    /// its own property.
    /// </summary>
    private double _moduleWidthMm = 0.25d;
    private int _printerModuleDots = 2;

    private BarcodeQuietZoneMode _quietZoneMode =
        BarcodeQuietZoneMode.Automatic;

    private int _quietZoneModules = 4;

    /// <summary>
    /// By default the readable text is shown below the symbol and taken from the data; the custom
    /// text starts empty.
    /// </summary>
    private bool _showHumanReadableText = true;
    private string _humanReadableText = string.Empty;

    private BarcodeHumanReadablePosition _humanReadablePosition =
        BarcodeHumanReadablePosition.Below;

    private BarcodeHumanReadableContentMode _humanReadableContentMode =
        BarcodeHumanReadableContentMode.EncodedData;

    private BarcodeHumanReadableFitMode _humanReadableFitMode =
        BarcodeHumanReadableFitMode.AutoFit;

    private double _humanReadableGapMm;

    private string _humanReadableFontFamily = "Segoe UI";
    private double _humanReadableFontSize = 9.0d;
    private bool _humanReadableBold;
    private bool _humanReadableItalic;
    private bool _humanReadableUnderline;

    private TextHorizontalAlignment _humanReadableAlignment =
        TextHorizontalAlignment.Center;

    private double _humanReadableCharacterSpacingMm;
    private string _humanReadableColor = "#FF000000";

    private bool _extendGuardBars = true;
    private double _guardBarExtensionMm = 1.5d;
    private double _eanLeadingDigitVerticalOffsetMm = -0.5d;
    private double _eanLeadingDigitGuardGapMm = 0.5d;

    /// <summary>
    /// GS1 mode starts off with an empty element list, so GetResolvedData uses the data binding
    /// until both are set.
    /// </summary>
    private bool _isGs1;
    private List<Gs1ElementValueBinding> _gs1ElementBindings = new();
    private BarcodeErrorCorrectionLevel _errorCorrectionLevel =
        BarcodeErrorCorrectionLevel.Medium;

    private string _characterSet = "UTF-8";

    private string _foregroundColor = "#FF000000";
    private string _backgroundColor = "#FFFFFFFF";

    /// <summary>
    /// The logo starts off with no embedded image, and its 15 percent size lies inside the 8 to 20
    /// range that its setter enforces.
    /// </summary>
    private bool _showQrLogo;
    private string _qrLogoFileName = string.Empty;
    private string _qrLogoMimeType = string.Empty;
    private string _qrLogoDataBase64 = string.Empty;
    private double _qrLogoSizePercent = 15.0d;
    private bool _qrLogoBackgroundEnabled = true;
    public string Data
    {
        get => _data;
        set
        {
            // Null is stored as an empty string.
            value ??= string.Empty;

            if (_data == value)
            {
                return;
            }

            _data = value;

            // For a static binding, the new value is written through so the binding's static value
            // keeps matching Data. For other source kinds only _data changes, and GetResolvedData
            // then ignores it and resolves through the binding.
            if (_dataBinding.SourceKind == ValueSourceKind.Static)
            {
                _dataBinding.StaticValue = value;
            }

            OnPropertyChanged(nameof(Data));
        }
    }

    public ObjectValueBinding DataBinding
    {
        get => _dataBinding;
        set
        {
            // A null binding is replaced by a new empty one, so DataBinding is never null.
            value ??= new ObjectValueBinding();

            // This is a reference comparison, so assigning the same instance again raises nothing,
            // even if its contents were changed.
            if (ReferenceEquals(_dataBinding, value))
            {
                return;
            }

            _dataBinding = value;

            // Only a static binding with a non-empty static value overwrites _data. An empty
            // static value leaves the previous Data in place.
            if (_dataBinding.SourceKind == ValueSourceKind.Static &&
                !string.IsNullOrEmpty(_dataBinding.StaticValue))
            {
                _data = _dataBinding.StaticValue;
            }

            OnPropertyChanged(nameof(DataBinding));
            // Data is announced even when _data did not change, because what is shown may now come
            // from the new binding.
            OnPropertyChanged(nameof(Data));
        }
    }

    public BarcodeSymbology Symbology
    {
        get => _symbology;
        set
        {
            if (_symbology == value)
            {
                return;
            }

            _symbology = value;
            OnPropertyChanged(nameof(Symbology));
        }
    }

    public BarcodeSizingMode SizingMode
    {
        get => _sizingMode;
        set
        {
            if (_sizingMode == value)
            {
                return;
            }

            _sizingMode = value;
            OnPropertyChanged(nameof(SizingMode));
        }
    }

    public double ModuleWidthMm
    {
        get => _moduleWidthMm;
        set
        {
            // Changes smaller than 0.0001 are ignored: going from 0.25 to 0.25005 raises nothing.
            if (AreEqual(_moduleWidthMm, value))
            {
                return;
            }

            _moduleWidthMm = value;
            OnPropertyChanged(nameof(ModuleWidthMm));
        }
    }

    public int PrinterModuleDots
    {
        get => _printerModuleDots;
        set
        {
            // Values are clamped to 1..100 before the comparison, so 0 becomes 1, 250 becomes 100,
            // and setting 150 when the value is already 100 raises nothing.
            var clamped = Math.Clamp(
                value,
                1,
                100);

            if (_printerModuleDots == clamped)
            {
                return;
            }

            _printerModuleDots = clamped;

            OnPropertyChanged(nameof(PrinterModuleDots));
        }
    }
    public BarcodeQuietZoneMode QuietZoneMode
    {
        get => _quietZoneMode;
        set
        {
            if (_quietZoneMode == value)
            {
                return;
            }

            _quietZoneMode = value;
            OnPropertyChanged(nameof(QuietZoneMode));
        }
    }

    public int QuietZoneModules
    {
        get => _quietZoneModules;
        set
        {
            if (_quietZoneModules == value)
            {
                return;
            }

            _quietZoneModules = value;
            OnPropertyChanged(nameof(QuietZoneModules));
        }
    }

    public bool ShowHumanReadableText
    {
        get => _showHumanReadableText;
        set
        {
            if (_showHumanReadableText == value)
            {
                return;
            }

            _showHumanReadableText = value;
            OnPropertyChanged(nameof(ShowHumanReadableText));
        }
    }

    public BarcodeHumanReadableContentMode HumanReadableContentMode
    {
        get => _humanReadableContentMode;
        set
        {
            if (_humanReadableContentMode == value)
            {
                return;
            }

            _humanReadableContentMode = value;
            OnPropertyChanged(nameof(HumanReadableContentMode));
        }
    }

    /// <summary>
    /// This text is used only when HumanReadableContentMode is CustomText.
    /// </summary>
    public string HumanReadableText
    {
        get => _humanReadableText;
        set
        {
            value ??= string.Empty;

            if (_humanReadableText == value)
            {
                return;
            }

            _humanReadableText = value;
            OnPropertyChanged(nameof(HumanReadableText));
        }
    }

    public BarcodeHumanReadablePosition HumanReadablePosition
    {
        get => _humanReadablePosition;
        set
        {
            if (_humanReadablePosition == value)
            {
                return;
            }

            _humanReadablePosition = value;
            OnPropertyChanged(nameof(HumanReadablePosition));
        }
    }

    public BarcodeHumanReadableFitMode HumanReadableFitMode
    {
        get => _humanReadableFitMode;
        set
        {
            if (_humanReadableFitMode == value)
            {
                return;
            }

            _humanReadableFitMode = value;
            OnPropertyChanged(nameof(HumanReadableFitMode));
        }
    }

    public double HumanReadableGapMm
    {
        get => _humanReadableGapMm;
        set
        {
            if (AreEqual(_humanReadableGapMm, value))
            {
                return;
            }

            _humanReadableGapMm = value;
            OnPropertyChanged(nameof(HumanReadableGapMm));
        }
    }

    public string HumanReadableFontFamily
    {
        get => _humanReadableFontFamily;
        set
        {
            // Blank input falls back to the default family name, and other input is trimmed.
            value = string.IsNullOrWhiteSpace(value)
                ? "Segoe UI"
                : value.Trim();

            // The comparison ignores case, so a change only in letter case is dropped and the old
            // spelling is kept.
            if (string.Equals(
                _humanReadableFontFamily,
                value,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _humanReadableFontFamily = value;
            OnPropertyChanged(nameof(HumanReadableFontFamily));
        }
    }

    public double HumanReadableFontSize
    {
        get => _humanReadableFontSize;
        set
        {
            if (AreEqual(_humanReadableFontSize, value))
            {
                return;
            }

            _humanReadableFontSize = value;
            OnPropertyChanged(nameof(HumanReadableFontSize));
        }
    }

    public bool HumanReadableBold
    {
        get => _humanReadableBold;
        set
        {
            if (_humanReadableBold == value)
            {
                return;
            }

            _humanReadableBold = value;
            OnPropertyChanged(nameof(HumanReadableBold));
        }
    }

    public bool HumanReadableItalic
    {
        get => _humanReadableItalic;
        set
        {
            if (_humanReadableItalic == value)
            {
                return;
            }

            _humanReadableItalic = value;
            OnPropertyChanged(nameof(HumanReadableItalic));
        }
    }

    public bool HumanReadableUnderline
    {
        get => _humanReadableUnderline;
        set
        {
            if (_humanReadableUnderline == value)
            {
                return;
            }

            _humanReadableUnderline = value;
            OnPropertyChanged(nameof(HumanReadableUnderline));
        }
    }

    public TextHorizontalAlignment HumanReadableAlignment
    {
        get => _humanReadableAlignment;
        set
        {
            if (_humanReadableAlignment == value)
            {
                return;
            }

            _humanReadableAlignment = value;
            OnPropertyChanged(nameof(HumanReadableAlignment));
        }
    }

    public double HumanReadableCharacterSpacingMm
    {
        get => _humanReadableCharacterSpacingMm;
        set
        {
            if (AreEqual(_humanReadableCharacterSpacingMm, value))
            {
                return;
            }

            _humanReadableCharacterSpacingMm = value;
            OnPropertyChanged(
                nameof(HumanReadableCharacterSpacingMm));
        }
    }

    public string HumanReadableColor
    {
        get => _humanReadableColor;
        set
        {
            // Null falls back to the default colour string. Because the comparison ignores case,
            // "#ff000000" counts as equal to the stored default.
            value ??= "#FF000000";

            if (string.Equals(
                _humanReadableColor,
                value,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _humanReadableColor = value;
            OnPropertyChanged(nameof(HumanReadableColor));
        }
    }

    public bool ExtendGuardBars
    {
        get => _extendGuardBars;
        set
        {
            if (_extendGuardBars == value)
            {
                return;
            }

            _extendGuardBars = value;
            OnPropertyChanged(nameof(ExtendGuardBars));
        }
    }

    public double GuardBarExtensionMm
    {
        get => _guardBarExtensionMm;
        set
        {
            if (AreEqual(_guardBarExtensionMm, value))
            {
                return;
            }

            _guardBarExtensionMm = value;
            OnPropertyChanged(nameof(GuardBarExtensionMm));
        }
    }

    public double EanLeadingDigitVerticalOffsetMm
    {
        get => _eanLeadingDigitVerticalOffsetMm;
        set
        {
            if (AreEqual(_eanLeadingDigitVerticalOffsetMm, value))
            {
                return;
            }

            _eanLeadingDigitVerticalOffsetMm = value;
            OnPropertyChanged(nameof(EanLeadingDigitVerticalOffsetMm));
        }
    }

    public double EanLeadingDigitGuardGapMm
    {
        get => _eanLeadingDigitGuardGapMm;
        set
        {
            if (AreEqual(_eanLeadingDigitGuardGapMm, value))
            {
                return;
            }

            _eanLeadingDigitGuardGapMm = value;
            OnPropertyChanged(nameof(EanLeadingDigitGuardGapMm));
        }
    }

    public bool IsGs1
    {
        get => _isGs1;
        set
        {
            if (_isGs1 == value)
            {
                return;
            }

            _isGs1 = value;
            OnPropertyChanged(nameof(IsGs1));
        }
    }

    /// <summary>
    /// Notifications fire only when a different list instance is assigned. Adding, removing or
    /// editing items in the current list raises none.
    /// </summary>
    public List<Gs1ElementValueBinding> Gs1ElementBindings
    {
        get => _gs1ElementBindings;
        set
        {
            value ??= new List<Gs1ElementValueBinding>();

            if (ReferenceEquals(_gs1ElementBindings, value))
            {
                return;
            }

            _gs1ElementBindings = value;
            OnPropertyChanged(nameof(Gs1ElementBindings));
            // HasStructuredGs1Data is derived from the list's count, so it is announced together
            // with the new list.
            OnPropertyChanged(nameof(HasStructuredGs1Data));
        }
    }

    /// <summary>
    /// Derived values like this one are left out of JSON serialisation and rebuilt from the element
    /// list.
    /// </summary>
    [JsonIgnore]
    public bool HasStructuredGs1Data =>
        _gs1ElementBindings.Count > 0;

    public BarcodeErrorCorrectionLevel ErrorCorrectionLevel
    {
        get => _errorCorrectionLevel;
        set
        {
            // While a logo is shown on a QR code, any requested level is stored as High; asking
            // for Low in that state still stores High. For other symbologies the requested value
            // is stored even with the logo on.
            var constrainedValue = _showQrLogo
                && _symbology == BarcodeSymbology.QrCode
                    ? BarcodeErrorCorrectionLevel.High
                    : value;

            if (_errorCorrectionLevel == constrainedValue)
            {
                return;
            }

            _errorCorrectionLevel = constrainedValue;
            OnPropertyChanged(nameof(ErrorCorrectionLevel));
        }
    }

    public string CharacterSet
    {
        get => _characterSet;
        set
        {
            // Normalised the same way as the font family: blank becomes the default name, other
            // input is trimmed, and case-only changes are ignored.
            value = string.IsNullOrWhiteSpace(value)
                ? "UTF-8"
                : value.Trim();

            if (string.Equals(
                _characterSet,
                value,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _characterSet = value;
            OnPropertyChanged(nameof(CharacterSet));
        }
    }

    public string ForegroundColor
    {
        get => _foregroundColor;
        set
        {
            value ??= "#FF000000";

            if (string.Equals(
                _foregroundColor,
                value,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _foregroundColor = value;
            OnPropertyChanged(nameof(ForegroundColor));
        }
    }

    public string BackgroundColor
    {
        get => _backgroundColor;
        set
        {
            value ??= "#FFFFFFFF";

            if (string.Equals(
                _backgroundColor,
                value,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _backgroundColor = value;
            OnPropertyChanged(nameof(BackgroundColor));
        }
    }

    public bool ShowQrLogo
    {
        get => _showQrLogo;
        set
        {
            if (_showQrLogo == value)
            {
                return;
            }

            _showQrLogo = value;

            // Turning the logo on raises the level to High and announces ErrorCorrectionLevel
            // before ShowQrLogo. Turning it off leaves the level at High.
            if (_showQrLogo &&
                _errorCorrectionLevel !=
                BarcodeErrorCorrectionLevel.High)
            {
                _errorCorrectionLevel =
                    BarcodeErrorCorrectionLevel.High;

                OnPropertyChanged(
                    nameof(ErrorCorrectionLevel));
            }

            OnPropertyChanged(nameof(ShowQrLogo));
        }
    }

    public string QrLogoFileName
    {
        get => _qrLogoFileName;
        set
        {
            value ??= string.Empty;

            if (_qrLogoFileName == value)
            {
                return;
            }

            _qrLogoFileName = value;
            OnPropertyChanged(nameof(QrLogoFileName));
        }
    }

    public string QrLogoMimeType
    {
        get => _qrLogoMimeType;
        set
        {
            value ??= string.Empty;

            if (string.Equals(
                _qrLogoMimeType,
                value,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _qrLogoMimeType = value;
            OnPropertyChanged(nameof(QrLogoMimeType));
        }
    }

    public string QrLogoDataBase64
    {
        get => _qrLogoDataBase64;
        set
        {
            value ??= string.Empty;

            if (_qrLogoDataBase64 == value)
            {
                return;
            }

            _qrLogoDataBase64 = value;
            OnPropertyChanged(nameof(QrLogoDataBase64));
        }
    }

    public double QrLogoSizePercent
    {
        get => _qrLogoSizePercent;
        set
        {
            // Requests outside 8..20 are pulled to the nearest bound: 5 becomes 8 and 30 becomes
            // 20.
            var clamped = Math.Clamp(
                value,
                8.0d,
                20.0d);

            if (AreEqual(_qrLogoSizePercent, clamped))
            {
                return;
            }

            _qrLogoSizePercent = clamped;
            OnPropertyChanged(nameof(QrLogoSizePercent));
        }
    }

    public bool QrLogoBackgroundEnabled
    {
        get => _qrLogoBackgroundEnabled;
        set
        {
            if (_qrLogoBackgroundEnabled == value)
            {
                return;
            }

            _qrLogoBackgroundEnabled = value;
            OnPropertyChanged(
                nameof(QrLogoBackgroundEnabled));
        }
    }

    /// <summary>
    /// Whitespace-only data counts as no logo. This is independent of ShowQrLogo and is not
    /// serialised.
    /// </summary>
    [JsonIgnore]
    public bool HasQrLogoData =>
        !string.IsNullOrWhiteSpace(QrLogoDataBase64);

    public string GetResolvedData()
    {
        return GetResolvedData(recordContext: null);
    }

    /// <summary>
    /// A GS1 barcode with at least one element always wins. Otherwise a static binding returns
    /// Data, and any other source kind resolves through the binding. The parameterless overload
    /// passes a null record context.
    /// </summary>
    public string GetResolvedData(
        VariableDataRecordContext? recordContext)
    {
        if (IsGs1 && HasStructuredGs1Data)
        {
            return ResolveStructuredGs1EncoderData(recordContext);
        }

        return DataBinding.SourceKind == ValueSourceKind.Static
            ? Data ?? string.Empty
            : DataBinding.ResolveValue(recordContext);
    }

    public string GetHumanReadableText()
    {
        return GetHumanReadableText(recordContext: null);
    }

    /// <summary>
    /// Custom text takes priority even in GS1 mode. Otherwise GS1 data gives the bracketed form,
    /// and everything else gives the encoded data unchanged.
    /// </summary>
    public string GetHumanReadableText(
        VariableDataRecordContext? recordContext)
    {
        if (HumanReadableContentMode ==
            BarcodeHumanReadableContentMode.CustomText)
        {
            return HumanReadableText ?? string.Empty;
        }

        if (IsGs1 && HasStructuredGs1Data)
        {
            return ResolveStructuredGs1BracketedData(recordContext);
        }

        return GetResolvedData(recordContext);
    }

    /// <summary>
    /// Builds the encoded form: each AI is followed directly by its value, with no brackets.
    /// Entries with a blank AI are skipped together with their values.
    /// </summary>
    private string ResolveStructuredGs1EncoderData(
        VariableDataRecordContext? recordContext)
    {
        var builder = new System.Text.StringBuilder();

        for (var index = 0; index < _gs1ElementBindings.Count; index++)
        {
            var element = _gs1ElementBindings[index];
            var ai = element.Ai?.Trim() ?? string.Empty;

            if (ai.Length == 0)
            {
                continue;
            }

            builder.Append(ai);
            builder.Append(
                (element.ValueBinding ??
                    new ObjectValueBinding()).ResolveValue(
                        recordContext));

            // An ASCII group separator (0x1D) marks where a flagged value ends, so a reader does
            // not take the next AI as part of it. It is never added after the last encoded entry in
            // the list. For example, a flagged AI 10 with value AB12 followed by AI 21 with value 7
            // gives 10AB12, then the separator, then 217.
            if (_gs1ElementBindings.Skip(index + 1).Any(next => !string.IsNullOrWhiteSpace(next.Ai)) &&
                element.RequiresSeparatorWhenFollowed)
            {
                builder.Append('\u001D');
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Builds the readable form from the same elements, such as (10)AB12(21)7. No separator is
    /// added, because the brackets already set each AI apart.
    /// </summary>
    private string ResolveStructuredGs1BracketedData(
        VariableDataRecordContext? recordContext)
    {
        var builder = new System.Text.StringBuilder();

        foreach (var element in _gs1ElementBindings)
        {
            var ai = element.Ai?.Trim() ?? string.Empty;
            if (ai.Length == 0)
            {
                continue;
            }

            builder.Append('(');
            builder.Append(ai);
            builder.Append(')');
            builder.Append(
                (element.ValueBinding ??
                    new ObjectValueBinding()).ResolveValue(
                        recordContext));
        }

        return builder.ToString();
    }

    /// <summary>
    /// This tolerance is shared by every double setter in the class, so differences under 0.0001
    /// count as no change.
    /// </summary>
    private static bool AreEqual(double first, double second)
    {
        return Math.Abs(first - second) < 0.0001;
    }
}
