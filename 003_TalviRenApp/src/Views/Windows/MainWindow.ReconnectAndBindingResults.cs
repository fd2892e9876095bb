/*
 * Declares two private immutable records nested in the main window. One captures a document's
 * data-source state so that a reconnect can be compared against it. The other carries the outcome
 * of resolving a BarTender label's data bindings. Being positional records, both compare by value
 * and expose init-only properties.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TalviRen.App.Services.Data;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;
using TalviRen.Core.Documents;
using TalviRen.Core.Data;
using TalviRen.BartenderImport.Models;
using TalviRen.Core.Printing;
using System.Windows.Controls.Primitives;

namespace TalviRen.App.Views.Windows;

/// <summary>
/// メイン画面。
/// 起動オーバーレイの表示・非表示と各レイアウトコマンドを管理する。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the target document, its previous source (null when there was none), per-binding
    /// snapshots, a map from each old field name to a list of strings, and the flag named
    /// WasModified.
    /// </summary>
    private sealed record DataSourceReconnectContext(
        LabelDocument Document,
        DataSourceDefinition? PreviousSource,
        IReadOnlyList<DataBindingSnapshot> BindingSnapshots,
        IReadOnlyDictionary<string, IReadOnlyList<string>> OldFieldUsage,
        bool WasModified);

    /// <summary>
    /// Groups the resolved data source with string-to-string field and preview maps, the nullable
    /// original source path, whether it was relinked, the fields left unresolved and the total row
    /// count.
    /// </summary>
    private sealed record BarTenderDataBindingResolution(
        DataSourceDefinition DataSource,
        IReadOnlyDictionary<string, string> FieldMap,
        IReadOnlyDictionary<string, string> PreviewValues,
        string? OriginalSourcePath,
        bool WasRelinked,
        IReadOnlyList<string> UnresolvedFields,
        int TotalDataRowCount);
}
