/*
 * Holds an embedded image element: the image data as base64 text with its file name and MIME type,
 * its pixel size and resolution, how it fills the object's box, and its opacity. The physical size
 * and aspect ratio of the source are derived from the pixel size and resolution and are not
 * stored. Its setters use the same normalise, compare and notify pattern as the other label
 * objects; a change to the data, pixels or resolution also announces the derived values.
 */
using System.Text.Json.Serialization;

namespace TalviRen.Core.Models;

public sealed class ImageObject : LabelObject
{
    private const double DefaultDpi = 96.0d;
    private const double MillimetersPerInch = 25.4d;

    private string _fileName = string.Empty;
    private string _mimeType = string.Empty;
    private string _imageDataBase64 = string.Empty;
    private int _pixelWidth;
    private int _pixelHeight;
    private double _dpiX = DefaultDpi;
    private double _dpiY = DefaultDpi;
    private ImageContentMode _contentMode = ImageContentMode.Fit;
    private bool _lockAspectRatio = true;

    /// <summary>
    /// Opacity is a fraction from 0 to 1; older files without the value open fully opaque.
    /// </summary>
    private double _opacity = 1.0d;

    public string FileName
    {
        get => _fileName;
        set
        {
            // Null is stored as an empty string.
            value ??= string.Empty;

            if (_fileName == value)
            {
                return;
            }

            _fileName = value;
            OnPropertyChanged(nameof(FileName));
        }
    }
    public string MimeType
    {
        get => _mimeType;
        set
        {
            // Null is stored as an empty string.
            value ??= string.Empty;

            if (_mimeType == value)
            {
                return;
            }

            _mimeType = value;
            OnPropertyChanged(nameof(MimeType));
        }
    }
    public string ImageDataBase64
    {
        get => _imageDataBase64;
        set
        {
            // Null is stored as an empty string.
            value ??= string.Empty;

            if (_imageDataBase64 == value)
            {
                return;
            }

            _imageDataBase64 = value;
            OnPropertyChanged(nameof(ImageDataBase64));
            OnPropertyChanged(nameof(HasImageData));
        }
    }
    public int PixelWidth
    {
        get => _pixelWidth;
        set
        {
            if (_pixelWidth == value)
            {
                return;
            }

            _pixelWidth = value;
            OnPropertyChanged(nameof(PixelWidth));
            OnPropertyChanged(nameof(SourcePhysicalWidthMm));
            OnPropertyChanged(nameof(SourceAspectRatio));
        }
    }
    public int PixelHeight
    {
        get => _pixelHeight;
        set
        {
            if (_pixelHeight == value)
            {
                return;
            }

            _pixelHeight = value;
            OnPropertyChanged(nameof(PixelHeight));
            OnPropertyChanged(nameof(SourcePhysicalHeightMm));
            OnPropertyChanged(nameof(SourceAspectRatio));
        }
    }
    public double DpiX
    {
        get => _dpiX;
        set
        {
            if (AreNearlyEqual(_dpiX, value))
            {
                return;
            }

            _dpiX = value;
            OnPropertyChanged(nameof(DpiX));
            OnPropertyChanged(nameof(SourcePhysicalWidthMm));
            OnPropertyChanged(nameof(SourceAspectRatio));
        }
    }
    public double DpiY
    {
        get => _dpiY;
        set
        {
            if (AreNearlyEqual(_dpiY, value))
            {
                return;
            }

            _dpiY = value;
            OnPropertyChanged(nameof(DpiY));
            OnPropertyChanged(nameof(SourcePhysicalHeightMm));
            OnPropertyChanged(nameof(SourceAspectRatio));
        }
    }
    public ImageContentMode ContentMode
    {
        get => _contentMode;
        set
        {
            if (_contentMode == value)
            {
                return;
            }

            _contentMode = value;
            OnPropertyChanged(nameof(ContentMode));
        }
    }
    public bool LockAspectRatio
    {
        get => _lockAspectRatio;
        set
        {
            if (_lockAspectRatio == value)
            {
                return;
            }

            _lockAspectRatio = value;
            OnPropertyChanged(nameof(LockAspectRatio));
        }
    }
    public double Opacity
    {
        get => _opacity;
        set
        {
            // Opacity is clamped to 0..1 before the comparison.
            var clamped = Math.Clamp(
                value,
                0.0d,
                1.0d);

            if (AreNearlyEqual(_opacity, clamped))
            {
                return;
            }

            _opacity = clamped;
            OnPropertyChanged(nameof(Opacity));
        }
    }

    /// <summary>
    /// Whitespace-only data counts as no image. This is not serialised.
    /// </summary>
    [JsonIgnore]
    public bool HasImageData =>
        !string.IsNullOrWhiteSpace(ImageDataBase64);

    /// <summary>
    /// Width of the source at its own resolution, e.g. 300 px at 96 DPI gives 79.375 mm. A missing
    /// resolution counts as 96 DPI, and no pixels give 0.
    /// </summary>
    [JsonIgnore]
    public double SourcePhysicalWidthMm =>
        ToMillimeters(PixelWidth, DpiX);

    [JsonIgnore]
    public double SourcePhysicalHeightMm =>
        ToMillimeters(PixelHeight, DpiY);

    /// <summary>
    /// Physical width divided by physical height; 0 when either is 0.
    /// </summary>
    [JsonIgnore]
    public double SourceAspectRatio
    {
        get
        {
            var width = SourcePhysicalWidthMm;
            var height = SourcePhysicalHeightMm;

            return width > 0.0d && height > 0.0d
                ? width / height
                : 0.0d;
        }
    }

    private static double ToMillimeters(int pixels, double dpi)
    {
        if (pixels <= 0)
        {
            return 0.0d;
        }

        var effectiveDpi = double.IsFinite(dpi) && dpi > 0.0d
            ? dpi
            : DefaultDpi;

        return pixels / effectiveDpi * MillimetersPerInch;
    }
}
