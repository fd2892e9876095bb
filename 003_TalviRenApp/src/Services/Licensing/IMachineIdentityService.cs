/*
 * Identifies this machine: a code shown to the user and sent to the server, and a fingerprint
 * hash that signed certificates are bound to.
 */
namespace TalviRen.App.Services.Licensing;

internal interface IMachineIdentityService
{
    string GetMachineCode();

    string GetMachineFingerprintHash();
}
