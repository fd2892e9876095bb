/*
 * Holds passwords for file data sources (Access databases, encrypted workbooks), keyed by the full
 * file path, case-insensitively. Every password set is kept in memory for this session; one that is
 * remembered on this computer is also written, protected for the current Windows user (DPAPI), to
 * %LOCALAPPDATA%\TalviRen\data-source-passwords.json. Passwords never go into .slabel documents.
 * Setting an empty password forgets the path.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalviRen.App.Services.Data;

/// <summary>
/// Every public method takes Sync before touching either dictionary, so the session cache and the
/// lazily loaded remembered set are only read or changed under one lock. Keys go through
/// Path.GetFullPath and compare case-insensitively, so "C:\Data\a.accdb" and "c:\data\A.ACCDB"
/// share one entry.
/// </summary>
internal static class FileDataSourcePasswordStore
{
    private static readonly object Sync = new();
    private static readonly Dictionary<string, string> SessionPasswords = new(StringComparer.OrdinalIgnoreCase);
    private static readonly string StorePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TalviRen",
        "data-source-passwords.json");

    /// <summary>
    /// Stays null until RememberedPasswords first reads the store file. SaveRememberedPasswords
    /// serializes this field directly, so each save path reads RememberedPasswords first: Set
    /// through its indexer or Remove, and Forget through Remove.
    /// </summary>
    private static Dictionary<string, string>? _rememberedPasswords;

    public static string? Get(string filePath)
    {
        string key = Path.GetFullPath(filePath);
        lock (Sync)
        {
            // The session entry wins over the remembered one, so a password typed this session is
            // used even when a different one is stored on disk.
            if (SessionPasswords.TryGetValue(key, out string? password))
            {
                return password;
            }

            if (!RememberedPasswords.TryGetValue(key, out string? protectedPassword))
            {
                return null;
            }

            // Stored values are Base64 text of DPAPI-protected UTF-8 bytes with no extra entropy,
            // so only the same Windows user can unprotect them. The clear text is then cached in
            // the session so later calls skip decryption.
            password = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedPassword),
                null,
                DataProtectionScope.CurrentUser));
            SessionPasswords[key] = password;
            return password;
        }
    }

    public static void Set(string filePath, string password, bool rememberOnThisComputer)
    {
        if (string.IsNullOrEmpty(password))
        {
            Forget(filePath);
            return;
        }

        string key = Path.GetFullPath(filePath);
        lock (Sync)
        {
            SessionPasswords[key] = password;
            // Turning remembering off drops any stored copy, leaving the password in the session
            // only. The file is rewritten only when an entry was actually added or removed.
            if (rememberOnThisComputer)
            {
                RememberedPasswords[key] = Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(password),
                    null,
                    DataProtectionScope.CurrentUser));
                SaveRememberedPasswords();
            }
            else if (RememberedPasswords.Remove(key))
            {
                SaveRememberedPasswords();
            }
        }
    }

    public static bool IsRemembered(string filePath)
    {
        lock (Sync)
        {
            return RememberedPasswords.ContainsKey(Path.GetFullPath(filePath));
        }
    }

    public static void Forget(string filePath)
    {
        string key = Path.GetFullPath(filePath);
        lock (Sync)
        {
            SessionPasswords.Remove(key);
            if (RememberedPasswords.Remove(key))
            {
                SaveRememberedPasswords();
            }
        }
    }

    /// <summary>
    /// Loaded once and then kept. The dictionary is rebuilt with OrdinalIgnoreCase because the
    /// deserialized one compares keys exactly; a JSON null gives an empty set. A missing file
    /// yields an empty set that is not written until the first change.
    /// </summary>
    private static Dictionary<string, string> RememberedPasswords
        => _rememberedPasswords ??= File.Exists(StorePath)
            ? new Dictionary<string, string>(
                JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StorePath)) ?? [],
                StringComparer.OrdinalIgnoreCase)
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    private static void SaveRememberedPasswords()
    {
        // The folder is created on the first save, and each save replaces the whole file with the
        // full dictionary.
        Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
        File.WriteAllText(StorePath, JsonSerializer.Serialize(_rememberedPasswords));
    }
}
