/*
 * Remembers the colours last chosen in the properties panel, newest first, as six-digit RGB hex
 * text in a small JSON file under the local application data folder. Read and write failures are
 * swallowed: recent colours are a convenience only.
 */
using System.IO;
using System.Text.Json;

namespace TalviRen.App.Services.Settings;

public static class RecentColorStore
{
    private const int MaximumRecentColors = 12;

    private static readonly string SettingsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalviRen",
        "recent-colors.json");

    public static IReadOnlyList<string> GetRecentColors()
    {
        try
        {
            if (File.Exists(SettingsFilePath))
            {
                return JsonSerializer.Deserialize<string[]>(File.ReadAllText(SettingsFilePath)) ?? [];
            }
        }
        catch
        {
            // A damaged file gives an empty list.
        }

        return [];
    }

    /// <summary>
    /// Moves a colour already in the list to the top instead of listing it twice.
    /// </summary>
    public static void Remember(string rgbHex)
    {
        if (string.IsNullOrWhiteSpace(rgbHex))
        {
            return;
        }

        var color = rgbHex.Trim().ToUpperInvariant();
        var colors = GetRecentColors()
            .Where(existing => !string.Equals(existing, color, StringComparison.OrdinalIgnoreCase))
            .Prepend(color)
            .Take(MaximumRecentColors)
            .ToArray();

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
            var temporaryFilePath = SettingsFilePath + ".tmp";
            File.WriteAllText(temporaryFilePath, JsonSerializer.Serialize(colors));
            File.Move(temporaryFilePath, SettingsFilePath, overwrite: true);
        }
        catch
        {
            // Choosing a colour must never fail because the list could not be saved.
        }
    }
}
