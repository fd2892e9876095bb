/*
 * Counter advance modes; advancing once per physical label is the only one.
 */
namespace TalviRen.Core.Data;

public enum CounterAdvanceMode
{
    PerPhysicalLabel
}
