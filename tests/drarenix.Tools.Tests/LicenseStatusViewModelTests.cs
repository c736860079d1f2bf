/*
 * Drives LicenseStatusViewModel over the static LicenseService with an in-memory store while
 * StandIn.Server refuses every request, checking the status texts, flags and hooks the screen
 * exposes. The constructor resets the service and wires the model's hooks to record opened URLs
 * and count host notifications; Dispose resets the service again. Texts are checked in their
 * German defaults, and one case replaces a text through Texts.Overrides.
 */
using drarenix.Tools.Licensing;

namespace drarenix.Tools.Tests;

/// <summary>The licence screen model over the services, against the licence stand-in, which always refuses.</summary>
public sealed class LicenseStatusViewModelTests : IDisposable
{
    private readonly MemoryLicenseStore _store = new();
    private readonly List<string> _opened = new();
    private readonly LicenseStatusViewModel _model;
    private int _hostNotified;

    public LicenseStatusViewModelTests()
    {
        _ = StandIn.Server;
        LicenseService.ResetForTests();
        LicenseService.Store = _store;
        // OpenUrlAsync and LicenseChangedAsync are the model's only ways out, so _opened and
        // _hostNotified show what it tried to do.
        _model = new LicenseStatusViewModel
        {
            OpenUrlAsync = url => { _opened.Add(url); return Task.CompletedTask; },
            LicenseChangedAsync = () => { _hostNotified++; return Task.CompletedTask; },
        };
    }

    public void Dispose()
    {
        LicenseService.ResetForTests();
        LicenseService.Store = null;
    }

    [Fact]
    public async Task RefreshAndActivate_ShowRefusals_InGermanOrOverridden()
    {
        _store.State = new LicenseState { LicenseKey = "KEY-STORED", DeviceId = "device-1", LastValidatedUtc = DateTime.UtcNow.AddDays(-1) };
        // Refreshing a stored licence that the server refuses clears the store and sets all three
        // status texts.
        await _model.RefreshAsync();
        Assert.Equal("Lizenzstatus aktualisiert.", _model.OperationStatus);
        Assert.Equal("Lizenz auf diesem Gerät nicht gültig", _model.ServerLicenseStatus);
        Assert.Equal("Keine Vollversion aktiv.", _model.EffectiveLicenseStatus);
        Assert.Null(_store.State);

        // With LicenseKeyInput still empty, activation only asks for a key.
        await _model.ActivateAsync();
        Assert.Equal("Bitte geben Sie einen Lizenzschlüssel ein.", _model.OperationStatus);

        // An override keyed licenseinvalid replaces the text shown for an InvalidKey outcome.
        _model.Texts.Overrides["licenseinvalid"] = "Schlüssel abgelehnt.";
        _model.LicenseKeyInput = "KEY-1";
        await _model.ActivateAsync();
        Assert.Equal("Schlüssel abgelehnt.", _model.OperationStatus);
        // After the refusal the typed key stays, the model is idle and can activate again, and the
        // host was never told of a change.
        Assert.Equal("KEY-1", _model.LicenseKeyInput);
        Assert.True(_model.CanActivate);
        Assert.False(_model.IsBusy);
        Assert.Equal(0, _hostNotified);
    }

    [Fact]
    public async Task ChangeKeyDeactivateAndSessionDisable_FollowTheService()
    {
        // Without an active licence, ChangeLicenseKey doesn't enter change mode, and there is
        // nothing to deactivate.
        _model.ChangeLicenseKey();
        Assert.False(_model.IsChangingLicenseKey);
        Assert.False(_model.CanDeactivate);

        // A confirmation that answers false stops the deactivation before any status is set; with
        // no confirmation hook, the deactivation runs at once and reports success, as the service
        // does with nothing stored.
        _model.ConfirmDeactivateAsync = () => Task.FromResult(false);
        await _model.DeactivateAsync();
        Assert.Equal("", _model.OperationStatus);
        _model.ConfirmDeactivateAsync = null;
        await _model.DeactivateAsync();
        Assert.Equal("Die Lizenz wurde auf diesem Gerät deaktiviert.", _model.OperationStatus);

        // The session button must be shown for the disable command to be available; once it is
        // used, activation and a second disable are both blocked.
        _model.ShowSessionTrialModeButton = true;
        Assert.True(_model.CanDisableLicensesForSession);
        await _model.DisableLicensesForSessionAsync();
        Assert.StartsWith("Alle Lizenzen werden", _model.OperationStatus);
        Assert.False(_model.CanActivate);
        Assert.False(_model.CanDisableLicensesForSession);
        Assert.Equal(2, _hostNotified);
    }

    [Fact]
    public async Task RecoveryAndStoreClaim_Refused()
    {
        _model.RecoveryEmail = "buyer@example.com";
        // The request shows the same conditional text even though the server refuses; the
        // confirmation then reports failure and fills in no key.
        await _model.RequestRecoveryCodeAsync();
        Assert.StartsWith("Wenn zu dieser E-Mail-Adresse", _model.RecoveryStatus);
        _model.RecoveryCode = "123456";
        await _model.ConfirmRecoveryCodeAsync();
        Assert.Equal("Der Code konnte nicht bestätigt werden.", _model.RecoveryStatus);
        Assert.Equal("", _model.LicenseKeyInput);

        _model.StoreClaimEmail = "buyer@example.com";
        // A refused claim leaves no claim pending.
        await _model.RequestStoreClaimAsync();
        Assert.Equal("Die Store-Lizenz konnte nicht übertragen werden.", _model.StoreClaimStatus);
        Assert.False(_model.HasPendingStoreClaim);
    }

    [Fact]
    public async Task Pages_OpenThroughTheHook_CheckoutAndPortalUnavailable()
    {
        _model.StoreUrl = "https://store.example/app";
        _model.WebsiteUrl = "https://www.example/app";
        // The store and website pages go through OpenUrlAsync in the order they are opened.
        await _model.OpenStoreAsync();
        await _model.OpenWebsiteAsync();

        // Purchase options are unavailable, so checkout can't open and sets its unavailable
        // status; subscription management opens nothing either, as the final URL list shows.
        await _model.RefreshPurchaseOptionsAsync();
        Assert.False(_model.HasPurchaseOptions);
        Assert.False(_model.CanOpenStripeCheckout);
        await _model.OpenStripeCheckoutAsync();
        Assert.Equal("Der Zahlungslink ist derzeit nicht verfügbar.", _model.OperationStatus);
        await _model.OpenSubscriptionManagementAsync();

        // Setting StripeCheckoutUrl directly is enough for checkout to open it.
        _model.StripeCheckoutUrl = "https://pay.example/checkout";
        Assert.True(_model.CanOpenStripeCheckout);
        await _model.OpenStripeCheckoutAsync();

        Assert.Equal(new[] { "https://store.example/app", "https://www.example/app", "https://pay.example/checkout" }, _opened);
    }
}
