/*
 * Stores a grid of dark and light modules as one flat row-major array and answers per-module
 * queries by coordinate. The constructor requires positive dimensions and an array length of
 * exactly width times height, so every in-range coordinate maps to a real element.
 */
namespace TalviRen.Barcode;

/// <summary>
/// Represents encoded linear or two-dimensional barcode data as a binary module matrix.
/// </summary>
public sealed class BarcodeMatrix
{
    private readonly bool[] _modules;

    /// <summary>
    /// Initializes a new instance of the <see cref="BarcodeMatrix"/> class.
    /// </summary>
    /// <param name="width">The width in modules.</param>
    /// <param name="height">The height in modules.</param>
    /// <param name="modules">The module data in row-major order (<see langword="true"/> = dark, <see langword="false"/> = light).</param>
    public BarcodeMatrix(int width, int height, bool[] modules)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        ArgumentNullException.ThrowIfNull(modules);

        // For example, a 21 by 21 grid needs exactly 441 entries, and an array of 440 or 442 is
        // rejected.
        if (modules.Length != width * height)
        {
            throw new ArgumentException(
                "The module array length does not match the matrix dimensions.",
                nameof(modules));
        }

        Width = width;
        Height = height;
        // The caller's array is kept by reference, not copied, so later writes to it by the caller
        // change what IsDark reports.
        _modules = modules;
    }

    /// <summary>
    /// Gets the width in modules.
    /// </summary>
    public int Width { get; }

    /// <summary>
    /// Gets the height in modules.
    /// </summary>
    public int Height { get; }

    /// <summary>
    /// Gets a value indicating whether the module at the specified zero-based coordinates is dark.
    /// </summary>
    public bool IsDark(int x, int y)
    {
        // Each axis is checked on its own because the flat index alone would accept wrapped
        // coordinates. With Width 3, the point (3, 0) gives index 3, which is really (0, 1).
        if (x < 0 || x >= Width)
        {
            throw new ArgumentOutOfRangeException(nameof(x));
        }

        if (y < 0 || y >= Height)
        {
            throw new ArgumentOutOfRangeException(nameof(y));
        }

        // This is a row-major lookup: with Width 3, the module at x 2, y 1 is element 1 * 3 + 2 =
        // 5.
        return _modules[y * Width + x];
    }
}
