/*
 * Holds the content and font settings of one text element, and produces the text drawn for a
 * record. Text mirrors the static value of DataBinding, the same way BarcodeObject couples Data and
 * its binding. Its setters use the same normalise, compare and notify pattern as the other label
 * objects.
 */
using TalviRen.Core.Data;

namespace TalviRen.Core.Models;

public sealed class TextObject : LabelObject
{
    private string _text = string.Empty;
    private ObjectValueBinding _dataBinding = new()
    {
        SourceKind = ValueSourceKind.Static
    };
    private string _fontFamilyName = "Segoe UI";
    private double _fontSize = 12.0d;
    private double _minimumFontSize = 6.0d;

    /// <summary>
    /// A scale of 1 draws the font at its normal width; older files without the value keep it.
    /// </summary>
    private double _horizontalScale = 1.0d;
    private bool _isBold;
    private bool _isItalic;
    private bool _isUnderline;
    private TextHorizontalAlignment _horizontalAlignment = TextHorizontalAlignment.Left;
    private TextVerticalAlignment _verticalAlignment = TextVerticalAlignment.Top;
    private TextWrappingMode _wrapping = TextWrappingMode.Wrap;
    private string _textColor = "#FF000000";
    private TextFitMode _fitMode = TextFitMode.Fixed;

    public string Text
    {
        get => _text;
        set
        {
            // Null is stored as an empty string.
            value ??= string.Empty;

            if (_text == value)
            {
                return;
            }

            _text = value;

            // For a static binding, the new value is written through so the binding's static value
            // keeps matching Text.
            if (_dataBinding.SourceKind == ValueSourceKind.Static)
            {
                _dataBinding.StaticValue = value;
            }

            OnPropertyChanged(nameof(Text));
        }
    }

    public ObjectValueBinding DataBinding
    {
        get => _dataBinding;
        set
        {
            // A null binding is replaced by a new empty one, so DataBinding is never null.
            value ??= new ObjectValueBinding();

            if (ReferenceEquals(_dataBinding, value))
            {
                return;
            }

            _dataBinding = value;

            // Only a static binding with a non-empty static value overwrites _text.
            if (_dataBinding.SourceKind == ValueSourceKind.Static &&
                !string.IsNullOrEmpty(_dataBinding.StaticValue))
            {
                _text = _dataBinding.StaticValue;
            }

            OnPropertyChanged(nameof(DataBinding));
            OnPropertyChanged(nameof(Text));
        }
    }

    public string FontFamilyName
    {
        get => _fontFamilyName;
        set
        {
            // Blank input falls back to the default family name, and other input is trimmed.
            value = string.IsNullOrWhiteSpace(value)
                ? "Segoe UI"
                : value.Trim();

            if (string.Equals(
                _fontFamilyName,
                value,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _fontFamilyName = value;
            OnPropertyChanged(nameof(FontFamilyName));
        }
    }

    public double FontSize
    {
        get => _fontSize;
        set
        {
            if (AreNearlyEqual(_fontSize, value))
            {
                return;
            }

            _fontSize = value;
            OnPropertyChanged(nameof(FontSize));
        }
    }
    public double MinimumFontSize
    {
        get => _minimumFontSize;
        set
        {
            if (AreNearlyEqual(_minimumFontSize, value))
            {
                return;
            }

            _minimumFontSize = value;
            OnPropertyChanged(nameof(MinimumFontSize));
        }
    }
    public double HorizontalScale
    {
        get => _horizontalScale;
        set
        {
            if (AreNearlyEqual(_horizontalScale, value))
            {
                return;
            }

            _horizontalScale = value;
            OnPropertyChanged(nameof(HorizontalScale));
        }
    }
    public bool IsBold
    {
        get => _isBold;
        set
        {
            if (_isBold == value)
            {
                return;
            }

            _isBold = value;
            OnPropertyChanged(nameof(IsBold));
        }
    }
    public bool IsItalic
    {
        get => _isItalic;
        set
        {
            if (_isItalic == value)
            {
                return;
            }

            _isItalic = value;
            OnPropertyChanged(nameof(IsItalic));
        }
    }
    public bool IsUnderline
    {
        get => _isUnderline;
        set
        {
            if (_isUnderline == value)
            {
                return;
            }

            _isUnderline = value;
            OnPropertyChanged(nameof(IsUnderline));
        }
    }
    public TextHorizontalAlignment HorizontalAlignment
    {
        get => _horizontalAlignment;
        set
        {
            if (_horizontalAlignment == value)
            {
                return;
            }

            _horizontalAlignment = value;
            OnPropertyChanged(nameof(HorizontalAlignment));
        }
    }
    public TextVerticalAlignment VerticalAlignment
    {
        get => _verticalAlignment;
        set
        {
            if (_verticalAlignment == value)
            {
                return;
            }

            _verticalAlignment = value;
            OnPropertyChanged(nameof(VerticalAlignment));
        }
    }
    public TextWrappingMode Wrapping
    {
        get => _wrapping;
        set
        {
            if (_wrapping == value)
            {
                return;
            }

            _wrapping = value;
            OnPropertyChanged(nameof(Wrapping));
        }
    }
    public string TextColor
    {
        get => _textColor;
        set
        {
            // Null falls back to the initial colour string.
            value ??= "#FF000000";

            // Colour strings are compared ignoring case, so a change only in letter case is
            // dropped and the old spelling is kept.
            if (string.Equals(
                _textColor,
                value,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            _textColor = value;
            OnPropertyChanged(nameof(TextColor));
        }
    }
    public TextFitMode FitMode
    {
        get => _fitMode;
        set
        {
            if (_fitMode == value)
            {
                return;
            }

            _fitMode = value;
            OnPropertyChanged(nameof(FitMode));
        }
    }
    /// <summary>
    /// A static binding returns Text; any other source kind resolves through the binding. A null
    /// record context means design time.
    /// </summary>
    public string GetResolvedText(
        VariableDataRecordContext? recordContext)
    {
        return DataBinding.SourceKind == ValueSourceKind.Static
            ? Text ?? string.Empty
            : DataBinding.ResolveValue(recordContext);
    }
}
