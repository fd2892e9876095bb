/*
 * Declares part of MainWindow: a private immutable record that carries the result of checking an
 * imported BarTender template for compatibility.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using TalviRen.App.Services.Localization;
using TalviRen.App.Services.Printing;
using TalviRen.App.Services.Settings;
using TalviRen.App.ViewModels;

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
}
