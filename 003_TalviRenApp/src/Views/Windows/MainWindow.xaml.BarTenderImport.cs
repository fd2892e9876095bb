/*
 * Converts a parsed label design into editor objects and document settings. Text elements become
 * TextObjects sized by WPF text measurement and clipped to the template.
 * AnalyzeBarTenderCompatibility builds a map from missing fonts to one installed fallback and
 * gathers localized warnings; CreateTextObjectFromBarTender reads that map through
 * ResolveImportedFontFamilyName, so the assessment has to exist before text objects are built.
 * ResolveBarTenderDataBinding finds the delimited data file the design refers to, asking the user
 * when needed, and maps barcode field names onto the file's columns from a short preview. While
 * its modal dialogs are open it hides the import overlay and wait cursor, and restores both
 * afterwards.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Input;
using TalviRen.App.Services.Importing;
using TalviRen.App.Services.Localization;
using TalviRen.App.Views.Dialogs;
using TalviRen.Core.Data;
using TalviRen.Core.Documents;
using TalviRen.Core.Models;
using BarTenderImportModels = TalviRen.BartenderImport.Models;
using DrawingImage = System.Drawing.Image;
using DrawingFontStyle = System.Drawing.FontStyle;

namespace TalviRen.App.Views.Windows;

public partial class MainWindow
{
    /// <summary>
    /// Positions are source mils converted to millimetres plus a fixed origin offset, then clamped
    /// and clipped to the template. The box is shrunk, never moved, and keeps at least 1 mm.
    /// Example: x = 95 mm, measured width 10 mm, template width 100 mm gives width 5 mm. If x is
    /// 99.5 mm, the width is 1 mm, so the box still reaches past the edge.
    /// </summary>
    private static TextObject CreateTextObjectFromBarTender(BarTenderImportModels.BtwTextElement source, IReadOnlyDictionary<string, string> fontSubstitutions, double templateWidthMm, double templateHeightMm, int zIndex)
    {
        var x = source.XMils * MillimetersPerMil + Btw2016TextOriginOffsetXMm;
        var y = source.YMils * MillimetersPerMil + Btw2016TextOriginOffsetYMm;
        var importedFontFamilyName = ResolveImportedFontFamilyName(source.FontFamilyName, fontSubstitutions);
        // Measures with the substituted family name, so the size matches the font that will
        // actually render.
        var measured = MeasureImportedText(source, importedFontFamilyName);
        // A fixed width from the source wins only when it is flagged and positive; otherwise the
        // measured width is used.
        var width = source.HasFixedWidth && source.FixedWidthMils > 0 ? source.FixedWidthMils * MillimetersPerMil : measured.Width;
        // Height is the larger of measured height plus 1.2 mm and 1.15 times the em size in
        // millimetres. For a 10 pt font, 10 × 25.4 / 72 ≈ 3.53 mm, × 1.15 ≈ 4.06 mm.
        var height = Math.Max(measured.Height + 1.2, source.FontSizePoints * 25.4d / 72d * 1.15d);
        // Negative coordinates are pulled to zero before clipping, so the template-minus-position
        // arithmetic below starts from an on-template origin.
        x = Math.Max(0d, x);
        y = Math.Max(0d, y);
        if (x + width > templateWidthMm)
        {
            width = Math.Max(1d, templateWidthMm - x);
        }

        if (y + height > templateHeightMm)
        {
            height = Math.Max(1d, templateHeightMm - y);
        }

        // Both bindings carry the element text as static, preview and fallback value; only the
        // source kind differs. The document-level counter settings are set separately by
        // ConfigureImportedCounter.
        var binding = source.IsSerializationCounter
            ? new ObjectValueBinding
            {
                SourceKind = ValueSourceKind.Counter,
                StaticValue = source.Text,
                PreviewValue = source.Text,
                FallbackValue = source.Text
            }
            : new ObjectValueBinding
            {
                SourceKind = ValueSourceKind.Static,
                StaticValue = source.Text,
                PreviewValue = source.Text,
                FallbackValue = source.Text
            };

        // Rotation, middle vertical alignment, no wrapping and no fit mode are always imposed.
        // Unknown source alignments become Left. MinimumFontSize never exceeds the source size: a
        // 4 pt source gives 4, and 12 pt gives 6.
        return new TextObject
        {
            Name = source.Name,
            Text = source.Text,
            X = x,
            Y = y,
            Width = width,
            Height = height,
            Rotation = 0,
            ZIndex = zIndex,
            IsLocked = false,
            IsVisible = true,
            DataBinding = binding,
            FontFamilyName = importedFontFamilyName,
            FontSize = source.FontSizePoints,
            HorizontalScale = NormalizeImportedHorizontalScale(source.HorizontalScale),
            IsBold = source.IsBold,
            IsItalic = source.IsItalic,
            IsUnderline = source.IsUnderline,
            HorizontalAlignment = source.HorizontalAlignment switch
            {
                BarTenderImportModels.BtwTextHorizontalAlignment.Center => TextHorizontalAlignment.Center,
                BarTenderImportModels.BtwTextHorizontalAlignment.Right => TextHorizontalAlignment.Right,
                _ => TextHorizontalAlignment.Left
            },
            VerticalAlignment = TextVerticalAlignment.Center,
            Wrapping = TextWrappingMode.NoWrap,
            FitMode = TextFitMode.Fixed,
            MinimumFontSize = Math.Min(6d, source.FontSizePoints),
            TextColor = "#FF000000"
        };
    }

    /// <summary>
    /// Builds a FormattedText in device-independent pixels and converts the result to millimetres.
    /// It returns (width, height), each at least 1 mm.
    /// </summary>
    private static (double Width, double Height) MeasureImportedText(BarTenderImportModels.BtwTextElement source, string resolvedFontFamilyName)
    {
        // Null text is treated as empty. Empty text is then measured as a single space, so the
        // result still has one line's height.
        var text = source.Text ?? string.Empty;
        System.Windows.Media.FontFamily family;
        try
        {
            // A family name the constructor rejects with ArgumentException falls back to Arial for
            // measurement only; the object keeps the resolved name.
            family = new System.Windows.Media.FontFamily(resolvedFontFamilyName);
        }
        catch (ArgumentException)
        {
            family = new System.Windows.Media.FontFamily("Arial");
        }

        var typeface = new System.Windows.Media.Typeface(
            family,
            source.IsItalic ? FontStyles.Italic : FontStyles.Normal,
            source.IsBold ? FontWeights.Bold : FontWeights.Normal,
            FontStretches.Normal);
        // Font size is floored at 1 point before conversion to DIPs, and pixels-per-DIP is fixed
        // at 1.
        var formatted = new System.Windows.Media.FormattedText(
            string.IsNullOrEmpty(text) ? " " : text,
            CultureInfo.CurrentUICulture,
            System.Windows.FlowDirection.LeftToRight,
            typeface,
            Math.Max(1d, source.FontSizePoints) * DipsPerPoint,
            System.Windows.Media.Brushes.Black,
            1d);
        // The width is multiplied by the same normalized horizontal scale the object is given in
        // CreateTextObjectFromBarTender, then padded by 0.8 mm.
        var horizontalScale = NormalizeImportedHorizontalScale(source.HorizontalScale);
        return (
            Math.Max(1d, formatted.WidthIncludingTrailingWhitespace * horizontalScale * MillimetersPerDip + 0.8),
            Math.Max(1d, formatted.Height * MillimetersPerDip));
    }

    /// <summary>
    /// NaN and infinities become 1; finite values are clamped to 0.1–4. For example, 0 becomes 0.1
    /// and 5 becomes 4.
    /// </summary>
    private static double NormalizeImportedHorizontalScale(double value)
        => !double.IsFinite(value) ? 1d : Math.Clamp(value, 0.1d, 4d);

    /// <summary>
    /// Produces the font substitution map and the warning list used by the rest of the import.
    /// Message language follows the current UI language.
    /// </summary>
    private static BarTenderCompatibilityAssessment AnalyzeBarTenderCompatibility(BarTenderImportModels.BtwTextImportResult import)
    {
        var isVietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
        var fontSubstitutions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var warnings = new List<string>();
        var installedFonts = GetInstalledFontFamilyNames();
        var fallbackFont = SelectFallbackFont(installedFonts);
        // Collects fonts from text objects and from barcodes that show human-readable text. Blank
        // names are dropped and duplicates removed case-insensitively.
        var requestedFonts = import.TextObjects
            .Select(x => x.FontFamilyName)
            .Concat(import.BarcodeObjects
                .Where(x => x.ShowHumanReadableText)
                .Select(x => x.HumanReadableFontFamily))
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // When font enumeration returns nothing, no substitutions are made. Requested fonts are
        // kept as they are instead of all being mapped to the fallback.
        if (installedFonts.Count > 0)
        {
            foreach (var requestedFont in requestedFonts)
            {
                if (!IsInstalledFont(requestedFont, installedFonts))
                {
                    // The case-insensitive dictionary lets ResolveImportedFontFamilyName match the
                    // source name in any casing.
                    fontSubstitutions[requestedFont] = fallbackFont;
                }
            }
        }

        // Skipped count is the detected count minus the converted count, floored at zero. For
        // example, 7 detected and 5 converted gives a warning for 2.
        var skippedTextCount = Math.Max(0, import.Probe.TextObjectCount - import.TextObjects.Count);
        var skippedBarcodeCount = Math.Max(0, import.Probe.BarcodeObjectCount - import.BarcodeObjects.Count);

        if (skippedTextCount > 0)
        {
            warnings.Add(isVietnamese
                ? $"Có {skippedTextCount} Text object được phát hiện nhưng chưa chuyển đổi được."
                : $"{skippedTextCount} detected Text object(s) could not be converted.");
        }

        if (skippedBarcodeCount > 0)
        {
            warnings.Add(isVietnamese
                ? $"Có {skippedBarcodeCount} Barcode object được phát hiện nhưng chưa chuyển đổi được."
                : $"{skippedBarcodeCount} detected Barcode object(s) could not be converted.");
        }

        if (import.Probe.DataEntryFormCount > 0)
        {
            warnings.Add(isVietnamese
                ? $"Tệp có {import.Probe.DataEntryFormCount} Data Entry Form. S28.7 chưa chuyển Data Entry Form sang TalviRen."
                : $"The file contains {import.Probe.DataEntryFormCount} Data Entry Form(s). S28.7 does not convert Data Entry Forms yet.");
        }

        // One warning per data source whose type is not TextFile. ResolveBarTenderDataBinding only
        // ever links the first TextFile source.
        foreach (var database in import.Probe.Databases.Where(x => !x.ConnectionType.Equals("TextFile", StringComparison.OrdinalIgnoreCase)))
        {
            warnings.Add(isVietnamese
                ? $"Nguồn dữ liệu BarTender loại '{ValueOrDash(database.ConnectionType)}' chưa được tự động liên kết trong S28.7."
                : $"BarTender data source type '{ValueOrDash(database.ConnectionType)}' is not automatically linked by S28.7.");
        }

        // Warns only when a version string is present and contains neither listed release string;
        // a blank version produces no warning.
        if (!string.IsNullOrWhiteSpace(import.Probe.ApplicationVersion)
            && !import.Probe.ApplicationVersion.Contains("2016 R3", StringComparison.OrdinalIgnoreCase)
            && !import.Probe.ApplicationVersion.Contains("2016 R7", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add(isVietnamese
                ? $"Phiên bản {import.Probe.ApplicationVersion} chưa nằm trong bộ fixture hồi quy S28.7; hãy kiểm tra kỹ bố cục sau khi nhập."
                : $"{import.Probe.ApplicationVersion} is outside the S28.7 regression fixtures; verify the imported layout carefully.");
        }

        return new BarTenderCompatibilityAssessment(
            fontSubstitutions,
            warnings,
            skippedTextCount,
            skippedBarcodeCount);
    }

    /// <summary>
    /// Adds each family's Source name and every localized family name, trimmed, so a requested font
    /// matches under any of them. If enumeration throws, the names gathered so far are returned,
    /// possibly none.
    /// </summary>
    private static HashSet<string> GetInstalledFontFamilyNames()
    {
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var family in System.Windows.Media.Fonts.SystemFontFamilies)
            {
                if (!string.IsNullOrWhiteSpace(family.Source))
                {
                    result.Add(family.Source.Trim());
                }

                foreach (var familyName in family.FamilyNames.Values)
                {
                    if (!string.IsNullOrWhiteSpace(familyName))
                    {
                        result.Add(familyName.Trim());
                    }
                }
            }
        }
        catch
        {
            // Font enumeration failures are ignored.
        }

        return result;
    }

    /// <summary>
    /// Tries the whole trimmed name first, then treats it as a comma-separated list that matches if
    /// any entry is installed. For example, "Foo, Arial" matches when Arial is present.
    /// </summary>
    private static bool IsInstalledFont(string requestedFont, IReadOnlySet<string> installedFonts)
    {
        var value = requestedFont.Trim();
        if (installedFonts.Contains(value))
        {
            return true;
        }

        var parts = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return parts.Any(installedFonts.Contains);
    }

    /// <summary>
    /// Picks the first installed font from a fixed preference list, then any installed font, then
    /// Arial when the set is empty. HashSet order is unspecified, so the second choice is
    /// arbitrary.
    /// </summary>
    private static string SelectFallbackFont(IReadOnlySet<string> installedFonts)
    {
        foreach (var preferred in new[] { "Arial", "Segoe UI", "Tahoma" })
        {
            if (installedFonts.Contains(preferred))
            {
                return preferred;
            }
        }

        return installedFonts.FirstOrDefault() ?? "Arial";
    }

    /// <summary>
    /// Blank names become Arial. Names in the substitution map become the fallback, and all others
    /// pass through unchanged. The lookup uses the untrimmed source name, matching the keys added
    /// in AnalyzeBarTenderCompatibility.
    /// </summary>
    private static string ResolveImportedFontFamilyName(string requestedFont, IReadOnlyDictionary<string, string> substitutions)
        => string.IsNullOrWhiteSpace(requestedFont)
            ? "Arial"
            : substitutions.TryGetValue(requestedFont, out var resolved) ? resolved : requestedFont;

    /// <summary>
    /// Replaces any existing document counter. The start value is parsed from the element text as
    /// an invariant integer: "0042" gives 42, and unparsable text such as "A1" gives 1. EndValue
    /// equals the start value, but the range mode is infinite.
    /// </summary>
    private static void ConfigureImportedCounter(LabelDocument document, BarTenderImportModels.BtwTextElement source)
    {
        var start = long.TryParse(source.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedStart) ? parsedStart : 1L;
        document.VariableData.Counter = new CounterDefinition
        {
            IsEnabled = true,
            StartValue = start,
            Step = 1,
            Padding = 0,
            Prefix = string.Empty,
            Suffix = string.Empty,
            RangeMode = CounterRangeMode.PrintJobQuantity,
            EndValue = start,
            ContinueFromNextValue = false,
            AdvanceMode = CounterAdvanceMode.PerPhysicalLabel,
            VariableName = "Counter"
        };
    }

    /// <summary>
    /// Returns null when there is no TextFile source, no field-bound barcode, the user cancels the
    /// file dialog, or reading the file fails. Otherwise it returns the data source, field map,
    /// first-row preview and row count.
    /// </summary>
    private BarTenderDataBindingResolution? ResolveBarTenderDataBinding(BarTenderImportModels.BtwTextImportResult import)
    {
        // Only the first TextFile source is considered. Required fields are the distinct names of
        // field-bound barcodes, compared case-insensitively.
        var database = import.Probe.Databases.FirstOrDefault(x => x.ConnectionType.Equals("TextFile", StringComparison.OrdinalIgnoreCase));
        var requiredFields = import.BarcodeObjects
            .Where(x => x.IsFieldBound)
            .Select(x => x.FieldName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (database is null || requiredFields.Length == 0)
        {
            return null;
        }

        // Returns an empty string when neither the stored path nor a same-named file beside the
        // design exists; that case prompts the user.
        var resolvedPath = ResolveExistingBarTenderDataPath(import.Probe.SourcePath, database.SourcePath);
        if (string.IsNullOrWhiteSpace(resolvedPath))
        {
            var isVietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = isVietnamese
                    ? $"Chọn tệp dữ liệu cho {Path.GetFileName(import.Probe.SourcePath)}"
                    : $"Locate data file for {Path.GetFileName(import.Probe.SourcePath)}",
                Filter = "Text/CSV files (*.txt;*.csv)|*.txt;*.csv|Text files (*.txt)|*.txt|CSV files (*.csv)|*.csv|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false,
                FileName = string.IsNullOrWhiteSpace(database.SourcePath) ? string.Empty : Path.GetFileName(database.SourcePath),
                InitialDirectory = Path.GetDirectoryName(import.Probe.SourcePath)
            };
            SetBarTenderImportProgressStatus(isVietnamese
                ? "Đang chờ chọn tệp dữ liệu BarTender..."
                : "Waiting for the BarTender data file...");
            // The overlay and wait cursor would sit over the modal dialog, so both are cleared and
            // then restored whether or not a file was chosen.
            BarTenderImportOverlay.Visibility = Visibility.Collapsed;
            Mouse.OverrideCursor = null;
            var selected = dialog.ShowDialog(this) == true;
            BarTenderImportOverlay.Visibility = Visibility.Visible;
            Mouse.OverrideCursor = Cursors.Wait;
            if (!selected)
            {
                return null;
            }

            resolvedPath = dialog.FileName;
        }

        try
        {
            // The file is requested as UTF-8, comma-delimited and double-quoted. The settings
            // actually used come back in preview.EffectiveSettings, which is what gets stored.
            var settings = new DelimitedTextSettings
            {
                Encoding = DelimitedTextEncodingKind.Utf8,
                Delimiter = DelimitedTextDelimiterKind.Comma,
                QuoteCharacter = '"'
            };
            // A header row is assumed when the design does not say.
            var hasHeader = database.FirstRecordIsHeader ?? true;
            var regionalSettings = _regionalFormatSettingsStore.Load();
            // Only up to 20 rows are read for mapping and preview; the full row count comes from
            // TotalDataRowCount.
            var preview = _delimitedTextDataSourceService.ReadPreview(resolvedPath, settings, hasHeader, regionalSettings, maxRows: 20);
            var fieldMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // A field maps to a column with the same name, ignoring case. If the file has exactly
            // one column, every unmatched field maps to it: fields "SKU" and "Lot" with a single
            // column "Code" both map to Code.
            foreach (var requiredField in requiredFields)
            {
                var exactField = preview.Fields.FirstOrDefault(field => field.Name.Equals(requiredField, StringComparison.OrdinalIgnoreCase));
                if (exactField is not null)
                {
                    fieldMap[requiredField] = exactField.Name;
                }
                else if (preview.Fields.Count == 1)
                {
                    fieldMap[requiredField] = preview.Fields[0].Name;
                }
            }

            var unresolvedFields = requiredFields.Where(field => !fieldMap.ContainsKey(field)).ToArray();
            // The mapping dialog appears only when fields are still unmatched and the file has at
            // least one column. A file with no columns leaves them unresolved without asking.
            if (unresolvedFields.Length > 0 && preview.Fields.Count > 0)
            {
                var isVietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
                SetBarTenderImportProgressStatus(isVietnamese
                    ? "Đang chờ ánh xạ trường dữ liệu..."
                    : "Waiting for data field mapping...");
                BarTenderImportOverlay.Visibility = Visibility.Collapsed;
                Mouse.OverrideCursor = null;
                var mappingDialog = new BarTenderFieldMappingDialog(
                    this,
                    unresolvedFields,
                    preview.Fields.Select(x => x.Name).ToArray(),
                    fieldMap,
                    isVietnamese);
                // Mappings are applied only on OK and overwrite entries already in the map.
                if (mappingDialog.ShowDialog() == true)
                {
                    foreach (var mapping in mappingDialog.Mappings)
                    {
                        fieldMap[mapping.Key] = mapping.Value;
                    }
                }

                BarTenderImportOverlay.Visibility = Visibility.Visible;
                Mouse.OverrideCursor = Cursors.Wait;
                // Recomputed so that fields the user left unmapped or cancelled are reported in
                // the result.
                unresolvedFields = requiredFields.Where(field => !fieldMap.ContainsKey(field)).ToArray();
            }

            // Holds the first data row's values as strings, with nulls as empty strings. It stays
            // empty when the file has no data rows.
            var previewRow = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (preview.Table.Rows.Count > 0)
            {
                foreach (var field in preview.Fields)
                {
                    var value = preview.Table.Rows[0][field.Name];
                    previewRow[field.Name] = value?.ToString() ?? string.Empty;
                }
            }

            // The kind follows the extension: ".csv" gives Csv, and anything else gives Text.
            // The path is stored in absolute form.
            var dataSource = new DataSourceDefinition
            {
                Kind = Path.GetExtension(resolvedPath).Equals(".csv", StringComparison.OrdinalIgnoreCase)
                    ? DataSourceKind.Csv
                    : DataSourceKind.Text,
                DisplayName = Path.GetFileName(resolvedPath),
                SourcePath = Path.GetFullPath(resolvedPath),
                PathMode = DataSourcePathMode.Absolute,
                DataSetName = Path.GetFileNameWithoutExtension(resolvedPath),
                FirstRowHasHeaders = hasHeader,
                IsEditable = true,
                DelimitedText = preview.EffectiveSettings.Clone(),
                Fields = preview.Fields.Select(field => new DataFieldDefinition
                {
                    Name = field.Name,
                    DisplayName = field.DisplayName,
                    FieldType = field.FieldType,
                    Ordinal = field.Ordinal,
                    IsNullable = field.IsNullable,
                    IsReadOnly = field.IsReadOnly
                }).ToList()
            };
            // The path-changed flag is true whenever the file used differs from the stored path.
            // It is also true when the stored path is blank, because PathsEqual returns false for
            // blanks.
            return new BarTenderDataBindingResolution(dataSource, fieldMap, previewRow, database.SourcePath, !PathsEqual(database.SourcePath, resolvedPath), unresolvedFields, preview.TotalDataRowCount);
        }
        catch (Exception ex)
        {
            // Any failure while reading or mapping writes a diagnostics file and shows a localized
            // warning, then returns null so the barcode keeps its preview value.
            var isVietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
            var message = isVietnamese
                ? "TalviRen đã nhập được barcode nhưng không thể kết nối tệp dữ liệu đã chọn. Barcode sẽ được tạo với giá trị xem trước.\n\n" + ex.Message
                : "TalviRen imported the barcode but could not connect the selected data file. The barcode will be created with its preview value.\n\n" + ex.Message;
            var diagnosticsPath = BarTenderImportDiagnostics.TryWriteFailure(import.Probe.SourcePath, message, ex);
            System.Windows.MessageBox.Show(
                this,
                AppendDiagnosticsPath(message, diagnosticsPath),
                isVietnamese ? "Dữ liệu BarTender" : "BarTender Data",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>
    /// Candidate order is the stored path as given, then a file with the same name in the design's
    /// folder.
    /// </summary>
    private static string ResolveExistingBarTenderDataPath(string btwPath, string? originalPath)
    {
        if (!string.IsNullOrWhiteSpace(originalPath))
        {
            try
            {
                // Malformed paths can make these path calls throw; those exceptions skip straight
                // to the folder-adjacent candidate instead of failing the import.
                if (File.Exists(originalPath))
                {
                    return Path.GetFullPath(originalPath);
                }
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                // Fall through to the .btw-adjacent candidate.
            }

            // Only the file name of the stored path is reused, so a design moved together with its
            // data file still resolves.
            var baseDirectory = Path.GetDirectoryName(btwPath);
            var fileName = Path.GetFileName(originalPath);
            if (!string.IsNullOrWhiteSpace(baseDirectory) && !string.IsNullOrWhiteSpace(fileName))
            {
                var adjacent = Path.Combine(baseDirectory, fileName);
                if (File.Exists(adjacent))
                {
                    return Path.GetFullPath(adjacent);
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Returns false if either path is blank, even when both are. Otherwise it compares normalized
    /// full paths ignoring case, and falls back to comparing the raw strings if normalization
    /// throws.
    /// </summary>
    private static bool PathsEqual(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
        {
            return false;
        }

        try
        {
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Counts converted objects across all four kinds.
    /// </summary>
    private static int GetBarTenderImportedObjectCount(BarTenderImportModels.BtwTextImportResult import)
        => import.TextObjects.Count + import.BarcodeObjects.Count + import.ShapeObjects.Count + import.PictureObjects.Count;

    /// <summary>
    /// Text and barcode figures are counts the probe detected; shape and picture figures are counts
    /// actually decoded.
    /// </summary>
    private static string BuildNoSupportedObjectMessage(BarTenderImportModels.BtwTextImportResult import)
    {
        var isVietnamese = UiLanguageService.CurrentLanguage == UiLanguage.Vietnamese;
        return isVietnamese
            ? "Không tìm thấy đối tượng BarTender tương thích để nhập.\n\n"
              + $"Text phát hiện: {import.Probe.TextObjectCount}; "
              + $"Barcode phát hiện: {import.Probe.BarcodeObjectCount}; "
              + $"Shape đọc được: {import.ShapeObjects.Count}; "
              + $"Picture đọc được: {import.PictureObjects.Count}."
            : "No compatible BarTender objects were found for import.\n\n"
              + $"Detected Text: {import.Probe.TextObjectCount}; "
              + $"detected barcodes: {import.Probe.BarcodeObjectCount}; "
              + $"decoded shapes: {import.ShapeObjects.Count}; "
              + $"decoded pictures: {import.PictureObjects.Count}.";
    }
}
