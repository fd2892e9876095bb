/*
 * Switches fixed when the application is built. Licence enforcement is always on: printing goes
 * through LicenseService.GetPrintAccess.
 */
namespace TalviRen.App.Configuration;

public static class BuildFlags
{
    public const bool LicenseEnforcementEnabled = true;
}
