/*
 * Status of the licence on this machine. The numbers are stored in the licence state file.
 */
namespace TalviRen.App.Services.Licensing;

public enum LicenseStatus
{
    NotActivated = 0,
    PendingApproval = 1,
    Active = 2,
    ExpiringSoon = 3,
    GracePeriod = 4,
    Expired = 5,
    Revoked = 6,
    Suspended = 7,
    Transferred = 8,
    MachineMismatch = 9,
    OfflineVerificationRequired = 10
}
