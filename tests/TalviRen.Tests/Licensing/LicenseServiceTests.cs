/*
 * Runs LicenseService against temporary local stores, a fixed machine identity and a local stub
 * server that refuses licence requests and activations. The tests check the per-machine allowance
 * of free initial prints, that refused requests leave the machine not activated, and that a usage
 * record saved for another machine gives no free prints. CreateService builds a new service over
 * the same folder each time, which is how the tests check what survives a restart.
 */
using System.Security.Cryptography;
using TalviRen.App.Services.Licensing;
using TalviRen.Stubs.LicenseServer;
using Xunit;

namespace TalviRen.Tests.Licensing;

public sealed class LicenseServiceTests : IDisposable
{
    private const string MachineCode = "TEST-MACHINE-0001";

    private readonly string _directory = Path.Combine(Path.GetTempPath(), "TalviRen.Tests", Guid.NewGuid().ToString("N"));
    private readonly RefusingLicenseServer _server = RefusingLicenseServer.Start(0);

    public void Dispose()
    {
        _server.Dispose();
        if (Directory.Exists(_directory))
        {
            Directory.Delete(_directory, recursive: true);
        }
    }

    [Fact]
    public void NewMachineCountsDownTenFreePrintsWithoutWatermark()
    {
        var service = CreateService();

        // A new machine starts with 10 initial prints, and asking for access does not use any up;
        // recording 4 printed labels brings the count down to 6.
        var firstJob = service.GetPrintAccess(4);
        Assert.True(firstJob.CanPrint);
        Assert.False(firstJob.RequiresWatermark);
        Assert.Equal(10, firstJob.RemainingInitialPrints);
        service.RecordSuccessfulPrint(4);

        // The count is kept in the usage file, so a restarted service sees the same allowance.
        var restarted = CreateService();
        Assert.Equal(6, restarted.RemainingInitialPrints);
        // A job of 7 labels is more than the 6 that remain, so the whole job is refused rather
        // than printed in part, and the count stays at 6.
        var tooLarge = restarted.GetPrintAccess(7);
        Assert.False(tooLarge.CanPrint);
        Assert.Equal(6, tooLarge.RemainingInitialPrints);
        Assert.Contains("Only 6 initial print(s) remain", tooLarge.Message);

        restarted.RecordSuccessfulPrint(6);
        // Recording the last 6 leaves 0, so even a single label is refused.
        var usedUp = restarted.GetPrintAccess(1);
        Assert.False(usedUp.CanPrint);
        Assert.Equal(0, restarted.RemainingInitialPrints);
    }

    [Fact]
    public async Task RequestAndActivationRefusedByTheServerLeaveTheMachineNotActivated()
    {
        var service = CreateService();

        var request = await service.RequestLicenseAsync("0900 000 000");
        Assert.False(request.Success);
        Assert.Contains("licence request was refused", request.Message);
        Assert.Equal(LicenseStatus.NotActivated, service.CurrentState.Status);

        var activation = await service.ActivateAsync("ABCD-EFGH-IJKL");
        Assert.False(activation.Success);
        Assert.Contains("activation was refused", activation.Message);
        Assert.Equal(LicenseStatus.NotActivated, service.CurrentState.Status);
        // A new service reading the same stores also finds the machine not activated, so nothing
        // was saved by the refused attempts.
        Assert.Equal(LicenseStatus.NotActivated, CreateService().CurrentState.Status);
        // The refusals leave the free-print allowance untouched, so printing is still allowed.
        Assert.True(service.GetPrintAccess().CanPrint);
    }

    [Fact]
    public void UsageRecordFromAnotherMachineLeavesNoFreePrints()
    {
        // The usage file names another machine; for this machine the test expects no allowance at
        // all, shown as a null remaining count rather than 10.
        new LocalLicenseUsageStore(_directory).Save(new LocalLicenseUsage
        {
            MachineCode = "ANOTHER-MACHINE",
            InitialPrintLimit = 10,
            InitialPrintsUsed = 0
        });

        var service = CreateService();

        Assert.False(service.GetPrintAccess().CanPrint);
        Assert.Null(service.RemainingInitialPrints);
    }

    private LicenseService CreateService() =>
        new(
            new LocalLicenseStore(_directory),
            new LocalLicenseSessionStore(_directory),
            new FixedMachineIdentity(),
            new LocalLicenseUsageStore(_directory),
            new LicenseServerClient(new HttpClient(), _server.BaseAddress),
            new LicenseCertificateVerifier(new ThrowawayPublicKeyProvider()));

    private sealed class FixedMachineIdentity : IMachineIdentityService
    {
        public string GetMachineCode() => MachineCode;

        /// <summary>
        /// Hashing a fixed string gives the same fingerprint on every run.
        /// </summary>
        public string GetMachineFingerprintHash() => Convert.ToHexStringLower(SHA256.HashData("test machine"u8));
    }
}

/// <summary>
/// Holds the public half of a key made for one test run; the private half is dropped at once and
/// nothing is written to disk.
/// </summary>
internal sealed class ThrowawayPublicKeyProvider : ITrustedPublicKeyProvider
{
    private readonly string _publicKeyPem;

    public ThrowawayPublicKeyProvider()
    {
        using var rsa = RSA.Create(2048);
        _publicKeyPem = rsa.ExportSubjectPublicKeyInfoPem();
    }

    public Task<string> GetPublicKeyPemAsync(CancellationToken cancellationToken = default) => Task.FromResult(_publicKeyPem);
}
