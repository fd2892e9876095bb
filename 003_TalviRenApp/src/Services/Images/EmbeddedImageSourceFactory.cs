/*
 * Turns an image file into the embedded data an ImageObject keeps (file name, MIME type, base64
 * bytes, pixel size and DPI), and turns that base64 data back into a frozen bitmap for drawing.
 * Only PNG and JPEG are accepted, recognised by their leading bytes.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace TalviRen.App.Services.Images;

public sealed record EmbeddedImageData(
    string FileName,
    string MimeType,
    string DataBase64,
    int PixelWidth,
    int PixelHeight,
    double DpiX,
    double DpiY);

public static class EmbeddedImageSourceFactory
{
    public static bool TryReadFile(string path, out EmbeddedImageData? data, out string? errorMessage)
    {
        data = null;
        errorMessage = null;

        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            errorMessage = "The image file could not be read: " + ex.Message;
            return false;
        }

        var mimeType = DetectMimeType(bytes);
        if (mimeType is null)
        {
            errorMessage = "Only PNG and JPEG images are supported.";
            return false;
        }

        BitmapFrame frame;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            frame = decoder.Frames[0];
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException)
        {
            errorMessage = "The image file could not be decoded: " + ex.Message;
            return false;
        }

        data = new EmbeddedImageData(
            Path.GetFileName(path),
            mimeType,
            Convert.ToBase64String(bytes),
            frame.PixelWidth,
            frame.PixelHeight,
            frame.DpiX > 0 ? frame.DpiX : 96d,
            frame.DpiY > 0 ? frame.DpiY : 96d);
        return true;
    }

    /// <summary>
    /// Returns null for empty or undecodable data, so callers draw their placeholder instead.
    /// </summary>
    public static BitmapSource? CreateBitmapSource(string? base64)
    {
        if (string.IsNullOrWhiteSpace(base64))
        {
            return null;
        }

        try
        {
            var bytes = Convert.FromBase64String(base64);
            using var stream = new MemoryStream(bytes, writable: false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or IOException)
        {
            return null;
        }
    }

    private static string? DetectMimeType(byte[] bytes)
    {
        if (bytes.Length >= 8 &&
            bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47 &&
            bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
        {
            return "image/png";
        }

        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return "image/jpeg";
        }

        return null;
    }
}
