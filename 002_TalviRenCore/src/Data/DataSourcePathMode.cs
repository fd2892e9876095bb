/*
 * Whether a data source path is absolute or relative to the document.
 */
namespace TalviRen.Core.Data;

public enum DataSourcePathMode
{
    Absolute = 0,
    RelativeToDocument = 1
}
