/*
 * Line styles for a printed label outline: solid or dashed.
 */
namespace TalviRen.Core.Configuration;

public enum OutlineLineStyle
{
    Solid,
    Dash
}
