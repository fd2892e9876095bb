/*
 * Physical paper size and orientation; PaperGeometry swaps width and height for landscape when
 * measuring the design area.
 */
namespace TalviRen.Core.Configuration;

public class PaperSettings
{

    public string Name { get; set; } = "User Defined";

    public double Width { get; set; } = 100.0;

    public double Height { get; set; } = 50.0;

    public PaperOrientation Orientation { get; set; } = PaperOrientation.Portrait;

    public bool IsUserDefined { get; set; } = true;
}
