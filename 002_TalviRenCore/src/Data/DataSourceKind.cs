/*
 * Data source kinds, each pinned to an explicit number that reordering the members cannot change.
 */
namespace TalviRen.Core.Data;

public enum DataSourceKind
{
    Excel = 0,
    Csv = 1,
    Text = 2,
    Access = 3,
    SqlServer = 4
}
