/*
 * Keeps SQL Server connection profiles on this computer for the current user, one JSON file per
 * profile under %LOCALAPPDATA%\TalviRen\SqlServerConnections. A label document stores only the
 * returned reference, never the connection details, so a document moved to another computer has
 * to be reconnected there. The password is protected with DPAPI for the current Windows user
 * before it is written.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalviRen.App.Services.Data;

public sealed class SqlServerConnectionProfileStore
{
    private static readonly byte[] PasswordEntropy = Encoding.UTF8.GetBytes("TalviRen.SqlServerConnectionProfile");

    private readonly string _folderPath;

    public SqlServerConnectionProfileStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TalviRen",
            "SqlServerConnections"))
    {
    }

    internal SqlServerConnectionProfileStore(string folderPath)
    {
        _folderPath = folderPath;
    }

    /// <summary>
    /// The reference is derived from server, database, authentication mode and login, so saving
    /// the same connection again replaces its stored profile (and password) instead of adding one.
    /// </summary>
    public string Save(SqlServerConnectionProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var identity = string.Join(
            "\n",
            profile.Server.Trim(),
            profile.Database.Trim(),
            profile.AuthenticationMode.ToString(),
            profile.UserName.Trim()).ToUpperInvariant();
        var reference = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))[..32].ToLowerInvariant();

        var stored = new StoredProfile
        {
            Server = profile.Server,
            Database = profile.Database,
            AuthenticationMode = profile.AuthenticationMode,
            UserName = profile.UserName,
            ProtectedPassword = string.IsNullOrEmpty(profile.Password)
                ? string.Empty
                : Convert.ToBase64String(ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(profile.Password),
                    PasswordEntropy,
                    DataProtectionScope.CurrentUser)),
            Encrypt = profile.Encrypt,
            TrustServerCertificate = profile.TrustServerCertificate
        };

        Directory.CreateDirectory(_folderPath);
        var filePath = GetFilePath(reference);
        var temporaryFilePath = filePath + ".tmp";
        File.WriteAllText(temporaryFilePath, JsonSerializer.Serialize(stored, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporaryFilePath, filePath, overwrite: true);
        return reference;
    }

    /// <summary>
    /// False when the reference is malformed, names no stored profile, or the stored profile
    /// cannot be read or its password cannot be unprotected by this user.
    /// </summary>
    public bool TryLoad(string reference, out SqlServerConnectionProfile profile)
    {
        profile = new SqlServerConnectionProfile();
        if (string.IsNullOrWhiteSpace(reference) || !reference.All(Uri.IsHexDigit))
        {
            return false;
        }

        var filePath = GetFilePath(reference.ToLowerInvariant());
        if (!File.Exists(filePath))
        {
            return false;
        }

        try
        {
            var stored = JsonSerializer.Deserialize<StoredProfile>(File.ReadAllText(filePath));
            if (stored is null)
            {
                return false;
            }

            profile = new SqlServerConnectionProfile
            {
                Server = stored.Server,
                Database = stored.Database,
                AuthenticationMode = stored.AuthenticationMode,
                UserName = stored.UserName,
                Password = string.IsNullOrEmpty(stored.ProtectedPassword)
                    ? string.Empty
                    : Encoding.UTF8.GetString(ProtectedData.Unprotect(
                        Convert.FromBase64String(stored.ProtectedPassword),
                        PasswordEntropy,
                        DataProtectionScope.CurrentUser)),
                Encrypt = stored.Encrypt,
                TrustServerCertificate = stored.TrustServerCertificate
            };
            return true;
        }
        catch (Exception exception) when (exception is IOException or JsonException or FormatException
                                              or CryptographicException or PlatformNotSupportedException)
        {
            profile = new SqlServerConnectionProfile();
            return false;
        }
    }

    public SqlServerConnectionProfile LoadRequired(string reference)
    {
        if (TryLoad(reference, out var profile))
        {
            return profile;
        }

        throw new InvalidOperationException(
            "The SQL Server connection of this label is not stored on this computer for the current user. " +
            "Use Data > Change SQL Server Data to reconnect it on this computer.");
    }

    private string GetFilePath(string reference)
    {
        return Path.Combine(_folderPath, reference + ".json");
    }

    private sealed class StoredProfile
    {
        public string Server { get; set; } = string.Empty;
        public string Database { get; set; } = string.Empty;
        public SqlServerAuthenticationMode AuthenticationMode { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string ProtectedPassword { get; set; } = string.Empty;
        public bool Encrypt { get; set; } = true;
        public bool TrustServerCertificate { get; set; }
    }
}
