/*
 * Field value formats; Custom is forced whenever a token carries its own format.
 */
namespace TalviRen.Core.Data;

public enum DataValueFormatKind
{
    General = 0,
    Automatic = 1,
    Number = 2,
    Number2 = 3,
    Date = 4,
    DateTime = 5,
    Custom = 6
}
