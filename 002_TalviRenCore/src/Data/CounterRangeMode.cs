/*
 * How a counter's range ends: by print job quantity or by an end value.
 */
namespace TalviRen.Core.Data;

public enum CounterRangeMode
{
    PrintJobQuantity,
    EndValue
}
