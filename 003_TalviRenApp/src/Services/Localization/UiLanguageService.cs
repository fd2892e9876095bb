/*
 * Keeps the UI language for the whole application. Initialize must be called first: it reads the
 * saved choice from a small JSON file under local application data and applies it. Applying a
 * language swaps the merged localization dictionary in the application resources and sets the UI
 * culture. SetLanguage applies a new language, saves it, and raises LanguageChanged. GetString and
 * Format read from whichever dictionary is currently merged.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;

namespace TalviRen.App.Services.Localization;

public static class UiLanguageService
{
    private const string SettingsFileName = "ui-language.json";
    /// <summary>
    /// This marker picks out the localization dictionary among the merged dictionaries by its
    /// source path, so a language switch replaces that dictionary instead of adding another one.
    /// </summary>
    private const string ResourceMarker = "/Resources/Localization/Strings.";

    /// <summary>
    /// Set only by Initialize. SetLanguage throws while it is still null.
    /// </summary>
    private static Application? _application;

    [SuppressMessage("Design", "CA1003:Use generic event handler instances", Justification = "Application levels raise changes on the UI thread without per-handler event args ceremony.")]
    public static event EventHandler? LanguageChanged;

    public static UiLanguage CurrentLanguage { get; private set; } = UiLanguage.Vietnamese;

    public static string GetString(string resourceKey)
    {
        // A missing key, or a resource that is not a string, comes back as the key itself, so an
        // untranslated text shows its key.
        string? value = Application.Current?.TryFindResource(resourceKey) as string;
        return value ?? resourceKey;
    }

    /// <summary>
    /// Formats with the UI culture that ApplyLanguage last set.
    /// </summary>
    public static string Format(string resourceKey, params object?[] arguments) =>
        string.Format(CultureInfo.CurrentUICulture, GetString(resourceKey), arguments);

    public static void Initialize(Application application)
    {
        ArgumentNullException.ThrowIfNull(application);
        _application = application;
        CurrentLanguage = LoadLanguage();
        // At startup the loaded choice is applied without saving it again and without raising
        // LanguageChanged.
        ApplyLanguage(CurrentLanguage, persist: false);
    }

    public static void SetLanguage(UiLanguage language)
    {
        if (_application is null)
        {
            throw new InvalidOperationException("UiLanguageService must be initialized before changing language.");
        }

        // Selecting the current language again does nothing: no file write and no event.
        if (CurrentLanguage == language)
        {
            return;
        }

        CurrentLanguage = language;
        ApplyLanguage(language, persist: true);
        LanguageChanged?.Invoke(null, EventArgs.Empty);
    }

    private static void ApplyLanguage(UiLanguage language, bool persist)
    {
        if (_application is null)
        {
            return;
        }

        // Every value other than English maps to the Vietnamese strings and culture.
        string suffix = language == UiLanguage.English ? "en" : "vi";
        string cultureName = language == UiLanguage.English ? "en-US" : "vi-VN";
        var replacement = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/TalviRen.App;component/Resources/Localization/Strings.{suffix}.xaml", UriKind.Absolute)
        };

        ResourceDictionary resources = _application.Resources;
        ResourceDictionary? current = resources.MergedDictionaries.FirstOrDefault(dictionary =>
            dictionary.Source?.OriginalString.Contains(ResourceMarker, StringComparison.OrdinalIgnoreCase) == true);
        if (current is not null)
        {
            int index = resources.MergedDictionaries.IndexOf(current);
            // Replacing the dictionary in place keeps its position, so its precedence against the
            // other merged dictionaries does not change. When none is found, the new one is
            // inserted first, where later dictionaries can override its keys.
            resources.MergedDictionaries[index] = replacement;
        }
        else
        {
            resources.MergedDictionaries.Insert(0, replacement);
        }

        var culture = CultureInfo.GetCultureInfo(cultureName);
        System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
        // Also becomes the default UI culture for threads created later that do not set one of
        // their own.
        CultureInfo.DefaultThreadCurrentUICulture = culture;

        if (persist)
        {
            SaveLanguage(language);
        }
    }

    private static UiLanguage LoadLanguage()
    {
        try
        {
            if (!File.Exists(SettingsPath))
            {
                return UiLanguage.Vietnamese;
            }

            UiLanguageSettings? settings = JsonSerializer.Deserialize<UiLanguageSettings>(File.ReadAllText(SettingsPath));
            // Only "en", in any case, selects English. Any other or missing value falls back to
            // Vietnamese.
            return string.Equals(settings?.Language, "en", StringComparison.OrdinalIgnoreCase)
                ? UiLanguage.English
                : UiLanguage.Vietnamese;
        }
        catch
        {
            // A file that is unreadable or contains malformed JSON also falls back to Vietnamese
            // instead of stopping startup.
            return UiLanguage.Vietnamese;
        }
    }

    private static void SaveLanguage(UiLanguage language)
    {
        string? directory = Path.GetDirectoryName(SettingsPath);
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(directory);
            var settings = new UiLanguageSettings
            {
                Language = language == UiLanguage.English ? "en" : "vi"
            };
            string json = JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true });

            // The JSON is written to a temporary file first and then moved over the settings file,
            // so a half-written file never replaces the saved choice.
            string tempPath = SettingsPath + ".tmp";
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, SettingsPath, overwrite: true);
        }
        catch
        {
            // The current app session still uses the requested language.
        }
    }

    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalviRen",
        SettingsFileName);

    /// <summary>
    /// Serialized as {"Language": "en"} or {"Language": "vi"}.
    /// </summary>
    private sealed class UiLanguageSettings
    {
        public string? Language { get; set; }
    }
}
