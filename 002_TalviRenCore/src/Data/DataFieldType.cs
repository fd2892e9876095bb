/*
 * Value types a data field can have; Unknown is used when none is recorded.
 */
namespace TalviRen.Core.Data;

public enum DataFieldType
{
    Unknown,
    Text,
    Integer,
    Decimal,
    Boolean,
    DateTime
}
