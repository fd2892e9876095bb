/*
 * Print quantity is either a fixed number or taken from a field.
 */
namespace TalviRen.Core.Data;

public enum PrintQuantityMode
{
    Fixed,
    Field
}
