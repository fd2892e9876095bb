/*
 * Declares part of MainWindow: two private immutable records that carry the results of checking an
 * imported BarTender template for compatibility and of relinking its data bindings.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using TalviRen.App.Services.Barcode;
using TalviRen.App.Services.BarTender;
using TalviRen.App.Services.ErrorHandling;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;
using TalviRen.App.Services.Project;
using TalviRen.App.Services.Project.Migrations;
using TalviRen.App.Services.Settings;
using TalviRen.App.ViewModels;
using TalviRen.Core.Domain;

namespace TalviRen.App.Views.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Groups font substitutions, warnings and the counts of skipped text and barcode objects.
    /// Record equality compares the dictionary and list by reference, not by content.
    /// </summary>
    private sealed record BarTenderCompatibilityAssessment(
        IReadOnlyDictionary<string, string> FontSubstitutions,
        IReadOnlyList<string> Warnings,
        int SkippedTextObjects,
        int SkippedBarcodeObjects);

    /// <summary>
    /// Combines the resolved data source, field and preview maps, the original source path, the
    /// relink flag, any unresolved fields and the total row count.
    /// </summary>
    private sealed record BarTenderDataBindingResolution(
        Core.Data.DataSourceDefinition DataSource,
        IReadOnlyDictionary<string, string> FieldMap,
        IReadOnlyDictionary<string, string> PreviewValues,
        string OriginalSourcePath,
        bool WasRelinked,
        IReadOnlyList<string> UnresolvedFields,
        int TotalDataRowCount);
}
