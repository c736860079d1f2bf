/*
 * Backs a license status screen by reading the static LicenseService state, wrapping its server
 * calls for activation, deactivation, key recovery, store claims and checkout, and raising
 * PropertyChanged so bindings re-read the computed properties. Hosts supply behaviour through
 * delegate properties such as status providers, URL providers, a URL opener, a deactivation
 * confirmation and change callbacks; a null delegate is skipped or a default is used. Most server
 * operations go through RunAsync, which drops a call while another is running, turns exceptions
 * into OperationStatus and always clears IsBusy. Most displayed values are computed on each read,
 * so state changes are followed by NotifyAllStatusProperties or targeted notifications, and
 * LicenseService.StateChanged triggers the same refresh. A store claim takes two steps:
 * RequestStoreClaimAsync stores a pending key and email, and ConfirmStoreClaimAsync requires both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace drarenix.Tools.Licensing;

public sealed class LicenseStatusViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Set only when a store claim returns VerificationRequired and cleared only after the claimed
    /// key activates; while it is non-blank, HasPendingStoreClaim is true.
    /// </summary>
    private string _pendingStoreClaimKey;
    /// <summary>
    /// The email captured with the pending key. Confirmation sends this value, not the current
    /// StoreClaimEmail, so editing the text box afterwards does not change which address is
    /// confirmed.
    /// </summary>
    private string _pendingStoreClaimEmail;
    private bool _isBusy;
    /// <summary>
    /// Becomes true after the first RefreshPurchaseOptionsAsync and is never reset. Until then
    /// CanOpenStripeCheckout stays false when no fixed checkout URL is set.
    /// </summary>
    private bool _purchaseOptionsLoaded;
    private bool _isChangingLicenseKey;
    private string _licenseKeyInput = "";
    private string _recoveryEmail = "";
    private string _recoveryCode = "";
    private string _storeClaimEmail = "";
    private string _storeClaimCode = "";
    private string _operationStatus = "";
    private string _recoveryStatus = "";
    private string _storeClaimStatus = "";
    /// <summary>
    /// Starts as an empty array so the derived purchase properties can be read before any options
    /// have been loaded.
    /// </summary>
    private PurchaseOption[] _purchaseOptions = Array.Empty<PurchaseOption>();

    public LicenseStatusTextProvider Texts { get; } = new();
    /// <summary>
    /// Provider, environment and language are passed to GetPurchaseOptionsAsync. Changing them
    /// afterwards has no effect until RefreshPurchaseOptionsAsync runs again.
    /// </summary>
    public string PurchaseProvider { get; set; } = "stripe";
    public string PurchaseEnvironment { get; set; } = "live";
    public string PurchaseLanguage { get; set; } = "de";
    /// <summary>
    /// These visibility flags and the other plain auto-properties raise no change notification, so
    /// they must be set before the view binds.
    /// </summary>
    public bool ShowMicrosoftStoreSection { get; set; } = true;
    public bool ShowRecoverySection { get; set; } = true;
    public bool ShowStripeCheckoutButton { get; set; } = true;
    /// <summary>
    /// Written only by RefreshPurchaseOptionsAsync, trimmed, and empty when the server sends
    /// nothing. That method raises the notifications for the three URLs.
    /// </summary>
    public string PrivacyUrl { get; private set; } = "";
    public string TermsUrl { get; private set; } = "";
    public string WithdrawalUrl { get; private set; } = "";

    public LicenseStatusViewModel()
    {
        // The handler ignores the event argument and re-raises every computed status property, so
        // server-side state changes reach the view without any command being run.
        LicenseService.StateChanged += _ => NotifyAllStatusProperties();
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Called at the start of RefreshAsync and, through NotifyHostLicenseChangedAsync, after every
    /// local license change.
    /// </summary>
    public Func<Task>? RefreshHostLicenseStatusAsync { get; set; }

    /// <summary>
    /// Invoked on every read of StoreStatus; a null provider yields an empty string.
    /// </summary>
    public Func<string>? StoreStatusProvider { get; set; }

    /// <summary>
    /// Queried on every read of StoreButtonText, IsEffectivelyLicensed and CanClaimStoreLicense.
    /// OpenStoreAsync also uses it to choose between buying and opening the store page. A null
    /// provider counts as no active store license.
    /// </summary>
    public Func<bool>? StoreLicenseActiveProvider { get; set; }

    /// <summary>Hosts können aktive lokale Entitlements in die gemeinsame Lizenzanzeige einbeziehen.</summary>
    public Func<bool>? EffectiveLicenseProvider { get; set; }

    /// <summary>Wird aufgerufen, sobald eine Lizenz lokal aktiviert oder deaktiviert wurde.</summary>
    public Func<Task>? LicenseChangedAsync { get; set; }

    /// <summary>Optionaler Kauf im Store.</summary>
    public Func<Task>? PurchaseFromStoreAsync { get; set; }
    /// <summary>
    /// Both URL providers are consulted only by the matching Refresh…UrlAsync method, and a blank
    /// result keeps the current URL.
    /// </summary>
    public Func<Task<string?>>? ProductWebsiteUrlProvider { get; set; }
    public Func<Task<string?>>? ProductStoreUrlProvider { get; set; }
    /// <summary>
    /// When this is null, OpenAsync falls back to the operating system's shell handler.
    /// </summary>
    public Func<string, Task>? OpenUrlAsync { get; set; }
    /// <summary>
    /// Returning false cancels deactivation before the busy flag is touched. A null delegate means
    /// no confirmation is asked.
    /// </summary>
    public Func<Task<bool>>? ConfirmDeactivateAsync { get; set; }
    /// <summary>
    /// Assigning StoreUrl or WebsiteUrl directly raises no notification; only
    /// RefreshProductStoreUrlAsync and RefreshProductWebsiteUrlAsync do.
    /// </summary>
    public string? StoreUrl { get; set; }
    public string? WebsiteUrl { get; set; }
    /// <summary>
    /// When non-blank, OpenStripeCheckoutAsync opens this URL directly instead of creating a server
    /// session, and CanOpenStripeCheckout then depends only on there being no active server
    /// license.
    /// </summary>
    public string? StripeCheckoutUrl { get; set; }
    public bool ShowStoreClaimSection { get; set; }
    public bool ShowSessionTrialModeButton { get; set; }
    public bool IsBusy { get => _isBusy; private set => SetProperty(ref _isBusy, value); }

    public bool IsChangingLicenseKey
    {
        get => _isChangingLicenseKey;
        private set
        {
            // Dependents are notified only when the value actually changed, because SetProperty
            // returns false for an equal value.
            if (SetProperty(ref _isChangingLicenseKey, value))
            {
                OnPropertyChanged(nameof(CanActivate));
                OnPropertyChanged(nameof(CanChangeLicenseKey));
            }
        }
    }

    /// <summary>
    /// ActivateAsync trims this input, a successful activation clears it, and
    /// ConfirmRecoveryCodeAsync fills it with the first recovered key.
    /// </summary>
    public string LicenseKeyInput { get => _licenseKeyInput; set => SetProperty(ref _licenseKeyInput, value); }
    public string RecoveryEmail { get => _recoveryEmail; set => SetProperty(ref _recoveryEmail, value); }
    public string RecoveryCode { get => _recoveryCode; set => SetProperty(ref _recoveryCode, value); }
    public string StoreClaimEmail { get => _storeClaimEmail; set => SetProperty(ref _storeClaimEmail, value); }
    public string StoreClaimCode { get => _storeClaimCode; set => SetProperty(ref _storeClaimCode, value); }
    public string OperationStatus { get => _operationStatus; private set => SetProperty(ref _operationStatus, value); }
    public string RecoveryStatus { get => _recoveryStatus; private set => SetProperty(ref _recoveryStatus, value); }
    public string StoreClaimStatus { get => _storeClaimStatus; private set => SetProperty(ref _storeClaimStatus, value); }
    public PurchaseOption[] PurchaseOptions
    {
        get => _purchaseOptions;
        private set
        {
            // For arrays the default comparer compares references. Assigning the shared
            // Array.Empty instance while the property is already empty therefore raises nothing,
            // and RefreshPurchaseOptionsAsync re-notifies most dependents itself.
            if (SetProperty(ref _purchaseOptions, value))
            {
                OnPropertyChanged(nameof(HasPurchaseOptions));
                OnPropertyChanged(nameof(StripePurchaseOptions));
                OnPropertyChanged(nameof(HasMultipleStripePurchaseOptions));
                OnPropertyChanged(nameof(SelectedPurchaseTitle));
                OnPropertyChanged(nameof(SelectedPurchaseDescription));
                OnPropertyChanged(nameof(SelectedPurchaseButtonLabel));
                OnPropertyChanged(nameof(SelectedPurchasePriceLabel));
                OnPropertyChanged(nameof(CanOpenSingleStripeCheckout));
                OnPropertyChanged(nameof(CanShowStripePurchaseOptions));
            }
        }
    }
    /// <summary>
    /// Counts only options that are visible under the current license state, not every loaded
    /// option.
    /// </summary>
    public bool HasPurchaseOptions => PurchaseOptions.Any(o => IsVisibleStripePurchaseOption(o));
    /// <summary>
    /// Rebuilt as a new filtered array on every read. The result depends on the license state as
    /// well as PurchaseOptions, which is why NotifyAllStatusProperties re-announces it.
    /// </summary>
    public PurchaseOption[] StripePurchaseOptions => PurchaseOptions
        .Where(IsVisibleStripePurchaseOption)
        .ToArray();
    public bool HasMultipleStripePurchaseOptions => StripePurchaseOptions.Length > 1;
    /// <summary>
    /// The "selected" option is always the first visible one. With none, the title and button fall
    /// back to the generic buy text and the description and price to empty strings.
    /// </summary>
    public string SelectedPurchaseTitle => StripePurchaseOptions.FirstOrDefault()?.Title ?? StripeCheckoutButtonText;
    public string SelectedPurchaseDescription => StripePurchaseOptions.FirstOrDefault()?.Details ?? "";
    public string SelectedPurchaseButtonLabel => StripePurchaseOptions.FirstOrDefault()?.ButtonLabel ?? StripeCheckoutButtonText;
    public string SelectedPurchasePriceLabel => StripePurchaseOptions.FirstOrDefault()?.PriceLabel ?? "";
    public bool HasLegalLinks => !string.IsNullOrWhiteSpace(PrivacyUrl)
                                 || !string.IsNullOrWhiteSpace(TermsUrl)
                                 || !string.IsNullOrWhiteSpace(WithdrawalUrl);

    public string StoreStatus => StoreStatusProvider?.Invoke() ?? "";
    /// <summary>
    /// The comparison with true makes a null provider, which yields null, choose the buy text.
    /// </summary>
    public string StoreButtonText => StoreLicenseActiveProvider?.Invoke() == true
        ? Texts["OpenStore"]
        : Texts["BuyInStore"];
    public string ServerLicenseStatus => StateDescription();
    public string WebsiteButtonText => IsServerLicenseActive
        ? Texts["OpenWebsite"]
        : Texts["BuyOnWebsite"];
    public string StripeCheckoutButtonText => Texts["Buy"];
    /// <summary>
    /// A session-wide disable forces the unlicensed text. Otherwise a host provider, when present,
    /// replaces IsEffectivelyLicensed; for example, a provider returning true shows licensed even
    /// without a server or store license.
    /// </summary>
    public string EffectiveLicenseStatus => LicenseService.LicensesDisabledForSession
        || !(EffectiveLicenseProvider?.Invoke() ?? IsEffectivelyLicensed)
        ? Texts["EffectiveUnlicensed"]
        : Texts["EffectiveLicensed"];
    /// <summary>
    /// Licensed means either an active server license or an active store license, unless licenses
    /// are disabled for this session.
    /// </summary>
    public bool IsEffectivelyLicensed => !LicenseService.LicensesDisabledForSession
        && (LicenseService.IsLicensed || (StoreLicenseActiveProvider?.Invoke() ?? false));
    public bool CanUseStoreAction => !string.IsNullOrWhiteSpace(StoreUrl) || PurchaseFromStoreAsync is not null;
    /// <summary>
    /// Example: with the button hidden and no fixed URL, the result is false. With the button shown
    /// and no fixed URL, options must be loaded and at least one must be visible. With a fixed URL,
    /// it is true only while no server license is active.
    /// </summary>
    public bool CanOpenStripeCheckout => (ShowStripeCheckoutButton || !string.IsNullOrWhiteSpace(StripeCheckoutUrl))
        && (string.IsNullOrWhiteSpace(StripeCheckoutUrl)
            ? _purchaseOptionsLoaded && HasPurchaseOptions
            : !IsServerLicenseActive);
    /// <summary>
    /// A single checkout button applies with a fixed URL, or when at most one option is visible.
    /// With no fixed URL this is exclusive of CanShowStripePurchaseOptions.
    /// </summary>
    public bool CanOpenSingleStripeCheckout => CanOpenStripeCheckout
        && (!string.IsNullOrWhiteSpace(StripeCheckoutUrl) || !HasMultipleStripePurchaseOptions);
    /// <summary>
    /// An option chooser is offered only without a fixed URL and with two or more visible options.
    /// </summary>
    public bool CanShowStripePurchaseOptions => CanOpenStripeCheckout
        && string.IsNullOrWhiteSpace(StripeCheckoutUrl)
        && HasMultipleStripePurchaseOptions;
    public bool IsServerLicenseActive => LicenseService.IsLicensed;
    /// <summary>
    /// An active server license blocks activation until ChangeLicenseKey sets IsChangingLicenseKey,
    /// which lets a new key replace the current one.
    /// </summary>
    public bool CanActivate => !LicenseService.LicensesDisabledForSession
        && (!IsServerLicenseActive || IsChangingLicenseKey);
    public bool CanChangeLicenseKey => !LicenseService.LicensesDisabledForSession
        && IsServerLicenseActive
        && !IsChangingLicenseKey;
    public bool CanDeactivate => IsServerLicenseActive;
    public bool CanDisableLicensesForSession => ShowSessionTrialModeButton
        && !LicenseService.LicensesDisabledForSession;
    /// <summary>
    /// Requires an active subscription license whose current license data reports that management
    /// is available. A null CurrentLicense makes it false.
    /// </summary>
    public bool CanManageSubscription => IsServerLicenseActive
        && string.Equals(LicenseService.CurrentLicense?.LicenseType, "subscription", StringComparison.OrdinalIgnoreCase)
        && LicenseService.CurrentLicense?.PaddleManagementAvailable == true;
    /// <summary>
    /// A store license can be claimed only when a store license is active but no server license is.
    /// </summary>
    public bool CanClaimStoreLicense => ShowStoreClaimSection
        && !IsServerLicenseActive
        && (StoreLicenseActiveProvider?.Invoke() ?? false);
    public bool HasPendingStoreClaim => !string.IsNullOrWhiteSpace(_pendingStoreClaimKey);

    /// <summary>
    /// The host status refreshes before EnsureValidAsync runs. A non-blank statusMessage replaces
    /// the default refreshed text.
    /// </summary>
    public async Task RefreshAsync(string statusMessage = null)
    {
        await RunAsync(async () =>
        {
            if (RefreshHostLicenseStatusAsync is not null)
                await RefreshHostLicenseStatusAsync();
            await LicenseService.EnsureValidAsync();
            OperationStatus = string.IsNullOrWhiteSpace(statusMessage)
                ? Texts["StatusRefreshed"]
                : statusMessage;
            NotifyAllStatusProperties();
        });
    }

    public async Task ActivateAsync()
    {
        var key = LicenseKeyInput.Trim();
        // The empty-key check runs outside RunAsync, so this prompt is shown even while another
        // operation is busy.
        if (key.Length == 0)
        {
            OperationStatus = Texts["EnterLicenseKey"];
            return;
        }

        await RunAsync(async () =>
        {
            var result = await LicenseService.ActivateAsync(key);
            OperationStatus = TextForActivationOutcome(result);

            // On any other outcome the entered key and change mode stay as they are, so the user
            // can correct the key and retry.
            if (result == LicenseActivationOutcome.Activated)
            {
                LicenseKeyInput = "";
                IsChangingLicenseKey = false;
                await NotifyHostLicenseChangedAsync();
            }

            NotifyAllStatusProperties();
        });
    }

    /// <summary>
    /// Only enters change mode so activation becomes available again; the current license stays
    /// active until a new key activates.
    /// </summary>
    public void ChangeLicenseKey()
    {
        if (!CanChangeLicenseKey) return;
        IsChangingLicenseKey = true;
        OperationStatus = Texts["ChangeLicenseKeyIntro"];
        NotifyAllStatusProperties();
    }

    public async Task DeactivateAsync()
    {
        // The confirmation is shown before RunAsync, so while busy the user can confirm and the
        // operation is then silently dropped.
        if (ConfirmDeactivateAsync is not null && !await ConfirmDeactivateAsync()) return;

        await RunAsync(async () =>
        {
            var deactivated = await LicenseService.DeactivateAsync();
            OperationStatus = deactivated ? Texts["LicenseDeactivated"] : Texts["DeactivateFailed"];
            if (deactivated)
            {
                IsChangingLicenseKey = false;
                await NotifyHostLicenseChangedAsync();
            }
            NotifyAllStatusProperties();
        });
    }

    public async Task DisableLicensesForSessionAsync()
    {
        await RunAsync(async () =>
        {
            // Licenses are disabled before the host is notified, so the host callbacks already see
            // the session-disabled state.
            LicenseService.DisableAllLicensesForSession();
            OperationStatus = Texts["SessionTrialModeEnabled"];
            await NotifyHostLicenseChangedAsync();
            NotifyAllStatusProperties();
        });
    }

    public async Task RequestRecoveryCodeAsync()
    {
        var email = RecoveryEmail.Trim();
        // A blank email returns without any status message.
        if (email.Length == 0)
            return;

        await RunAsync(async () =>
        {
            // RecoveryStatus is set only after the request succeeds; a thrown exception shows in
            // OperationStatus instead.
            await LicenseService.RequestRecoveryAsync(email);
            RecoveryStatus = Texts["RecoveryEmailSent"];
        });
    }

    public async Task ConfirmRecoveryCodeAsync()
    {
        var email = RecoveryEmail.Trim();
        var code = RecoveryCode.Trim();
        if (email.Length == 0 || code.Length == 0)
            return;

        await RunAsync(async () =>
        {
            var recovered = await LicenseService.ConfirmRecoveryAsync(email, code);
            // Both a null result and an empty array count as a failed confirmation.
            if (recovered is not { Length: > 0 })
            {
                RecoveryStatus = Texts["RecoveryConfirmFailed"];
                return;
            }

            // Example: two recovered licenses give the header text followed by two lines, each
            // "AppName: key".
            var builder = new System.Text.StringBuilder(Texts["RecoveredKeys"]);
            foreach (var license in recovered)
            {
                builder.AppendLine();
                builder.Append(license.AppName);
                builder.Append(": ");
                builder.Append(license.LicenseKey);
            }
            RecoveryStatus = builder.ToString();
            // Only the first recovered key is prefilled for activation.
            LicenseKeyInput = recovered[0].LicenseKey;
        });
    }

    public async Task RequestStoreClaimAsync()
    {
        var email = StoreClaimEmail.Trim();
        if (email.Length == 0)
            return;

        await RunAsync(async () =>
        {
            var result = await LicenseService.ClaimFromStoreAsync(email);
            // Only VerificationRequired stores a pending claim. The other outcomes leave any
            // earlier pending claim unchanged.
            switch (result.Outcome)
            {
                case StoreClaimOutcome.VerificationRequired:
                    _pendingStoreClaimKey = result.LicenseKey;
                    _pendingStoreClaimEmail = email;
                    StoreClaimStatus = Texts["StoreClaimSent"];
                    break;
                case StoreClaimOutcome.AlreadyClaimed:
                    StoreClaimStatus = Texts["StoreClaimAlready"];
                    break;
                default:
                    StoreClaimStatus = Texts["StoreClaimFailed"];
                    break;
            }
            OnPropertyChanged(nameof(HasPendingStoreClaim));
        });
    }

    public async Task ConfirmStoreClaimAsync()
    {
        var code = StoreClaimCode.Trim();
        // Returns silently unless a code was entered and an earlier request left a pending email
        // and key.
        if (code.Length == 0 || string.IsNullOrWhiteSpace(_pendingStoreClaimEmail) || string.IsNullOrWhiteSpace(_pendingStoreClaimKey))
            return;

        await RunAsync(async () =>
        {
            // Two server steps follow: confirming the code, then activating the stored key. If
            // either step fails, the pending claim is kept so the user can retry with another
            // code.
            if (!await LicenseService.ConfirmStoreClaimAsync(_pendingStoreClaimEmail, code))
            {
                StoreClaimStatus = Texts["RecoveryConfirmFailed"];
                return;
            }

            var outcome = await LicenseService.ActivateAsync(_pendingStoreClaimKey);
            StoreClaimStatus = TextForActivationOutcome(outcome);
            if (outcome == LicenseActivationOutcome.Activated)
            {
                _pendingStoreClaimEmail = null;
                _pendingStoreClaimKey = null;
                StoreClaimCode = "";
                await NotifyHostLicenseChangedAsync();
            }
            OnPropertyChanged(nameof(HasPendingStoreClaim));
            NotifyAllStatusProperties();
        });
    }

    public async Task OpenStoreAsync()
    {
        // The purchase delegate is used only when no store license is active. Otherwise, or
        // without a delegate, the store page is opened, which does nothing when StoreUrl is blank.
        if (StoreLicenseActiveProvider?.Invoke() != true && PurchaseFromStoreAsync is not null)
        {
            await RunAsync(async () =>
            {
                await PurchaseFromStoreAsync();
                await NotifyHostLicenseChangedAsync();
                OperationStatus = Texts["StatusRefreshed"];
                NotifyAllStatusProperties();
            });
            return;
        }

        await OpenAsync(StoreUrl);
    }

    public Task OpenWebsiteAsync() => OpenAsync(WebsiteUrl);

    /// <summary>
    /// Not wrapped in RunAsync, so it runs even while busy and its exceptions reach the caller.
    /// Inside OpenStripeCheckoutAsync it runs under that method's RunAsync.
    /// </summary>
    public async Task RefreshPurchaseOptionsAsync()
    {
        var options = await LicenseService.GetPurchaseOptionsAsync(PurchaseProvider, PurchaseEnvironment, PurchaseLanguage);
        _purchaseOptionsLoaded = true;
        // An unavailable or null result becomes an empty list, but the legal URLs below are still
        // read from a non-null result.
        PurchaseOptions = options is { Available: true } ? options.Options : Array.Empty<PurchaseOption>();
        foreach (var option in PurchaseOptions)
            EnsurePurchaseOptionDescription(option);
        PrivacyUrl = options?.PrivacyUrl?.Trim() ?? "";
        TermsUrl = options?.TermsUrl?.Trim() ?? "";
        WithdrawalUrl = options?.WithdrawalUrl?.Trim() ?? "";
        // These explicit notifications are needed because the PurchaseOptions setter stays silent
        // when the array reference is unchanged, and the legal URL setters never notify.
        OnPropertyChanged(nameof(StripePurchaseOptions));
        OnPropertyChanged(nameof(HasMultipleStripePurchaseOptions));
        OnPropertyChanged(nameof(SelectedPurchaseTitle));
        OnPropertyChanged(nameof(SelectedPurchaseDescription));
        OnPropertyChanged(nameof(SelectedPurchaseButtonLabel));
        OnPropertyChanged(nameof(SelectedPurchasePriceLabel));
        OnPropertyChanged(nameof(PrivacyUrl));
        OnPropertyChanged(nameof(TermsUrl));
        OnPropertyChanged(nameof(WithdrawalUrl));
        OnPropertyChanged(nameof(HasLegalLinks));
        OnPropertyChanged(nameof(CanOpenStripeCheckout));
        OnPropertyChanged(nameof(CanOpenSingleStripeCheckout));
        OnPropertyChanged(nameof(CanShowStripePurchaseOptions));
    }

    public Task OpenPrivacyUrlAsync() => OpenAsync(PrivacyUrl);
    public Task OpenTermsUrlAsync() => OpenAsync(TermsUrl);
    public Task OpenWithdrawalUrlAsync() => OpenAsync(WithdrawalUrl);

    public async Task RefreshProductWebsiteUrlAsync()
    {
        // With no provider, or a blank result, the current URL and button text stay unchanged.
        if (ProductWebsiteUrlProvider is null) return;

        var websiteUrl = await ProductWebsiteUrlProvider();
        if (string.IsNullOrWhiteSpace(websiteUrl)) return;

        WebsiteUrl = websiteUrl.Trim();
        OnPropertyChanged(nameof(WebsiteUrl));
        OnPropertyChanged(nameof(WebsiteButtonText));
    }

    public async Task RefreshProductStoreUrlAsync()
    {
        if (ProductStoreUrlProvider is null) return;

        var storeUrl = await ProductStoreUrlProvider();
        if (string.IsNullOrWhiteSpace(storeUrl)) return;

        StoreUrl = storeUrl.Trim();
        OnPropertyChanged(nameof(StoreUrl));
        OnPropertyChanged(nameof(CanUseStoreAction));
        OnPropertyChanged(nameof(StoreButtonText));
    }

    public async Task OpenStripeCheckoutAsync(PurchaseOption selectedOption = null)
    {
        // A fixed checkout URL skips option lookup and session creation, so no status message is
        // set.
        if (!string.IsNullOrWhiteSpace(StripeCheckoutUrl))
        {
            await OpenAsync(StripeCheckoutUrl);
            return;
        }

        await RunAsync(async () =>
        {
            // Checks the raw array, so after a load that produced no options each checkout attempt
            // loads again.
            if (PurchaseOptions.Length == 0)
                await RefreshPurchaseOptionsAsync();

            // A passed option is used only if it is still visible under the current license state;
            // otherwise the first visible option is used.
            var option = selectedOption is not null && IsVisibleStripePurchaseOption(selectedOption)
                ? selectedOption
                : StripePurchaseOptions.FirstOrDefault();
            if (option is null)
            {
                OperationStatus = Texts["CheckoutUnavailable"];
                return;
            }

            var url = await LicenseService.CreateStripeCheckoutSessionUrlAsync(option);
            if (string.IsNullOrWhiteSpace(url))
            {
                OperationStatus = Texts["CheckoutUnavailable"];
                return;
            }

            await OpenAsync(url);
            OperationStatus = Texts["CheckoutOpened"];
        });
    }

    public async Task OpenSubscriptionManagementAsync()
    {
        await RunAsync(async () =>
        {
            // A blank portal URL does nothing and shows no status message.
            var url = await LicenseService.CreatePaddlePortalSessionUrlAsync();
            if (!string.IsNullOrWhiteSpace(url))
                await OpenAsync(url);
        });
    }

    /// <summary>
    /// Only Valid and OfflineGrace add license details. Every other state, including any value not
    /// listed, shows the unlicensed text.
    /// </summary>
    public string StateDescription() => LicenseService.State switch
    {
        LicenseCheckState.Valid => DescribeCurrentLicense(Texts["StateValid"]),
        LicenseCheckState.OfflineGrace => DescribeCurrentLicense(Texts["StateOfflineGrace"]),
        LicenseCheckState.Expired => Texts["StateExpired"],
        LicenseCheckState.Revoked => Texts["StateRevoked"],
        _ => Texts["StateUnlicensed"]
    };

    /// <summary>
    /// Example: with PlanName blank, LicenseType "subscription", an expiry date and 2 of 5 slots
    /// used, the result is the fallback, then ": subscription", then the local short date, then " ·
    /// Slots 2/5". Slots appear only when SlotsTotal is above zero.
    /// </summary>
    private string DescribeCurrentLicense(string fallback)
    {
        var current = LicenseService.CurrentLicense;
        if (current is null) return fallback;

        var plan = string.IsNullOrWhiteSpace(current.PlanName) ? current.LicenseType : current.PlanName;
        var slots = current.SlotsTotal > 0 ? $" · Slots {current.SlotsUsed}/{current.SlotsTotal}" : "";
        var expiryText = current.ExpiresAtUtc is { } expiry ? $" · gültig bis {expiry.ToLocalTime():d}" : "";
        return $"{fallback}: {plan}{expiryText}{slots}";
    }

    /// <summary>
    /// Any outcome not listed maps to the generic activation-failed text.
    /// </summary>
    private string TextForActivationOutcome(LicenseActivationOutcome outcome) => outcome switch
    {
        LicenseActivationOutcome.Activated => Texts["LicenseActivated"],
        LicenseActivationOutcome.InvalidKey => Texts["LicenseInvalid"],
        LicenseActivationOutcome.NoSlotsAvailable => Texts["LicenseNoSlots"],
        LicenseActivationOutcome.Expired => Texts["LicenseExpired"],
        LicenseActivationOutcome.Revoked => Texts["LicenseRevoked"],
        _ => Texts["ActivationFailed"]
    };

    /// <summary>
    /// The provider must be "stripe", compared case-insensitively, and the option must carry a
    /// non-blank price id.
    /// </summary>
    private static bool IsStripePurchaseOption(PurchaseOption option)
        => string.Equals(option.Provider, "stripe", StringComparison.OrdinalIgnoreCase)
           && !string.IsNullOrWhiteSpace(option.ProviderPriceId);

    private static bool IsSubscriptionPurchaseOption(PurchaseOption option)
        => string.Equals(option.LicenseType, "subscription", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Example: without a server license every checkout option is visible. With a non-subscription
    /// server license only subscription options remain. With an active subscription none remain.
    /// </summary>
    private bool IsVisibleStripePurchaseOption(PurchaseOption option)
        => IsStripePurchaseOption(option)
           && (!IsServerLicenseActive || (!HasActiveSubscription && IsSubscriptionPurchaseOption(option)));

    private bool HasActiveSubscription => IsServerLicenseActive
                                          && string.Equals(LicenseService.CurrentLicense?.LicenseType,
                                              "subscription",
                                              StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Options with non-blank Details are left untouched. Otherwise a default ShortDescription is
    /// assigned according to whether the option is a subscription.
    /// </summary>
    private void EnsurePurchaseOptionDescription(PurchaseOption option)
    {
        if (!string.IsNullOrWhiteSpace(option.Details))
            return;

        option.ShortDescription = IsSubscriptionPurchaseOption(option)
            ? Texts["SubscriptionPurchaseDescription"]
            : Texts["OneTimePurchaseDescription"];
    }

    /// <summary>
    /// LicenseChangedAsync runs before the host status refresh, and either delegate may be null.
    /// </summary>
    private async Task NotifyHostLicenseChangedAsync()
    {
        if (LicenseChangedAsync is not null)
            await LicenseChangedAsync();

        if (RefreshHostLicenseStatusAsync is not null)
            await RefreshHostLicenseStatusAsync();
    }

    private async Task OpenAsync(string url)
    {
        // A blank URL is a no-op, so open commands need no URL check of their own.
        if (string.IsNullOrWhiteSpace(url)) return;

        if (OpenUrlAsync is not null)
        {
            await OpenUrlAsync(url);
            return;
        }

        // UseShellExecute lets the operating system pick the handler registered for the URL.
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private async Task RunAsync(Func<Task> action)
    {
        // Acts as a re-entrancy guard: a call made while busy returns at once without running the
        // action, and its task completes normally.
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            await action();
        }
        catch (Exception ex)
        {
            // Every exception from the action is reduced to its message in OperationStatus and is
            // never rethrown.
            OperationStatus = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Lists the computed properties that depend on license state, delegates or purchase options,
    /// so bindings re-read them after any state change.
    /// </summary>
    private void NotifyAllStatusProperties()
    {
        OnPropertyChanged(nameof(StoreStatus));
        OnPropertyChanged(nameof(StoreButtonText));
        OnPropertyChanged(nameof(ServerLicenseStatus));
        OnPropertyChanged(nameof(WebsiteButtonText));
        OnPropertyChanged(nameof(StripeCheckoutButtonText));
        OnPropertyChanged(nameof(EffectiveLicenseStatus));
        OnPropertyChanged(nameof(IsEffectivelyLicensed));
        OnPropertyChanged(nameof(CanUseStoreAction));
        OnPropertyChanged(nameof(HasPurchaseOptions));
        OnPropertyChanged(nameof(StripePurchaseOptions));
        OnPropertyChanged(nameof(HasMultipleStripePurchaseOptions));
        OnPropertyChanged(nameof(SelectedPurchaseTitle));
        OnPropertyChanged(nameof(SelectedPurchaseDescription));
        OnPropertyChanged(nameof(SelectedPurchaseButtonLabel));
        OnPropertyChanged(nameof(SelectedPurchasePriceLabel));
        OnPropertyChanged(nameof(CanOpenStripeCheckout));
        OnPropertyChanged(nameof(CanOpenSingleStripeCheckout));
        OnPropertyChanged(nameof(CanShowStripePurchaseOptions));
        OnPropertyChanged(nameof(IsServerLicenseActive));
        OnPropertyChanged(nameof(CanActivate));
        OnPropertyChanged(nameof(CanChangeLicenseKey));
        OnPropertyChanged(nameof(CanDeactivate));
        OnPropertyChanged(nameof(CanDisableLicensesForSession));
        OnPropertyChanged(nameof(CanManageSubscription));
        OnPropertyChanged(nameof(CanClaimStoreLicense));
    }

    /// <summary>
    /// Returns true only when the value changed, which lets callers raise dependent notifications;
    /// CallerMemberName supplies the name of the property being set.
    /// </summary>
    private bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
