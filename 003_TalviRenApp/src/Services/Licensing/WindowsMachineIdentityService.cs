/*
 * Derives the machine identity from the Windows installation's MachineGuid (registry, 64-bit
 * view), hashed with SHA-256: the fingerprint hash is the whole hash in lower-case hex, the machine
 * code its first 20 hex digits in groups of four.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TalviRen.App.Services.Licensing;

internal sealed class WindowsMachineIdentityService : IMachineIdentityService
{
    public string GetMachineCode()
    {
        var hash = GetMachineFingerprintHash().ToUpperInvariant();
        return string.Join("-", Enumerable.Range(0, 5).Select(group => hash.Substring(group * 4, 4)));
    }

    public string GetMachineFingerprintHash()
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("TalviRen:" + ReadMachineGuid()));
        return Convert.ToHexStringLower(hash);
    }

    private static string ReadMachineGuid()
    {
        using var localMachine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var cryptography = localMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        var machineGuid = cryptography?.GetValue("MachineGuid") as string;
        if (string.IsNullOrWhiteSpace(machineGuid))
        {
            throw new InvalidOperationException("The Windows machine identifier could not be read.");
        }

        return machineGuid.Trim().ToLowerInvariant();
    }
}
