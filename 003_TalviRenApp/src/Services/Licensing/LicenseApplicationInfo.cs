using System.Reflection;
using TalviRen.App.Configuration;

namespace TalviRen.App.Services.Licensing;

public sealed record LicenseApplicationInfo(
    string ProductName,
    string Version,
    string InformationalVersion,
    string BuildChannel,
    string Copyright,
    bool LicenseEnforcementEnabled,
    bool LicensingServerConfigured)
{
    public static LicenseApplicationInfo Create()
    {
        // Assembly.GetEntryAssembly can return null, for example when called from unmanaged code,
        // so the executing assembly stands in.
        Assembly assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        string version = assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        string informationalVersion = assembly
            .GetCustomAttributes<AssemblyInformationalVersionAttribute>()
            .FirstOrDefault()?.InformationalVersion ?? version;

        return new LicenseApplicationInfo(
            "TalviRen",
            version,
            informationalVersion,
            TalviRen.App.Configuration.BuildChannel.Production.ToString(),
            $"Copyright © {DateTime.Now.Year} Example Printing Ltd. All rights reserved.",
            BuildFlags.LicenseEnforcementEnabled,
            !string.IsNullOrWhiteSpace("https://label.example"));
    }
}
