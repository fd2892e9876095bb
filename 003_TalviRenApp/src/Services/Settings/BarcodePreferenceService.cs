/*
 * Counts how often each barcode symbology is placed and offers the most used one for the next
 * barcode; Code 128 until anything has been used. The counts are kept as JSON under the local
 * application data folder. Read and write failures are swallowed: the preference is a convenience
 * only.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using TalviRen.Core.Models;

namespace TalviRen.App.Services.Settings;

public sealed class BarcodePreferenceService : IBarcodePreferenceService
{
    private const BarcodeSymbology DefaultSymbology = BarcodeSymbology.Code128;

    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly string _settingsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalviRen",
        "barcode-preferences.json");

    private readonly Dictionary<BarcodeSymbology, int> _usageCounts;

    public BarcodePreferenceService()
    {
        _usageCounts = Load();
    }

    /// <summary>
    /// The highest count wins; among equal counts the symbology declared first wins.
    /// </summary>
    public BarcodeSymbology GetPreferredSymbology()
    {
        return _usageCounts
            .Where(usage => usage.Value > 0)
            .OrderByDescending(usage => usage.Value)
            .ThenBy(usage => usage.Key)
            .Select(usage => (BarcodeSymbology?)usage.Key)
            .FirstOrDefault() ?? DefaultSymbology;
    }

    public void RecordUsage(BarcodeSymbology symbology)
    {
        _usageCounts[symbology] = _usageCounts.GetValueOrDefault(symbology) + 1;
        Save();
    }

    /// <summary>
    /// Moves one counted use from the previous symbology to the new one, for a barcode whose
    /// symbology was changed after it was placed.
    /// </summary>
    public void ReplaceUsage(BarcodeSymbology previousSymbology, BarcodeSymbology newSymbology)
    {
        if (previousSymbology == newSymbology)
        {
            return;
        }

        var previousCount = _usageCounts.GetValueOrDefault(previousSymbology);
        if (previousCount > 0)
        {
            _usageCounts[previousSymbology] = previousCount - 1;
        }

        _usageCounts[newSymbology] = _usageCounts.GetValueOrDefault(newSymbology) + 1;
        Save();
    }

    private Dictionary<BarcodeSymbology, int> Load()
    {
        try
        {
            if (File.Exists(_settingsFilePath))
            {
                return JsonSerializer.Deserialize<Dictionary<BarcodeSymbology, int>>(
                    File.ReadAllText(_settingsFilePath),
                    SerializerOptions) ?? [];
            }
        }
        catch
        {
            // A damaged file starts the counts again.
        }

        return [];
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_settingsFilePath)!);
            var temporaryFilePath = _settingsFilePath + ".tmp";
            File.WriteAllText(temporaryFilePath, JsonSerializer.Serialize(_usageCounts, SerializerOptions));
            File.Move(temporaryFilePath, _settingsFilePath, overwrite: true);
        }
        catch
        {
            // Placing a barcode must never fail because the counts could not be saved.
        }
    }
}
