/*
 * Carries one encoding outcome as either a module matrix or an error message. The private
 * constructor means instances come only from Success and Failure, and IsSuccess is computed from
 * both fields rather than stored.
 */
namespace TalviRen.Barcode;

/// <summary>
/// Represents the result of encoding barcode data into a renderable matrix.
/// </summary>
public sealed class BarcodeEncodingResult
{
    private BarcodeEncodingResult(
        BarcodeMatrix? matrix,
        string? errorMessage)
    {
        Matrix = matrix;
        ErrorMessage = errorMessage;
    }

    /// <summary>
    /// Gets a value indicating whether the barcode was encoded successfully.
    /// </summary>
    public bool IsSuccess => Matrix is not null && string.IsNullOrWhiteSpace(ErrorMessage);

    /// <summary>
    /// Gets the encoded barcode matrix when encoding succeeded.
    /// </summary>
    public BarcodeMatrix? Matrix { get; }

    /// <summary>
    /// Gets the encoding error message when encoding failed.
    /// </summary>
    public string? ErrorMessage { get; }

    /// <summary>
    /// Creates a successful encoding result.
    /// </summary>
    /// <param name="matrix">The encoded barcode matrix.</param>
    /// <returns>The successful result.</returns>
    public static BarcodeEncodingResult Success(BarcodeMatrix matrix)
    {
        // There is no null check here, so a null matrix would give a result whose IsSuccess is
        // false and whose ErrorMessage is also null.
        return new BarcodeEncodingResult(matrix, null);
    }

    /// <summary>
    /// Creates a failed encoding result.
    /// </summary>
    /// <param name="errorMessage">The error message describing why encoding failed.</param>
    /// <returns>The failed result.</returns>
    public static BarcodeEncodingResult Failure(string errorMessage)
    {
        // A blank message is replaced by a generic one and any other is trimmed, so a failed
        // result always has non-empty ErrorMessage text. For example, "  Bad check digit " becomes
        // "Bad check digit".
        return new BarcodeEncodingResult(
            matrix: null,
            errorMessage: string.IsNullOrWhiteSpace(errorMessage)
                ? "The barcode data is invalid."
                : errorMessage.Trim());
    }
}
