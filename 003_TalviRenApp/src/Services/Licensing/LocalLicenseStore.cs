/*
 * Per-user JSON files for the licence records, by default in %LOCALAPPDATA%\TalviRen\Licensing.
 * Each save writes a temporary file and then moves it over the old one; a missing or damaged file
 * loads as null.
 */
using System.IO;
using System.Text.Json;

namespace TalviRen.App.Services.Licensing;

internal sealed class LocalLicenseStore : ILicenseStore
{
    private readonly LicenseJsonFile<LicenseState> _file;

    public LocalLicenseStore()
        : this(LicenseJsonFile.DefaultDirectory)
    {
    }

    internal LocalLicenseStore(string directory)
    {
        _file = new LicenseJsonFile<LicenseState>(Path.Combine(directory, "license-state.json"));
    }

    public string? StoragePath => _file.FilePath;

    public LicenseState? Load() => _file.Load();

    public void Save(LicenseState state) => _file.Save(state);

    public void Clear() => _file.Delete();
}

internal sealed class LocalLicenseSessionStore : ILicenseSessionStore
{
    private readonly LicenseJsonFile<LocalLicenseSession> _file;

    public LocalLicenseSessionStore()
        : this(LicenseJsonFile.DefaultDirectory)
    {
    }

    internal LocalLicenseSessionStore(string directory)
    {
        _file = new LicenseJsonFile<LocalLicenseSession>(Path.Combine(directory, "license-session.json"));
    }

    public LocalLicenseSession? Load() => _file.Load();

    public void Save(LocalLicenseSession session) => _file.Save(session);

    public void Clear() => _file.Delete();
}

internal sealed class LocalLicenseUsageStore : ILicenseUsageStore
{
    private readonly LicenseJsonFile<LocalLicenseUsage> _file;

    public LocalLicenseUsageStore()
        : this(LicenseJsonFile.DefaultDirectory)
    {
    }

    internal LocalLicenseUsageStore(string directory)
    {
        _file = new LicenseJsonFile<LocalLicenseUsage>(Path.Combine(directory, "license-usage.json"));
    }

    public LocalLicenseUsage? Load() => _file.Load();

    public void Save(LocalLicenseUsage usage) => _file.Save(usage);
}

internal static class LicenseJsonFile
{
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalviRen",
        "Licensing");
}

internal sealed class LicenseJsonFile<T>(string filePath)
    where T : class
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public string FilePath { get; } = filePath;

    public T? Load()
    {
        try
        {
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<T>(File.ReadAllText(FilePath), JsonOptions)
                : null;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return null;
        }
    }

    public void Save(T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        var temporaryFilePath = FilePath + ".tmp";
        File.WriteAllText(temporaryFilePath, JsonSerializer.Serialize(value, JsonOptions));
        File.Move(temporaryFilePath, FilePath, overwrite: true);
    }

    public void Delete()
    {
        if (File.Exists(FilePath))
        {
            File.Delete(FilePath);
        }
    }
}
