/*
 * Provides a sealed exception type that carries a message and can optionally wrap the underlying
 * cause.
 */
namespace TalviRen.BartenderImport.Parsing;

/// <summary>
/// Thrown when input bytes are not a recognizable .btw / .btx document.
/// </summary>
public sealed class BtwProbeException : Exception
{
    public BtwProbeException(string message) : base(message) { }
    /// <summary>
    /// Keeps the lower-level failure as the inner exception, so its details and stack trace stay
    /// reachable.
    /// </summary>
    public BtwProbeException(string message, Exception innerException) : base(message, innerException) { }
}
