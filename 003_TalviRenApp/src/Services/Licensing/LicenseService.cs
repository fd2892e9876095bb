/*
 * Tracks and enforces the app's license. At construction it rebuilds the license state from a
 * signed stored session, or from the plain stored state, then changes it through server calls for
 * license requests, activation, refresh and deactivation. A server answer that carries a
 * certificate is checked against this machine's fingerprint hash and activation id before it
 * becomes state. After that the session and state are saved, and the in-memory state is replaced,
 * which raises StateChanged. Expiry is worked out again from the clock on every read, and
 * GetPrintAccess maps the effective status and license type to allowed, watermarked or blocked
 * printing. A separate usage record counts the free initial prints and is marked for good once any
 * license has been activated, which ends the free allowance.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TalviRen.App.Services.Licensing;

public sealed class LicenseService : ILicenseService
{
    private readonly ILicenseStore _licenseStore;
    /// <summary>
    /// Holds the signed certificate envelope and the activation token; when present, it outranks
    /// the stored LicenseState at load time.
    /// </summary>
    private readonly ILicenseSessionStore _licenseSessionStore;
    private readonly IMachineIdentityService _machineIdentityService;
    /// <summary>
    /// Holds the free-print count and the ever-activated flag; it is read from the store on each
    /// access rather than cached.
    /// </summary>
    private readonly ILicenseUsageStore _licenseUsageStore;
    /// <summary>
    /// Null means no server is configured; activation, refresh and license requests then fail or
    /// fall back to offline handling.
    /// </summary>
    private readonly LicenseServerClient? _serverClient;
    /// <summary>
    /// When null, every stored session loads as OfflineVerificationRequired and activation is
    /// refused.
    /// </summary>
    private readonly LicenseCertificateVerifier? _certificateVerifier;
    private readonly string _machineCode;
    private readonly string _machineHash;
    /// <summary>
    /// Replaced only through SetCurrentState, so listeners are told of each change.
    /// </summary>
    private LicenseState _currentState;

    /// <summary>
    /// Same as the full constructor, but supplies the local usage store.
    /// </summary>
    internal LicenseService(
        ILicenseStore licenseStore,
        ILicenseSessionStore licenseSessionStore,
        IMachineIdentityService machineIdentityService,
        LicenseServerClient? serverClient,
        LicenseCertificateVerifier? certificateVerifier)
        : this(
            licenseStore,
            licenseSessionStore,
            machineIdentityService,
            new LocalLicenseUsageStore(),
            serverClient,
            certificateVerifier)
    {
    }

    internal LicenseService(
        ILicenseStore licenseStore,
        ILicenseSessionStore licenseSessionStore,
        IMachineIdentityService machineIdentityService,
        ILicenseUsageStore licenseUsageStore,
        LicenseServerClient? serverClient,
        LicenseCertificateVerifier? certificateVerifier)
    {
        _licenseStore = licenseStore ?? throw new ArgumentNullException(nameof(licenseStore));
        _licenseSessionStore = licenseSessionStore ?? throw new ArgumentNullException(nameof(licenseSessionStore));
        _machineIdentityService = machineIdentityService ?? throw new ArgumentNullException(nameof(machineIdentityService));
        _licenseUsageStore = licenseUsageStore ?? throw new ArgumentNullException(nameof(licenseUsageStore));
        _serverClient = serverClient;
        _certificateVerifier = certificateVerifier;
        // The machine identity must be read before LoadCurrentState, which compares stored data
        // with _machineCode and verifies certificates with _machineHash.
        _machineCode = _machineIdentityService.GetMachineCode();
        _machineHash = _machineIdentityService.GetMachineFingerprintHash();
        _currentState = LoadCurrentState();

        // Creates the usage record on first run, so the free-print count starts at zero for this
        // machine code.
        EnsureUsageRecord();
        // Any sign of past activation closes the free allowance, even when the license is no
        // longer valid; a Revoked state, for example, still counts.
        if (RepresentsActivatedLicense(_currentState))
        {
            MarkLicenseEverActivated();
        }
    }

    public event EventHandler? StateChanged;

    public LicenseState CurrentState => _currentState;
    public string? StoragePath => _licenseStore.StoragePath;

    /// <summary>
    /// Null once a license has ever been activated, so callers show no free-print counter.
    /// </summary>
    public int? RemainingInitialPrints
    {
        get
        {
            var usage = LoadOrCreateUsage();
            return usage.HasEverActivatedLicense ? null : usage.RemainingInitialPrints;
        }
    }

    public LicensePrintAccess GetPrintAccess(int requestedPrints = 1)
    {
        // Keeps the copy count in range: 0 becomes 1 and 1500 becomes 999.
        requestedPrints = Math.Clamp(requestedPrints, 1, 999);
        // Expiry is checked against the clock here, so a state loaded while valid reads as Expired
        // once its date passes, with no refresh needed.
        var state = ApplyTimeBasedStatus(CurrentState);

        // With enforcement off, every job is allowed without a watermark, before any status check.
        if (!Configuration.BuildFlags.LicenseEnforcementEnabled)
        {
            return LicensePrintAccess.Allowed(
                requiresWatermark: false,
                watermarkText: null,
                remainingInitialPrints: null,
                message: "License enforcement is disabled in this build.");
        }

        // These statuses block printing whatever the license type; the state's own message is
        // shown when it has one.
        if (state.Status is LicenseStatus.Expired or LicenseStatus.Revoked or LicenseStatus.Suspended or LicenseStatus.Transferred or LicenseStatus.MachineMismatch or LicenseStatus.OfflineVerificationRequired)
        {
            return LicensePrintAccess.Blocked(
                remainingInitialPrints: null,
                message: state.Message ?? "Printing is unavailable because the TalviRen license is not valid.");
        }

        // GracePeriod prints like an active license; only the license type decides the watermark
        // and its text.
        if (state.Status is LicenseStatus.Active or LicenseStatus.ExpiringSoon or LicenseStatus.GracePeriod)
        {
            // Tester and trial licenses print with a watermark and its text; the
            // paid, perpetual and internal types print without one; any other type is blocked.
            return state.LicenseType switch
            {
                LicenseType.Tester => LicensePrintAccess.Allowed(
                    requiresWatermark: true,
                    watermarkText: "Contoso Print - Test Only",
                    remainingInitialPrints: null,
                    message: "Tester license: printing is enabled with a watermark."),
                LicenseType.Trial30Days => LicensePrintAccess.Allowed(
                    requiresWatermark: true,
                    watermarkText: "TalviRen - Trial Version",
                    remainingInitialPrints: null,
                    message: "30-day trial: printing is enabled with a watermark."),
                LicenseType.Annual1Year or LicenseType.Annual2Years or LicenseType.Annual3Years or LicenseType.Perpetual or LicenseType.Internal => LicensePrintAccess.Allowed(
                    requiresWatermark: false,
                    watermarkText: null,
                    remainingInitialPrints: null,
                    message: "Licensed printing is enabled."),
                _ => LicensePrintAccess.Blocked(
                    remainingInitialPrints: null,
                    message: "The active license type is not eligible for printing.")
            };
        }

        // The free allowance applies only while unlicensed, and only if this machine has never
        // held an activated license.
        if (state.Status is LicenseStatus.NotActivated or LicenseStatus.PendingApproval)
        {
            var usage = LoadOrCreateUsage();
            if (usage.HasEverActivatedLicense)
            {
                return LicensePrintAccess.Blocked(
                    remainingInitialPrints: null,
                    message: "This computer has previously used an activated TalviRen license. Activate a valid license to continue printing.");
            }

            var remainingPrints = usage.RemainingInitialPrints;
            if (remainingPrints <= 0)
            {
                return LicensePrintAccess.Blocked(
                    remainingInitialPrints: 0,
                    message: "The initial 10-print allowance has been used. Activate a TalviRen license to continue printing.");
            }

            // The whole job must fit: with 3 prints left, a 5-copy job is blocked rather than
            // printed in part.
            if (requestedPrints > remainingPrints)
            {
                return LicensePrintAccess.Blocked(
                    remainingInitialPrints: remainingPrints,
                    message: $"Only {remainingPrints} initial print(s) remain. " +
                          $"Reduce Copies to {remainingPrints} or fewer, or activate a license.");
            }

            // The count reported is the one before this job; RecordSuccessfulPrint takes the
            // copies off afterwards.
            return LicensePrintAccess.Allowed(
                requiresWatermark: false,
                watermarkText: null,
                remainingInitialPrints: remainingPrints,
                message: $"Initial evaluation: {remainingPrints} print(s) remain before this job.");
        }

        // Any status not listed above blocks printing.
        return LicensePrintAccess.Blocked(
            remainingInitialPrints: null,
            message: "Printing is unavailable for the current TalviRen license state.");
    }

    /// <summary>
    /// Charges a finished job against the free allowance; for licensed or blocked states it does
    /// nothing.
    /// </summary>
    public void RecordSuccessfulPrint(int printedCopies = 1)
    {
        if (!Configuration.BuildFlags.LicenseEnforcementEnabled)
        {
            return;
        }

        printedCopies = Math.Clamp(printedCopies, 1, 999);
        var effective = ApplyTimeBasedStatus(CurrentState);
        // Uses the same status test as the unlicensed branch of GetPrintAccess, so licensed prints
        // never use up the allowance.
        if (effective.Status is not LicenseStatus.NotActivated and not LicenseStatus.PendingApproval)
        {
            return;
        }

        var usage = LoadOrCreateUsage();
        if (usage.HasEverActivatedLicense)
        {
            return;
        }

        // The used count stops at the limit: 8 used plus 5 copies gives min(10, 13) = 10.
        var updatedUsage = usage with
        {
            InitialPrintsUsed = Math.Min(
                usage.InitialPrintLimit,
                usage.InitialPrintsUsed + printedCopies),
            LastSuccessfulPrintUtc = DateTimeOffset.UtcNow
        };

        _licenseUsageStore.Save(updatedUsage);
    }

    /// <summary>
    /// Builds the production set-up: local stores, Windows machine identity, a certificate verifier
    /// with embedded trusted public keys, and an HTTP server client.
    /// </summary>
    public static ILicenseService CreateDefault()
    {
        LicenseServerClient? serverClient = null;
        var certificateVerifier = new LicenseCertificateVerifier(new EmbeddedTrustedPublicKeyProvider());
        // TALVIREN_LICENSE_SERVER_URL, when set, replaces the server address (for example the
        // stand-in in stubs/LicenseServer at http://127.0.0.1:<port>).
        var serverAddress = Environment.GetEnvironmentVariable("TALVIREN_LICENSE_SERVER_URL") ?? "https://label.licensing.example";
        if (!string.IsNullOrWhiteSpace(serverAddress))
        {
            serverClient = new LicenseServerClient(new HttpClient(), serverAddress);
        }

        return new LicenseService(
            new LocalLicenseStore(),
            new LocalLicenseSessionStore(),
            new WindowsMachineIdentityService(),
            new LocalLicenseUsageStore(),
            serverClient,
            certificateVerifier);
    }

    /// <summary>
    /// Checks the stored activation again online; without an online activation, it only reloads the
    /// local state.
    /// </summary>
    public async Task<LicenseValidationResult> RefreshAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Reloads from the stores rather than using CurrentState, so the stored session's
        // certificate is verified again first.
        var localState = LoadCurrentState();
        if (!localState.HasOnlineActivation)
        {
            SetCurrentState(localState);
            return LicenseValidationResult.Completed("The local license state was refreshed.", localState);
        }

        // Without a server or verifier, an online activation is kept only while its offline grace
        // window lasts.
        if (_serverClient is null || _certificateVerifier is null)
        {
            var offlineState = ApplyOfflineStatus(localState, "The licensing server is not configured.");
            SaveAndSet(offlineState);
            // A grace-period state counts as completed; OfflineVerificationRequired counts as
            // failed.
            return offlineState.Status == LicenseStatus.OfflineVerificationRequired
                ? LicenseValidationResult.Failed(offlineState.Message ?? "Online verification is required.", offlineState)
                : LicenseValidationResult.Completed(offlineState.Message ?? "TalviRen is using the offline grace period.", offlineState);
        }

        try
        {
            var response = await _serverClient.RefreshAsync(
                new RefreshLicensePayload(
                    ActivationId: localState.ActivationId, 
                    ActivationToken: localState.ActivationToken, 
                    MachineCode: _machineCode, 
                    MachineHash: _machineHash, 
                    AppVersion: GetApplicationVersion()),
                cancellationToken);

            var data = response.Data ?? throw new LicenseServerException("The licensing server returned an empty validation response.");
            // A refresh reuses the stored activation token; only activation receives a new one.
            var activationToken = localState.ActivationToken;

            // The new certificate is verified before anything is saved, so a failed check leaves
            // the stored session as it was.
            var updatedState = await CreateStateFromActivationAsync(data, activationToken, response.ServerTimeUtc, cancellationToken);
            // Throws LicenseServerException if the certificate, the activation id or the token is
            // missing, again before anything is saved.
            var updatedSession = CreateLocalSession(data, activationToken);
            
            // The session is saved before the state, so the next load finds the signed certificate
            // behind the new state.
            _licenseSessionStore.Save(updatedSession);
            SaveAndSet(updatedState);
            MarkLicenseEverActivated();
            
            return LicenseValidationResult.Completed(response.Message, updatedState);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // Network failures and timeouts keep the license usable while the offline grace window
            // lasts, instead of failing at once.
            var offlineState = ApplyOfflineStatus(localState, "The licensing server could not be reached.");
            SaveAndSet(offlineState);

            return offlineState.Status == LicenseStatus.OfflineVerificationRequired
                ? LicenseValidationResult.Failed(offlineState.Message ?? exception.Message, offlineState)
                : LicenseValidationResult.Completed(offlineState.Message ?? exception.Message, offlineState);
        }
        catch (LicenseServerException exception)
        {
            // With failClosed, an unknown server error code becomes OfflineVerificationRequired
            // instead of keeping the old status.
            var rejectedState = ApplyServerRejection(localState, exception, failClosed: true);
            SaveAndSet(rejectedState);
            return LicenseValidationResult.Failed(rejectedState.Message ?? exception.Message, rejectedState);
        }
        catch (CryptographicException exception)
        {
            // Reached when the certificate fails verification, and also when it names an unknown
            // type or status, because the parsers throw CryptographicException; both force online
            // verification.
            var invalidCertificateState = localState with
            {
                Status = LicenseStatus.OfflineVerificationRequired,
                Message = "The licensing certificate could not be verified. " + exception.Message
            };
            SaveAndSet(invalidCertificateState);
            return LicenseValidationResult.Failed(invalidCertificateState.Message, invalidCertificateState);
        }
    }
    /// <summary>
    /// Sends a license request for this machine; on success the state becomes PendingApproval,
    /// which still permits free prints.
    /// </summary>
    public async Task<LicenseValidationResult> RequestLicenseAsync(string dealerPhone, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (_serverClient is null)
        {
            return LicenseValidationResult.Failed("The licensing server is not configured in this build.", CurrentState);
        }

        try
        {
            var response = await _serverClient.RequestLicenseAsync(
                new LicenseRequestPayload(
                    MachineCode: _machineCode,
                    MachineHash: _machineHash,
                    DealerPhone: NormalizeDealerPhone(dealerPhone),
                    RequestedLicenseType: null!,
                    DeviceName: Environment.MachineName,
                    OsVersion: Environment.OSVersion.VersionString,
                    AppVersion: GetApplicationVersion()),
                cancellationToken);

            var data = response.Data ?? throw new LicenseServerException("The licensing server returned an empty request response.");
            // Starts from a fresh not-activated state, so earlier activation fields are dropped;
            // the server's time is preferred to the local clock for the request time.
            var pendingState = LicenseState.CreateNotActivated(_machineCode) with
            {
                Status = LicenseStatus.PendingApproval,
                DealerPhone = NormalizeDealerPhone(dealerPhone),
                RequestId = data.RequestId,
                RequestedAtUtc = response.ServerTimeUtc ?? DateTimeOffset.UtcNow,
                LastTrustedServerUtc = response.ServerTimeUtc,
                Message = response.Message
            };

            SaveAndSet(pendingState);
            return LicenseValidationResult.Completed(response.Message, pendingState);
        }
        catch (Exception exception)
        {
            // Any failure, server rejection included, leaves the current state unchanged.
            return LicenseValidationResult.Failed($"The license request could not be submitted. {exception.Message}", CurrentState);
        }
    }

    /// <summary>
    /// Activates a license key on this machine; the key is trimmed, and a blank key is refused
    /// before any network call.
    /// </summary>
    public async Task<LicenseValidationResult> ActivateAsync(string licenseKey, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(licenseKey))
        {
            return LicenseValidationResult.Failed("Enter a license key before activating.", CurrentState);
        }

        if (_serverClient is null || _certificateVerifier is null)
        {
            return LicenseValidationResult.Failed("The activation server is not configured in this build.", CurrentState);
        }

        try
        {
            var response = await _serverClient.ActivateAsync(
                new ActivateLicensePayload(
                    LicenseKey: licenseKey.Trim(),
                    MachineCode: _machineCode,
                    MachineHash: _machineHash,
                    DeviceName: Environment.MachineName,
                    OsVersion: Environment.OSVersion.VersionString,
                    AppVersion: GetApplicationVersion()),
                cancellationToken);

            var data = response.Data ?? throw new LicenseServerException("The licensing server returned an empty activation response.");
            // Here a missing token is a server error, whereas refresh reuses the stored one.
            var activationToken = data.ActivationToken ?? throw new LicenseServerException("The licensing server did not return an activation token.");
            var state = await CreateStateFromActivationAsync(data, activationToken, response.ServerTimeUtc, cancellationToken);
            var session = CreateLocalSession(data, activationToken);
            _licenseSessionStore.Save(session);
            SaveAndSet(state);
            MarkLicenseEverActivated();
            return LicenseValidationResult.Completed(response.Message, state);
        }
        catch (LicenseServerException exception)
        {
            // Without failClosed, an unknown error code keeps the current status; the result is
            // set in memory only and not saved, so a restart reloads the stored state.
            var state = ApplyServerRejection(CurrentState, exception);
            SetCurrentState(state);
            return LicenseValidationResult.Failed(exception.Message, state);
        }
        catch (Exception exception)
        {
            // Network and verification failures leave the state as it was.
            return LicenseValidationResult.Failed("TalviRen could not be activated. " + exception.Message, CurrentState);
        }
    }

    public async Task<LicenseValidationResult> DeactivateAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // With no online activation, clearing is purely local and needs no server.
        if (!CurrentState.HasOnlineActivation)
        {
            _licenseStore.Clear();
            _licenseSessionStore.Clear();
            var cleared = LicenseState.CreateNotActivated(_machineCode);
            SetCurrentState(cleared);
            return LicenseValidationResult.Completed("The local license state was cleared.", cleared);
        }

        if (_serverClient is null)
        {
            return LicenseValidationResult.Failed("The licensing server is required to deactivate this computer.", CurrentState);
        }

        try
        {
            var response = await _serverClient.DeactivateAsync(
                new DeactivateLicensePayload(
                    ActivationId: CurrentState.ActivationId,
                    ActivationToken: CurrentState.ActivationToken,
                    MachineCode: _machineCode,
                    MachineHash: _machineHash,
                    Reason: "Deactivated from the TalviRen About window."),
                cancellationToken);

            // The local stores are cleared only after the server accepts the deactivation; an
            // exception leaves both of them intact.
            _licenseStore.Clear();
            _licenseSessionStore.Clear();
            // The usage record is left alone, so the free allowance stays closed after
            // deactivation.
            var updatedState = LicenseState.CreateNotActivated(_machineCode) with
            {
                LastTrustedServerUtc = response.ServerTimeUtc,
                Message = response.Message
            };

            // SetCurrentState rather than SaveAndSet: the store was just cleared, so the next load
            // also gives a not-activated state.
            SetCurrentState(updatedState);
            return LicenseValidationResult.Completed(response.Message, updatedState);
        }
        catch (Exception exception)
        {
            return LicenseValidationResult.Failed("This computer could not be deactivated. " + exception.Message, CurrentState);
        }
    }

    /// <summary>
    /// Verifies the certificate against this machine's fingerprint hash and the response's
    /// activation id, then builds the state mostly from signed certificate fields; the response
    /// supplies only the masked key, the token and fallback times.
    /// </summary>
    private async Task<LicenseState> CreateStateFromActivationAsync(
        ActivationResponseData data,
        string activationToken,
        DateTimeOffset? serverTimeUtc,
        CancellationToken cancellationToken)
    {
        if (_serverClient is null || _certificateVerifier is null)
        {
            throw new InvalidOperationException("The licensing server components are unavailable.");
        }

        var certificate = await _certificateVerifier.VerifyAsync(
            data.Certificate,
            _machineHash,
            data.ActivationId,
            cancellationToken);

        var licenseType = ParseLicenseType(certificate.LicenseType);
        var licenseStatus = ParseLicenseStatus(certificate.LicenseStatus);

        // Certificate times take precedence; LastValidationUtc falls back from the response, to
        // the server time, to the local clock.
        var state = new LicenseState
        {
            MachineCode = _machineCode,
            LicenseId = certificate.LicenseId,
            ActivationId = certificate.ActivationId,
            ActivationToken = activationToken,
            MaskedLicenseKey = data.MaskedLicenseKey,
            LicenseType = licenseType,
            Status = licenseStatus,
            ProductEdition = certificate.ProductEdition,
            FeatureFlags = certificate.FeatureFlags,
            ActivatedAtUtc = certificate.ActivatedAtUtc ?? data.ActivatedAtUtc,
            ExpiresAtUtc = certificate.ExpiresAtUtc,
            LastValidationUtc = data.LastValidationUtc ?? serverTimeUtc ?? DateTimeOffset.UtcNow,
            LastTrustedServerUtc = serverTimeUtc ?? DateTimeOffset.UtcNow,
            RefreshAfterUtc = certificate.RefreshAfterUtc,
            OfflineGraceDays = certificate.OfflineGraceDays,
            CertificatePayload = data.Certificate.Payload,
            CertificateSignature = data.Certificate.Signature,
            CertificateKeyId = data.Certificate.KeyId,
            Message = "TalviRen is activated on this computer."
        };

        // If the expiry date has passed, it overrides the certificate's signed status.
        return ApplyTimeBasedStatus(state);
    }

    /// <summary>
    /// Its checks run after the certificate has been verified but before anything is saved, so a
    /// failure here stores nothing.
    /// </summary>
    private static LocalLicenseSession CreateLocalSession(ActivationResponseData data, string activationToken)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (data.Certificate is null)
        {
            throw new LicenseServerException("The licensing server did not return a signed certificate.");
        }

        if (string.IsNullOrWhiteSpace(data.ActivationId))
        {
            throw new LicenseServerException("The licensing server did not return an activation identifier.");
        }

        if (string.IsNullOrWhiteSpace(activationToken))
        {
            throw new LicenseServerException("The licensing server did not return an activation token.");
        }

        return new LocalLicenseSession
        {
            Certificate = data.Certificate,
            ActivationId = data.ActivationId,
            ActivationToken = activationToken,
            MaskedLicenseKey = data.MaskedLicenseKey,
            PendingRequest = null,
            LastObservedUtc = null
        };
    }

    /// <summary>
    /// A stored session takes priority over the stored state. A session that is malformed or fails
    /// verification gives OfflineVerificationRequired, which keeps the ids and token so a refresh
    /// can still be sent.
    /// </summary>
    private LicenseState LoadCurrentState()
    {
        var storedState = _licenseStore.Load();
        var storedSession = _licenseSessionStore.Load();

        if (storedSession is not null)
        {
            // Only schema version 1 is understood; any other version needs online verification.
            if (storedSession.SchemaVersion != 1)
            {
                return CreateOfflineVerificationRequiredState(
                    storedSession,
                    storedState,
                    "The local licensing session uses an unsupported schema version.");
            }

            if (storedSession.Certificate is null
                || string.IsNullOrWhiteSpace(storedSession.ActivationId)
                || string.IsNullOrWhiteSpace(storedSession.ActivationToken))
            {
                return CreateOfflineVerificationRequiredState(
                    storedSession,
                    storedState,
                    "The local licensing session is incomplete.");
            }

            try
            {
                // Throwing here sends a missing verifier to the same catch as a failed
                // verification.
                if (_certificateVerifier is null)
                {
                    throw new CryptographicException("The trusted licensing certificate verifier is unavailable.");
                }

                // Uses the synchronous Verify, because this method also runs from the constructor.
                var certificate = _certificateVerifier.Verify(
                    storedSession.Certificate,
                    _machineHash,
                    storedSession.ActivationId,
                    CancellationToken.None);

                // The time-based status is applied after the state is built, so an expired
                // certificate loads as Expired.
                return ApplyTimeBasedStatus(CreateStateFromVerifiedSession(storedSession, certificate));
            }
            catch (Exception exception)
            {
                // Any exception lands here, including an unknown type or status thrown by the
                // parsers.
                return CreateOfflineVerificationRequiredState(
                    storedSession,
                    storedState,
                    "The locally stored licensing certificate could not be verified. " + exception.Message);
            }
        }

        // Neither a session nor a state exists, as on first run or after a deactivation.
        if (storedState is null)
        {
            return LicenseState.CreateNotActivated(_machineCode);
        }

        // A state saved on another machine (machine codes compared without regard to case) is not
        // reused, and none of its fields carry over.
        if (!string.Equals(storedState.MachineCode, _machineCode, StringComparison.OrdinalIgnoreCase))
        {
            return LicenseState.CreateNotActivated(_machineCode) with
            {
                Status = LicenseStatus.MachineMismatch,
                Message = "The locally stored license state belongs to another machine."
            };
        }

        // An online activation without its signed session can't be rebuilt from local data alone.
        if (storedState.HasOnlineActivation)
        {
            return CreateOfflineVerificationRequiredState(
                session: null,
                storedState,
                "The signed local licensing session is missing. Online verification is required to rebuild it.");
        }

        // Only a non-online state whose machine code matches reaches this point.
        return ApplyTimeBasedStatus(storedState);
    }

    /// <summary>
    /// Unlike a fresh activation, both the validation time and the trusted-server time come from
    /// the certificate's issue time, since there is no server response to read them from.
    /// </summary>
    private LicenseState CreateStateFromVerifiedSession(
        LocalLicenseSession session,
        LicenseCertificatePayload certificate)
    {
        var envelope = session.Certificate
            ?? throw new InvalidOperationException("The verified local licensing session does not contain a signed certificate.");
        var licenseType = ParseLicenseType(certificate.LicenseType);
        var licenseStatus = ParseLicenseStatus(certificate.LicenseStatus);

        return new LicenseState
        {
            MachineCode = _machineCode,
            LicenseId = certificate.LicenseId,
            ActivationId = certificate.ActivationId,
            ActivationToken = session.ActivationToken,
            MaskedLicenseKey = session.MaskedLicenseKey,
            LicenseType = licenseType,
            Status = licenseStatus,
            ProductEdition = certificate.ProductEdition,
            FeatureFlags = certificate.FeatureFlags,
            ActivatedAtUtc = certificate.ActivatedAtUtc,
            ExpiresAtUtc = certificate.ExpiresAtUtc,
            LastValidationUtc = certificate.IssuedAtUtc,
            LastTrustedServerUtc = certificate.IssuedAtUtc,
            RefreshAfterUtc = certificate.RefreshAfterUtc,
            OfflineGraceDays = certificate.OfflineGraceDays,
            CertificatePayload = envelope.Payload,
            CertificateSignature = envelope.Signature,
            CertificateKeyId = envelope.KeyId,
            Message = "TalviRen loaded a verified signed license certificate."
        };
    }

    /// <summary>
    /// Each field prefers a non-blank session value and falls back to the stored state; all other
    /// fields reset to not-activated defaults.
    /// </summary>
    private LicenseState CreateOfflineVerificationRequiredState(
        LocalLicenseSession? session,
        LicenseState? storedState,
        string message)
    {
        var activationId = string.IsNullOrWhiteSpace(session?.ActivationId)
            ? storedState?.ActivationId
            : session!.ActivationId;
        var activationToken = string.IsNullOrWhiteSpace(session?.ActivationToken)
            ? storedState?.ActivationToken
            : session!.ActivationToken;
        var maskedLicenseKey = string.IsNullOrWhiteSpace(session?.MaskedLicenseKey)
            ? storedState?.MaskedLicenseKey
            : session!.MaskedLicenseKey;

        return LicenseState.CreateNotActivated(_machineCode) with
        {
            Status = LicenseStatus.OfflineVerificationRequired,
            ActivationId = activationId,
            ActivationToken = activationToken,
            MaskedLicenseKey = maskedLicenseKey,
            Message = message
        };
    }

    /// <summary>
    /// Order matters. Expiry is checked first, so a Revoked license past its date reads as Expired.
    /// Blocking statuses are then kept unchanged. Otherwise, a license within 30 days of expiry,
    /// such as one with 20 days left, becomes ExpiringSoon.
    /// </summary>
    private static LicenseState ApplyTimeBasedStatus(LicenseState state)
    {
        if (state.ExpiresAtUtc.HasValue && state.ExpiresAtUtc.Value <= DateTimeOffset.UtcNow)
        {
            return state with
            {
                Status = LicenseStatus.Expired,
                Message = "The TalviRen license has expired."
            };
        }

        if (state.Status is LicenseStatus.Revoked or LicenseStatus.Suspended or LicenseStatus.Transferred or LicenseStatus.MachineMismatch or LicenseStatus.OfflineVerificationRequired)
        {
            return state;
        }

        // This also applies to GracePeriod: a license in grace that is 10 days from expiry becomes
        // ExpiringSoon, which still prints.
        if (state.ExpiresAtUtc.HasValue && state.ExpiresAtUtc.Value - DateTimeOffset.UtcNow <= TimeSpan.FromDays(30))
        {
            return state with
            {
                Status = LicenseStatus.ExpiringSoon,
                Message = "The TalviRen license is approaching its expiry date."
            };
        }

        return state;
    }

    /// <summary>
    /// Decides whether a failed server check is tolerated: blocking statuses stay as they are, the
    /// grace window keeps the license in use, and after that online verification is required.
    /// </summary>
    private static LicenseState ApplyOfflineStatus(LicenseState state, string reason)
    {
        var timeBasedState = ApplyTimeBasedStatus(state);
        if (timeBasedState.Status is LicenseStatus.Expired or LicenseStatus.Revoked or LicenseStatus.Suspended or LicenseStatus.Transferred or LicenseStatus.MachineMismatch or LicenseStatus.OfflineVerificationRequired)
        {
            return timeBasedState;
        }

        // Grace lasts up to and including OfflineGraceUntilUtc; the message shows that time in
        // local time.
        if (timeBasedState.OfflineGraceUntilUtc is { } offlineGraceUntilUtc && DateTimeOffset.UtcNow <= offlineGraceUntilUtc)
        {
            return timeBasedState with
            {
                Status = LicenseStatus.GracePeriod,
                Message = reason + " TalviRen remains available offline until " +
                    $"{offlineGraceUntilUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}."
            };
        }

        // Past the grace window, or with no grace date at all, the license needs online
        // verification.
        return state with
        {
            Status = LicenseStatus.OfflineVerificationRequired,
            Message = reason + " The offline grace period has ended; online verification is required."
        };
    }

    /// <summary>
    /// Maps server error codes to statuses; an unknown code either keeps the current status or,
    /// with failClosed, forces online verification.
    /// </summary>
    private static LicenseState ApplyServerRejection(LicenseState state, LicenseServerException exception, bool failClosed = false)
    {
        var status = exception.ErrorCode switch
        {
            "machine_mismatch" or "license_bound_to_another_machine" => LicenseStatus.MachineMismatch,
            "license_expired" => LicenseStatus.Expired,
            "license_revoked" or "license_deleted" or "license_not_found" => LicenseStatus.Revoked,
            "license_suspended" or "license_not_active" or "license_not_eligible" => LicenseStatus.Suspended,
            "activation_deleted" or "activation_not_active" or "invalid_activation_session" => LicenseStatus.Transferred,
            _ => failClosed ? LicenseStatus.OfflineVerificationRequired : state.Status
        };

        return state with
        {
            Status = status,
            Message = exception.Message
        };
    }

    /// <summary>
    /// The state is saved before memory is updated, so StateChanged listeners see a state that is
    /// already stored.
    /// </summary>
    private void SaveAndSet(LicenseState state)
    {
        _licenseStore.Save(state);
        SetCurrentState(state);
    }

    private void SetCurrentState(LicenseState state)
    {
        // An equal state still replaces the field but raises no StateChanged.
        if (Equals(_currentState, state))
        {
            _currentState = state;
            return;
        }

        _currentState = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void EnsureUsageRecord()
    {
        _ = LoadOrCreateUsage();
    }

    /// <summary>
    /// An existing record is kept only when it has schema version 1 and a matching machine code.
    /// </summary>
    private LocalLicenseUsage LoadOrCreateUsage()
    {
        var existing = _licenseUsageStore.Load();
        if (existing is not null && existing.SchemaVersion == 1
            && string.Equals(existing.MachineCode, _machineCode, StringComparison.OrdinalIgnoreCase))
        {
            return existing;
        }

        if (existing is not null)
        {
            // Any other existing record, from another machine or schema, is replaced by one that
            // marks the allowance as spent and the machine as previously activated, so a
            // mismatched record yields no free prints.
            var recovered = new LocalLicenseUsage
            {
                MachineCode = _machineCode,
                FirstSeenUtc = DateTimeOffset.UtcNow,
                InitialPrintLimit = 10,
                InitialPrintsUsed = 10,
                HasEverActivatedLicense = true
            };
            _licenseUsageStore.Save(recovered);
            return recovered;
        }

        // With no record at all, a new allowance of 10 prints starts.
        var created = new LocalLicenseUsage
        {
            MachineCode = _machineCode,
            FirstSeenUtc = DateTimeOffset.UtcNow,
            InitialPrintLimit = 10,
            InitialPrintsUsed = 0,
            HasEverActivatedLicense = false
        };
        _licenseUsageStore.Save(created);
        return created;
    }

    /// <summary>
    /// Saves only the first time, so FirstActivatedUtc keeps its first value.
    /// </summary>
    private void MarkLicenseEverActivated()
    {
        var usage = LoadOrCreateUsage();
        if (usage.HasEverActivatedLicense)
        {
            return;
        }

        _licenseUsageStore.Save(
            usage with
            {
                HasEverActivatedLicense = true,
                FirstActivatedUtc = DateTimeOffset.UtcNow
            });
    }

    /// <summary>
    /// An online activation, any license id, or any status other than NotActivated and
    /// PendingApproval counts as activated.
    /// </summary>
    private static bool RepresentsActivatedLicense(LicenseState state)
    {
        return state.HasOnlineActivation
            || !string.IsNullOrWhiteSpace(state.LicenseId)
            || state.Status is LicenseStatus.Active
                or LicenseStatus.ExpiringSoon
                or LicenseStatus.GracePeriod
                or LicenseStatus.Expired
                or LicenseStatus.Revoked
                or LicenseStatus.Suspended
                or LicenseStatus.Transferred
                or LicenseStatus.MachineMismatch
                or LicenseStatus.OfflineVerificationRequired;
    }

    private static string? NormalizeDealerPhone(string? dealerPhone)
    {
        if (string.IsNullOrWhiteSpace(dealerPhone))
        {
            return null;
        }

        return dealerPhone.Trim();
    }

    private static string GetApplicationVersion()
    {
        var assembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        return assembly.GetName().Version?.ToString() ?? "0.0.0.0";
    }

    /// <summary>
    /// Input is trimmed and lower-cased, so " Active " parses; an unknown value throws
    /// CryptographicException, which callers treat like a failed certificate check.
    /// </summary>
    private static LicenseStatus ParseLicenseStatus(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "active" => LicenseStatus.Active,
            "expiring_soon" => LicenseStatus.ExpiringSoon,
            "grace_period" => LicenseStatus.GracePeriod,
            "expired" => LicenseStatus.Expired,
            "revoked" => LicenseStatus.Revoked,
            "suspended" => LicenseStatus.Suspended,
            "transferred" => LicenseStatus.Transferred,
            _ => throw new CryptographicException("The signed licensing certificate contains an unsupported license status.")
        };
    }

    /// <summary>
    /// Parses like ParseLicenseStatus: trimmed and lower-cased input, and a CryptographicException
    /// for any type not listed.
    /// </summary>
    private static LicenseType ParseLicenseType(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "trial_30_days" => LicenseType.Trial30Days,
            "annual_1_year" => LicenseType.Annual1Year,
            "annual_2_years" => LicenseType.Annual2Years,
            "annual_3_years" => LicenseType.Annual3Years,
            "perpetual" => LicenseType.Perpetual,
            "tester" => LicenseType.Tester,
            "internal" => LicenseType.Internal,
            _ => throw new CryptographicException("The signed licensing certificate contains an unsupported license type.")
        };
    }
}
