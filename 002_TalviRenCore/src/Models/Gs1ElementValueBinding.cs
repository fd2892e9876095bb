/*
 * Pairs a GS1 application identifier with the binding that supplies its value, plus a flag asking
 * for a separator when another element follows. BarcodeObject reads these entries in list order.
 */
namespace TalviRen.Core.Models;

public sealed class Gs1ElementValueBinding
{
    public string Ai { get; set; } = string.Empty;

    public ObjectValueBinding ValueBinding { get; set; } = new();

    public bool RequiresSeparatorWhenFollowed { get; set; }

    /// <summary>
    /// Makes a deep copy by cloning the value binding. A null AI or binding is replaced by an empty
    /// one rather than copied as null.
    /// </summary>
    public Gs1ElementValueBinding Clone()
    {
        return new Gs1ElementValueBinding
        {
            Ai = Ai ?? string.Empty,
            RequiresSeparatorWhenFollowed = RequiresSeparatorWhenFollowed,
            ValueBinding = (ValueBinding ?? new ObjectValueBinding()).Clone()
        };
    }
}
