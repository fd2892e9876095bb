/*
 * The follow-up the data source manager window asks its caller to run after it closes with true.
 * None is what a window closed without choosing an action leaves.
 */
namespace TalviRen.App.Views.Windows;

internal enum DataSourceManagerAction
{
    None = 0,
    Refresh,
    ChangeSource,
    EditData,
    MapFields
}
