/*
 * Kind of licence held. The numbers are stored in the licence state file.
 */
namespace TalviRen.App.Services.Licensing;

public enum LicenseType
{
    UnlicensedTrial = 0,
    Trial30Days = 1,
    Annual1Year = 2,
    Annual2Years = 3,
    Annual3Years = 4,
    Perpetual = 5,
    Tester = 6,
    Internal = 7
}
