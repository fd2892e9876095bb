/*
 * Shows build details and the licence state held by an ILicenseService, and lets the operator run
 * the service's request, activate, refresh and deactivate operations from buttons. The constructor
 * subscribes to the service's StateChanged event and renders the cached state once; Loaded then
 * starts a silent refresh, and Closed removes the subscription. Every server call goes through
 * RunOperationAsync, which disables controls with SetBusy, renders the returned state through
 * DisplayLicenseState and can replace the message line with the result text. DisplayLicenseState
 * is the single rendering path: it fills the detail grid, then recomputes colours, the header
 * badge and the licence-management section. The only state the window keeps itself is the
 * activation-options expanded flag, which several handlers read, set and reset.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using TalviRen.App.Services.Licensing;

namespace TalviRen.App.Views.Windows;

/// <summary>
/// Represents TalviRen and its license state.
/// </summary>
public partial class AboutWindow : Window
{
    /// <summary>
    /// CurrentState is read from the service each time it is needed rather than cached here, so
    /// every render and every SetBusy call reflects the service's latest state.
    /// </summary>
    private readonly ILicenseService _licenseService;
    /// <summary>
    /// Built once in the constructor and read only by DisplayApplicationInformation.
    /// </summary>
    private readonly LicenseApplicationInfo _applicationInfo;

    /// <summary>
    /// Matters only while HasUsableOnlineLicense is true; without a usable licence the activation
    /// editor is shown whatever this holds. A successful operation that yields a usable licence
    /// clears it, and a deactivation that removes the online activation sets it.
    /// </summary>
    private bool _activationOptionsExpanded;

    /// <summary>
    /// Initializes a new instance of <see cref="AboutWindow"/>.
    /// </summary>
    public AboutWindow(ILicenseService licenseService)
    {
        // Checked before anything else because the event subscription and state reads below depend
        // on the service.
        _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
        _applicationInfo = LicenseApplicationInfo.Create();

        // Must run before any named control is touched, which the Display methods and SetBusy
        // below all do.
        InitializeComponent();

        Loaded += AboutWindow_Loaded;
        Closed += AboutWindow_Closed;
        // The service holds a reference to this window through the handler until Closed removes
        // it.
        _licenseService.StateChanged += LicenseService_StateChanged;

        // Renders the cached state at once so the window is filled in while the Loaded refresh is
        // still running; SetBusy(false) then sets the initial enabled flags from that same state.
        DisplayApplicationInformation();
        DisplayLicenseState(_licenseService.CurrentState);
        SetBusy(false);
    }

    /// <summary>
    /// Refreshes the license state after the window opens.
    /// </summary>
    private async void AboutWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Passing false keeps the message built from the state instead of the refresh result text;
        // RunOperationAsync catches exceptions, so none escapes this async void handler, and a
        // failure still shows its message.
        await RefreshLicenseStateAsync(showResultMessage: false);
    }

    /// <summary>
    /// Removes the license-state subscription when the window closes.
    /// </summary>
    private void AboutWindow_Closed(object? sender, EventArgs e)
    {
        _licenseService.StateChanged -= LicenseService_StateChanged;
    }

    /// <summary>
    /// Updates the visible license details when the shared state changes.
    /// </summary>
    private void LicenseService_StateChanged(object? sender, EventArgs e)
    {
        // StateChanged may be raised off the UI thread, and WPF controls may only be changed on
        // their dispatcher thread, so the render is queued there; CurrentState is read when the
        // queued call runs, not when the event fired.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => DisplayLicenseState(_licenseService.CurrentState));
            return;
        }

        DisplayLicenseState(_licenseService.CurrentState);
    }

    /// <summary>
    /// Displays stable build and server information.
    /// </summary>
    private void DisplayApplicationInformation()
    {
        ProductNameText.Text = _applicationInfo.ProductName;
        VersionText.Text = _applicationInfo.Version;
        InformationalVersionText.Text = _applicationInfo.InformationalVersion;
        CopyrightText.Text = _applicationInfo.Copyright;
        // LicensingServerConfigured picks one of two fixed sentences.
        ServerInformationText.Text = _applicationInfo.LicensingServerConfigured
            ? "Connected to the TalviRen licensing service. Activation, validation, deactivation and print-license checks are available."
            : "The licensing service is not configured in this build.";
    }

    /// <summary>
    /// Displays the current license state without exposing the full key or signed response.
    /// </summary>
    private void DisplayLicenseState(LicenseState state)
    {
        MachineCodeTextBox.Text = state.MachineCode;

        LicenseStatusBadgeText.Text = GetStatusText(state.Status);
        LicenseTypeText.Text = GetLicenseTypeText(state.LicenseType);
        // Null, empty and whitespace-only values all show the same dash placeholder, as do the
        // edition and the dates below.
        MaskedLicenseKeyText.Text = string.IsNullOrWhiteSpace(state.MaskedLicenseKey) ? "—" : state.MaskedLicenseKey;
        ProductEditionText.Text = string.IsNullOrWhiteSpace(state.ProductEdition) ? "—" : state.ProductEdition;

        // The label and value are collapsed together, so a state without a request ID leaves no
        // empty row in the grid.
        var hasRequestId = !string.IsNullOrWhiteSpace(state.RequestId);
        RequestIdLabelText.Visibility = hasRequestId ? Visibility.Visible : Visibility.Collapsed;
        RequestIdText.Visibility = hasRequestId ? Visibility.Visible : Visibility.Collapsed;
        RequestIdText.Text = hasRequestId ? state.RequestId! : string.Empty;

        ActivationDateText.Text = FormatDate(state.ActivatedAtUtc);
        ExpiryDateText.Text = GetExpiryText(state);
        RemainingTimeText.Text = GetRemainingTimeText(state);
        LastValidationText.Text = FormatDate(state.LastValidationUtc);

        // The box is written only when the state carries a phone, so a state without one leaves
        // whatever the operator typed in place.
        if (!string.IsNullOrWhiteSpace(state.DealerPhone))
        {
            DealerPhoneTextBox.Text = state.DealerPhone;
        }

        // RunOperationAsync may replace this text straight afterwards when it shows an operation
        // result.
        OperationMessageText.Text = CreateOperationMessage(state);

        // Also sets the message text colour, which RunOperationAsync overrides after this method
        // returns when it shows a result.
        ApplyStatusAppearance(state.Status);
        UpdateHeaderLicenseBadge(state);
        UpdateLicenseManagement(state);
    }

    /// <summary>
    /// Adds the current limited-trial remaining count without hiding a licensing message from the server.
    /// </summary>
    private string CreateOperationMessage(LicenseState state)
    {
        // A null message is treated as empty so it can be tested and joined below.
        var baseMessage = state.Message ?? string.Empty;

        // The count is added only for these two statuses and only when the service reports a
        // number. Example: message "Awaiting approval." with 3 remaining gives "Awaiting approval.
        // Initial print allowance remaining: 3."; an empty message gives just the count sentence.
        var isLimitedTrialStatus = state.Status is LicenseStatus.NotActivated or LicenseStatus.PendingApproval;
        var remainingPrints = _licenseService.RemainingInitialPrints;

        if (isLimitedTrialStatus && remainingPrints is { } value)
        {
            var remainingText = $"Initial print allowance remaining: {value}.";

            return string.IsNullOrWhiteSpace(baseMessage)
                ? remainingText
                : $"{baseMessage} {remainingText}";
        }

        return baseMessage;
    }

    /// <summary>
    /// Updates the compact licensing badge shown in the window header.
    /// </summary>
    private void UpdateHeaderLicenseBadge(LicenseState state)
    {
        HeaderLicenseBadgeText.Text = GetHeaderLicenseText(state);

        // New brushes are built on every update instead of being reused.
        var (background, foreground) = GetHeaderLicenseColors(state.Status);

        HeaderLicenseBadge.Background = new SolidColorBrush(background);
        HeaderLicenseBadgeText.Foreground = new SolidColorBrush(foreground);
    }

    /// <summary>
    /// Returns the concise status/type text displayed beside the product version.
    /// </summary>
    private string GetHeaderLicenseText(LicenseState state)
    {
        // Order matters: ExpiringSoon and GracePeriod are answered before Active, and the trial
        // count below takes precedence over the "Pending approval" label, which is reached only
        // when no count is known.
        if (state.Status == LicenseStatus.ExpiringSoon)
        {
            var warningType = state.LicenseType switch
            {
                LicenseType.Trial30Days => "30-day trial · expiring",
                LicenseType.Tester => "Tester license · expiring",
                _ => "Licensed · expiring"
            };

            return warningType;
        }

        if (state.Status == LicenseStatus.GracePeriod)
        {
            return "Offline grace";
        }

        if (state.Status == LicenseStatus.Active)
        {
            return state.LicenseType switch
            {
                LicenseType.Trial30Days => "30-day trial",
                LicenseType.Tester => "Tester license",
                LicenseType.Internal => "Internal license",
                LicenseType.UnlicensedTrial => "Free trial",
                _ => "Licensed"
            };
        }

        // Example: a count of 1 gives "Free trial · 1 print"; 0 or 7 use the plural form, as in
        // "Free trial · 7 prints".
        if (state.Status is LicenseStatus.NotActivated or LicenseStatus.PendingApproval)
        {
            var remainingPrints = _licenseService.RemainingInitialPrints;

            if (remainingPrints is { } value)
            {
                return value == 1
                    ? "Free trial · 1 print"
                    : $"Free trial · {value} prints";
            }
        }

        // Reached for every status not answered above, including NotActivated with no known count;
        // unlisted statuses fall to "Not activated".
        return state.Status switch
        {
            LicenseStatus.PendingApproval => "Pending approval",
            LicenseStatus.Expired => "Expired",
            LicenseStatus.Revoked => "Revoked",
            LicenseStatus.Suspended => "Suspended",
            LicenseStatus.Transferred => "Transferred",
            LicenseStatus.MachineMismatch => "Machine mismatch",
            LicenseStatus.OfflineVerificationRequired => "Verification required",
            _ => "Not activated"
        };
    }

    /// <summary>
    /// Updates the simplified License management area.
    /// </summary>
    private void UpdateLicenseManagement(LicenseState state)
    {
        var hasActiveOnlineLicense = HasUsableOnlineLicense(state);

        LicenseManagementSummaryText.Text = GetLicenseManagementSummary(state);

        // The toggle is needed only while a usable licence exists, because otherwise the editor is
        // always visible.
        ToggleActivationOptionsButton.Visibility = hasActiveOnlineLicense
            ? Visibility.Visible
            : Visibility.Collapsed;

        // The caption follows the flag even while the button is collapsed, so it is correct as
        // soon as it reappears.
        ToggleActivationOptionsButton.Content = _activationOptionsExpanded
            ? "Hide activation options"
            : "Activation options...";

        // No usable licence shows the editor; a usable licence with the flag set shows the editor
        // plus the already-active notice; a usable licence with the flag clear hides both.
        var showActivationEditor = !hasActiveOnlineLicense || _activationOptionsExpanded;
        ActivationEditorPanel.Visibility = showActivationEditor
            ? Visibility.Visible
            : Visibility.Collapsed;

        ActiveLicenseNoticeBorder.Visibility = hasActiveOnlineLicense && _activationOptionsExpanded
            ? Visibility.Visible
            : Visibility.Collapsed;

        // Depends only on HasOnlineActivation, so the button also appears for a stored activation
        // whose status is Expired, Revoked or similar.
        DeactivateButton.Visibility = state.HasOnlineActivation
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Returns whether the stored online licence can currently be used.
    /// </summary>
    private static bool HasUsableOnlineLicense(LicenseState state)
    {
        // Both conditions are required: a stored online activation alone is not enough, and
        // PendingApproval or OfflineVerificationRequired do not count as usable.
        return state.HasOnlineActivation &&
            state.Status is
            LicenseStatus.Active or
            LicenseStatus.ExpiringSoon or
            LicenseStatus.GracePeriod;
    }

    /// <summary>
    /// Creates the summary shown at the top of the Activation options section.
    /// </summary>
    private string GetLicenseManagementSummary(LicenseState state)
    {
        // The licence type is consulted only for a usable licence; otherwise the status alone
        // picks the sentence.
        if (HasUsableOnlineLicense(state))
        {
            return state.LicenseType switch
            {
                LicenseType.Trial30Days =>
                    "This computer is activated with a trial license. Trial output includes the evaluation watermark.",
                LicenseType.Tester =>
                    "This computer is activated with a tester license. Tester output includes the test watermark.",
                _ =>
                    "This computer is activated and ready to use."
            };
        }

        // The default arm covers NotActivated and unlisted statuses. Example: a count of 5 gives
        // the "initial 5 print(s) remaining" sentence, 0 gives the allowance-used sentence, and no
        // count gives the plain enter-a-key prompt.
        return state.Status switch
        {
            LicenseStatus.PendingApproval =>
                "The license request is awaiting approval. You can check again or activate with a license key.",
            LicenseStatus.Expired =>
                "The current license has expired. Enter an eligible license key to continue printing.",
            LicenseStatus.Revoked =>
                "The current license has been revoked. Enter another eligible license key to continue.",
            LicenseStatus.Suspended =>
                "The current license is suspended. Check the license status or activate another eligible key.",
            LicenseStatus.Transferred =>
                "This activation is no longer valid on this computer. Activate an eligible key to continue.",
            LicenseStatus.MachineMismatch =>
                "The stored license does not belong to this computer. Activate a license for this machine.",
            LicenseStatus.OfflineVerificationRequired =>
                "Online verification is required before licensed printing can continue.",
            _ =>
                _licenseService.RemainingInitialPrints is { } remainingPrints
                    ? remainingPrints > 0
                        ? $"TalviRen is not activated. You can use the initial {remainingPrints} print(s) remaining or activate a license."
                        : "The initial print allowance has been used. Activate a license to continue printing."
                    : "Enter a license key to activate TalviRen on this computer.",
        };
    }

    private void ToggleActivationOptionsButton_Click(object sender, RoutedEventArgs e)
    {
        // Only the management section is re-rendered; the enabled flags set by SetBusy are left as
        // they are.
        _activationOptionsExpanded = !_activationOptionsExpanded;
        UpdateLicenseManagement(_licenseService.CurrentState);
    }

    /// <summary>
    /// Applies a simple colour-coded appearance to the license status.
    /// </summary>
    private void ApplyStatusAppearance(LicenseStatus status)
    {
        // Statuses are grouped into five palettes, and the default arm covers NotActivated and any
        // unlisted value. The text colour is used for both the badge text and the message text.
        var (badgeColour, textColour, messageBackground, messageBorder) = status switch
        {
            LicenseStatus.Active => (
                Color.FromRgb(232, 245, 233),
                Color.FromRgb(27, 94, 32),
                Color.FromRgb(245, 251, 246),
                Color.FromRgb(200, 230, 201)
            ),
            LicenseStatus.PendingApproval => (
                Color.FromRgb(255, 248, 225),
                Color.FromRgb(109, 76, 65),
                Color.FromRgb(255, 252, 242),
                Color.FromRgb(255, 224, 130)
            ),
            LicenseStatus.ExpiringSoon or
            LicenseStatus.GracePeriod or
            LicenseStatus.OfflineVerificationRequired => (
                Color.FromRgb(255, 243, 224),
                Color.FromRgb(230, 81, 0),
                Color.FromRgb(255, 249, 240),
                Color.FromRgb(255, 204, 128)
            ),
            LicenseStatus.Expired or
            LicenseStatus.Revoked or
            LicenseStatus.MachineMismatch or
            LicenseStatus.Suspended or
            LicenseStatus.Transferred => (
                Color.FromRgb(255, 235, 238),
                Color.FromRgb(183, 28, 28),
                Color.FromRgb(255, 247, 248),
                Color.FromRgb(255, 205, 210)
            ),
            _ => (
                Color.FromRgb(236, 239, 241),
                Color.FromRgb(69, 90, 100),
                Color.FromRgb(247, 249, 250),
                Color.FromRgb(225, 230, 233)
            )
        };

        LicenseStatusBadge.Background = new SolidColorBrush(badgeColour);
        LicenseStatusBadgeText.Foreground = new SolidColorBrush(textColour);
        LicenseMessageBorder.Background = new SolidColorBrush(messageBackground);
        LicenseMessageBorder.BorderBrush = new SolidColorBrush(messageBorder);
        OperationMessageText.Foreground = new SolidColorBrush(textColour);
    }

    /// <summary>
    /// Returns the compact badge colours for an overall licence status.
    /// </summary>
    private static (Color Background, Color Foreground) GetHeaderLicenseColors(LicenseStatus status)
    {
        // Uses the same grouping as ApplyStatusAppearance, except that PendingApproval shares the
        // warning group here while it has its own palette in the status panel.
        return status switch
        {
            LicenseStatus.Active => (
                Color.FromRgb(200, 230, 201),
                Color.FromRgb(27, 94, 32)),
            LicenseStatus.PendingApproval or
            LicenseStatus.ExpiringSoon or
            LicenseStatus.GracePeriod or
            LicenseStatus.OfflineVerificationRequired => (
                Color.FromRgb(255, 224, 178),
                Color.FromRgb(191, 54, 12)),
            LicenseStatus.Expired or
            LicenseStatus.Revoked or
            LicenseStatus.MachineMismatch or
            LicenseStatus.Suspended or
            LicenseStatus.Transferred => (
                Color.FromRgb(255, 205, 210),
                Color.FromRgb(183, 28, 28)),
            _ => (
                Color.FromRgb(69, 90, 100),
                Colors.White)
        };
    }

    /// <summary>
    /// Copies the local machine code to the clipboard.
    /// </summary>
    private void CopyMachineCodeButton_Click(object sender, RoutedEventArgs e)
    {
        // CopyTextToClipboard returns without a message when the box is empty or whitespace.
        CopyTextToClipboard(MachineCodeTextBox.Text, "Machine code copied to the clipboard.");
    }

    /// <summary>
    /// Requests a licence for this computer.
    /// </summary>
    private async void RequestLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        await RunOperationAsync(async () =>
        {
            // The dealer phone is passed as typed; this window does not check it.
            var result = await _licenseService.RequestLicenseAsync(DealerPhoneTextBox.Text);

            // When a payload comes back it is placed on the clipboard and the message is extended
            // on a copy of the record made with "with"; an exception from the clipboard lands in
            // RunOperationAsync's catch.
            if (!string.IsNullOrWhiteSpace(result.RequestPayload))
            {
                Clipboard.SetText(result.RequestPayload);

                return result with
                {
                    Message = result.Message + " The request details were copied to the clipboard."
                };
            }

            return result;
        });
    }

    /// <summary>
    /// Activates using the licence key entered by the operator.
    /// </summary>
    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // The key is read when the button is clicked and is cleared only by RunOperationAsync
        // after a success that leaves a usable licence.
        await RunOperationAsync(() => _licenseService.ActivateAsync(LicenseKeyPasswordBox.Password));
    }

    /// <summary>
    /// Checks the pending or stored licence state again.
    /// </summary>
    private async void CheckAgainButton_Click(object sender, RoutedEventArgs e)
    {
        await RefreshLicenseStateAsync(showResultMessage: true);
    }

    /// <summary>
    /// Deactivates the current computer after user confirmation.
    /// </summary>
    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        // Passing this window as owner makes the box modal to it; any answer but Yes returns
        // before anything is sent.
        var confirmation = MessageBox.Show(
            this,
            "Deactivate this computer on the TalviRen licensing server?\n\nThe key will become available for another computer after the server confirms the request.",
            "Deactivate TalviRen",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        // RunOperationAsync has already rendered the returned state and restored the controls by
        // the time this returns, even after an exception.
        await RunOperationAsync(() => _licenseService.DeactivateAsync());

        // Reads the service state, not the result, so it also runs after a failed call if the
        // activation is gone. While no usable licence exists the editor is visible anyway; the
        // flag keeps it expanded with the notice if a usable licence appears before a successful
        // operation clears it.
        if (!_licenseService.CurrentState.HasOnlineActivation)
        {
            _activationOptionsExpanded = true;
            UpdateLicenseManagement(_licenseService.CurrentState);
        }
    }

    /// <summary>
    /// Refreshes the license state, optionally displaying the result message.
    /// </summary>
    private async Task RefreshLicenseStateAsync(bool showResultMessage)
    {
        // The same busy, render and error path as the button operations, with the result message
        // shown or suppressed as the caller asks.
        await RunOperationAsync(() => _licenseService.RefreshAsync(), showResultMessage);
    }

    /// <summary>
    /// Runs a licensing operation with consistent busy state and error handling.
    /// </summary>
    private async Task RunOperationAsync(
        Func<Task<LicenseValidationResult>> operation,
        bool showResultMessage = true)
    {
        // Controls are disabled before the await, so a second click cannot start an overlapping
        // operation.
        SetBusy(true);

        try
        {
            var result = await operation();

            // The editor is collapsed and the key cleared only on success with a usable licence;
            // after a failure the typed key stays for a retry. This runs before
            // DisplayLicenseState so the section is rendered with the cleared flag.
            if (result.Success && HasUsableOnlineLicense(result.State))
            {
                _activationOptionsExpanded = false;
                LicenseKeyPasswordBox.Clear();
            }

            DisplayLicenseState(result.State);

            // The result text replaces the message built by CreateOperationMessage, including any
            // trial count it added.
            if (showResultMessage)
            {
                OperationMessageText.Text = result.Message;
                OperationMessageText.Foreground = result.Success
                    ? new SolidColorBrush(Color.FromRgb(46, 125, 50))
                    : new SolidColorBrush(Color.FromRgb(183, 28, 28));
            }
        }
        catch (Exception exception)
        {
            // After an exception the previously displayed state stays on screen; only the message
            // line changes.
            OperationMessageText.Text = "The licensing operation failed. " + exception.Message;
            OperationMessageText.Foreground = new SolidColorBrush(Color.FromRgb(183, 28, 28));
        }
        finally
        {
            // Runs on success and on failure, so the cursor is restored and the controls are never
            // left disabled.
            SetBusy(false);
        }
    }

    /// <summary>
    /// Enables or disables controls while the window is communicating with the licensing server.
    /// </summary>
    private void SetBusy(bool isBusy)
    {
        // A null cursor lets the window fall back to its inherited default.
        Cursor = isBusy ? Cursors.Wait : null;

        // Enablement follows the service's CurrentState rather than any result passed in, so it is
        // only as current as the service's own state.
        var state = _licenseService.CurrentState;
        var hasActiveOnlineLicense = HasUsableOnlineLicense(state);

        // The request and activation inputs stay disabled while a usable licence exists, matching
        // the notice that asks for deactivation first; Check again and the toggle are blocked only
        // while busy.
        DealerPhoneTextBox.IsEnabled = !isBusy && !hasActiveOnlineLicense;
        LicenseKeyPasswordBox.IsEnabled = !isBusy && !hasActiveOnlineLicense;
        RequestLicenseButton.IsEnabled = !isBusy && !hasActiveOnlineLicense;
        ActivateButton.IsEnabled = !isBusy && !hasActiveOnlineLicense;
        CheckAgainButton.IsEnabled = !isBusy;
        DeactivateButton.IsEnabled = !isBusy && state.HasOnlineActivation;
        ToggleActivationOptionsButton.IsEnabled = !isBusy;
    }

    /// <summary>
    /// Copies non-secret text to the clipboard and reports the result.
    /// </summary>
    private void CopyTextToClipboard(string? text, string successMessage)
    {
        // Null, empty or whitespace text returns without changing the message line.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        try
        {
            // The success or failure text replaces whatever message was showing.
            Clipboard.SetText(text);
            OperationMessageText.Text = successMessage;
            OperationMessageText.Foreground = new SolidColorBrush(Color.FromRgb(46, 125, 50));
        }
        catch (Exception exception)
        {
            OperationMessageText.Text = "The clipboard could not be updated. " + exception.Message;
            OperationMessageText.Foreground = new SolidColorBrush(Color.FromRgb(183, 28, 28));
        }
    }

    /// <summary>
    /// Closes the window.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Formats the expiry date or returns a useful unlimited/unknown label.
    /// </summary>
    private static string GetExpiryText(LicenseState state)
    {
        // An explicit expiry date always wins over the licence type.
        if (state.ExpiresAtUtc.HasValue)
        {
            return FormatDate(state.ExpiresAtUtc);
        }

        // With no date, only an online-activated Perpetual or Internal licence is shown as
        // open-ended; everything else gets the placeholder.
        if (state.HasOnlineActivation && state.LicenseType is
            LicenseType.Perpetual or
            LicenseType.Internal)
        {
            return "No expiry";
        }

        return "—";
    }

    /// <summary>
    /// Formats the remaining time in a concise operator-facing form.
    /// </summary>
    private static string GetRemainingTimeText(LicenseState state)
    {
        // Same precedence as GetExpiryText, but with "Unlimited" as the open-ended label.
        if (!state.ExpiresAtUtc.HasValue)
        {
            if (state.HasOnlineActivation && state.LicenseType is
                LicenseType.Perpetual or
                LicenseType.Internal)
            {
                return "Unlimited";
            }

            return "—";
        }

        // A known expiry date with no RemainingDays still shows the placeholder; this method never
        // derives days from the date itself.
        if (!state.RemainingDays.HasValue)
        {
            return "—";
        }

        // Example: 0 gives "Expired", 1 gives "1 day", and 14 gives "14 days"; every value other
        // than 0 and 1 uses the plural arm.
        return state.RemainingDays.Value switch
        {
            0 => "Expired",
            1 => "1 day",
            var days => $"{days} days"
        };
    }

    /// <summary>
    /// Formats a date for operator display.
    /// </summary>
    private static string FormatDate(DateTimeOffset? dateTime)
    {
        // Converted to the machine's local time and shown with a fixed year-first 24-hour pattern;
        // null gives the dash placeholder.
        return dateTime.HasValue
            ? dateTime.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss")
            : "—";
    }

    /// <summary>
    /// Converts the stable status value to a human-readable label.
    /// </summary>
    private static string GetStatusText(LicenseStatus status)
    {
        // Unlisted enum values fall back to their enum name instead of throwing.
        return status switch
        {
            LicenseStatus.NotActivated => "Not activated",
            LicenseStatus.PendingApproval => "Pending approval",
            LicenseStatus.Active => "Active",
            LicenseStatus.ExpiringSoon => "Expiring soon",
            LicenseStatus.GracePeriod => "Grace period",
            LicenseStatus.Expired => "Expired",
            LicenseStatus.Revoked => "Revoked",
            LicenseStatus.MachineMismatch => "Machine mismatch",
            LicenseStatus.OfflineVerificationRequired => "Verification required",
            LicenseStatus.Suspended => "Suspended",
            LicenseStatus.Transferred => "Transferred",
            _ => status.ToString()
        };
    }

    /// <summary>
    /// Converts the stable licence type value to a human-readable label.
    /// </summary>
    private static string GetLicenseTypeText(LicenseType licenseType)
    {
        // Unlisted licence types fall back to their enum name, as GetStatusText does.
        return licenseType switch
        {
            LicenseType.UnlicensedTrial => "Initial trial",
            LicenseType.Trial30Days => "30-day trial",
            LicenseType.Annual1Year => "1-year license",
            LicenseType.Annual2Years => "2-year license",
            LicenseType.Annual3Years => "3-year license",
            LicenseType.Perpetual => "Perpetual license",
            LicenseType.Tester => "Tester license",
            LicenseType.Internal => "Internal license",
            _ => licenseType.ToString()
        };
    }
}
