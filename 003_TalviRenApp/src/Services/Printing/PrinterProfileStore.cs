/*
 * Keeps the calibration profiles of all printers in one per-user JSON file under the local
 * application data folder. Printer names are compared without regard to case. Every read goes to
 * the file, so a profile saved through one store is seen at once by every other store.
 */
using System.IO;
using System.Text.Json;

namespace TalviRen.App.Services.Printing;

public sealed class PrinterProfileStore
{
    private readonly string _settingsFilePath;

    public PrinterProfileStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalviRen",
            "printer-profiles.json"))
    {
    }

    internal PrinterProfileStore(string settingsFilePath)
    {
        _settingsFilePath = settingsFilePath;
    }

    /// <summary>
    /// Never null: a printer without a saved profile gets a disabled profile carrying its name.
    /// </summary>
    public PrinterCalibrationProfile GetProfile(string printerName)
    {
        var name = printerName?.Trim() ?? string.Empty;
        return Load().FirstOrDefault(profile => IsFor(profile, name))?.Clone()
            ?? new PrinterCalibrationProfile { PrinterName = name };
    }

    public IReadOnlyList<PrinterCalibrationProfile> GetSavedProfiles()
    {
        return Load()
            .OrderBy(profile => profile.PrinterName, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Stores a normalized copy stamped with the current time in place of any profile of the same
    /// printer. A failed write throws.
    /// </summary>
    public void SaveProfile(PrinterCalibrationProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var saved = profile.Clone();
        saved.Normalize();
        saved.UpdatedUtc = DateTimeOffset.UtcNow;
        var profiles = Load();
        profiles.RemoveAll(existing => IsFor(existing, saved.PrinterName));
        profiles.Add(saved);
        Save(profiles);
    }

    public void ResetProfile(string printerName)
    {
        var name = printerName?.Trim() ?? string.Empty;
        var profiles = Load();
        if (profiles.RemoveAll(existing => IsFor(existing, name)) > 0)
        {
            Save(profiles);
        }
    }

    private static bool IsFor(PrinterCalibrationProfile profile, string printerName) =>
        string.Equals(profile.PrinterName, printerName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A missing or unreadable file gives no profiles, so printing goes on uncalibrated.
    /// </summary>
    private List<PrinterCalibrationProfile> Load()
    {
        try
        {
            if (File.Exists(_settingsFilePath))
            {
                var profiles = JsonSerializer.Deserialize<List<PrinterCalibrationProfile>>(File.ReadAllText(_settingsFilePath));
                return profiles?.Where(profile => !string.IsNullOrWhiteSpace(profile?.PrinterName)).ToList() ?? [];
            }
        }
        catch
        {
            // Falls through to an empty list.
        }

        return [];
    }

    private void Save(List<PrinterCalibrationProfile> profiles)
    {
        var directory = Path.GetDirectoryName(_settingsFilePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var json = JsonSerializer.Serialize(profiles, new JsonSerializerOptions { WriteIndented = true });
        var temporaryFilePath = _settingsFilePath + ".tmp";
        File.WriteAllText(temporaryFilePath, json);
        File.Move(temporaryFilePath, _settingsFilePath, overwrite: true);
    }
}
