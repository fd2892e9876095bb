/*
 * Stroke patterns for drawn lines: solid, dash, dot, or dash-dot.
 */
namespace TalviRen.Core.Models;

public enum LabelLineStyle
{
    Solid,
    Dash,
    Dot,
    DashDot
}
