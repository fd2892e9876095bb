/*
 * Keeps the application's default regional formatting (separators, decimals, date and time
 * patterns) as indented JSON under the local application data folder. Load falls back to the
 * current culture's settings when nothing valid is saved. Save validates first and lets a failed
 * write throw, so the caller can tell the user.
 */
using System.IO;
using System.Text.Json;
using TalviRen.Core.Data;

namespace TalviRen.App.Services.Settings;

public sealed class RegionalFormatSettingsStore
{
    private readonly string _settingsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalviRen",
        "regional-format.json");

    public RegionalFormatSettings Load()
    {
        try
        {
            if (File.Exists(_settingsFilePath))
            {
                var settings = JsonSerializer.Deserialize<RegionalFormatSettings>(File.ReadAllText(_settingsFilePath));
                if (settings is not null)
                {
                    settings.Validate();
                    return settings;
                }
            }
        }
        catch
        {
            // An unreadable or invalid file falls back to the culture defaults below.
        }

        return RegionalFormatSettings.CreateFromCulture();
    }

    public void Save(RegionalFormatSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        settings.Validate();

        var settingsFolderPath = Path.GetDirectoryName(_settingsFilePath);
        if (!string.IsNullOrWhiteSpace(settingsFolderPath))
        {
            Directory.CreateDirectory(settingsFolderPath);
        }

        var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });
        var temporaryFilePath = _settingsFilePath + ".tmp";
        File.WriteAllText(temporaryFilePath, json);
        File.Move(temporaryFilePath, _settingsFilePath, overwrite: true);
    }
}
