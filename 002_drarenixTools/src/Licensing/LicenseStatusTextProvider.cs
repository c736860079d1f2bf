/*
 * Supplies the display text for the license status screen. Each lookup checks a caller-filled
 * override table first, then a built-in table of German texts, and finally falls back to the key
 * itself. Both tables compare keys case-insensitively, so "title" and "Title" resolve to the same
 * entry. Format sends the resolved text through string.Format, so its result depends on the
 * indexer and on whatever overrides exist when it is called.
 */
using System.Globalization;

namespace drarenix.Tools.Licensing;

/// <summary>
/// Nothing is cached, so overrides added after construction take effect on the next lookup.
/// </summary>
public sealed class LicenseStatusTextProvider
{
    /// <summary>
    /// Built-in German texts, one per key the status UI asks for. This table is private and never
    /// changed after initialization. None of its entries contains a composite-format placeholder,
    /// so Format returns them unchanged whatever arguments are passed.
    /// </summary>
    private readonly Dictionary<string, string> _defaults = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Title"] = "Lizenzstatus",
        ["MicrosoftStore"] = "Microsoft Store",
        ["LicenseServer"] = "lizenz.example Lizenzserver",
        ["EffectiveLicense"] = "Freischaltung",
        ["LicenseKeyActivation"] = "Lizenzschlüssel aktivieren",
        ["LicenseKeyIntro"] = "Wenn Sie eine Lizenz über die Webseite gekauft haben, geben Sie hier Ihren Lizenzschlüssel ein, um diese App auf diesem Gerät freizuschalten.",
        ["LicenseKey"] = "Lizenzschlüssel",
        ["Activate"] = "Aktivieren",
        ["ChangeLicenseKey"] = "Lizenzschlüssel ändern",
        ["ChangeLicenseKeyIntro"] = "Geben Sie den neuen Lizenzschlüssel ein und klicken Sie auf Aktivieren.",
        ["Deactivate"] = "Deaktivieren",
        ["SessionTrialMode"] = "Trial-Modus für diese Sitzung",
        ["Refresh"] = "Status aktualisieren",
        ["OpenStore"] = "Store öffnen",
        ["BuyInStore"] = "Im Store kaufen",
        ["Buy"] = "Kaufen",
        ["OneTimePurchaseDescription"] = "Einmalkauf - dauerhaft nutzen",
        ["SubscriptionPurchaseDescription"] = "Abo - laufende Nutzung mit wiederkehrender Zahlung",
        ["OpenWebsite"] = "Webseite öffnen",
        ["BuyOnWebsite"] = "Website besuchen",
        ["CheckoutUnavailable"] = "Der Zahlungslink ist derzeit nicht verfügbar.",
        ["CheckoutOpened"] = "Der Zahlungsprozess wurde im Browser geöffnet. Nach erfolgreichem Kauf erhalten Sie Ihren Lizenzschlüssel per E-Mail. Bitte prüfen Sie anschließend Ihr Postfach und ggf. den Spam-Ordner.",
        ["SecurePaymentViaStripe"] = "Sichere Zahlung über Stripe",
        ["PrivacyPolicy"] = "Datenschutz",
        ["Terms"] = "AGB",
        ["WithdrawalRight"] = "Widerruf",
        ["ManageSubscription"] = "Abo verwalten",
        ["LostKey"] = "Lizenzschlüssel verloren?",
        ["RecoveryIntro"] = "Geben Sie die E-Mail-Adresse ein, die Sie beim Kauf verwendet haben. Sie erhalten einen Code, um Ihre Lizenzschlüssel wiederherzustellen.",
        ["Email"] = "E-Mail",
        ["Code"] = "Code",
        ["RequestCode"] = "Code anfordern",
        ["ConfirmCode"] = "Code bestätigen",
        ["StoreClaimTitle"] = "Server-Lizenz für Store-Kauf anfordern",
        ["StoreClaimIntro"] = "Wenn diese App über den Microsoft Store lizenziert ist, können Sie zusätzlich eine reguläre Lizenz auf dem Lizenzserver anfordern.",
        ["DeactivateQuestion"] = "Lizenz auf diesem Gerät deaktivieren? Dadurch wird ein Geräte-Slot für einen anderen Computer frei.",
        ["EnterLicenseKey"] = "Bitte geben Sie einen Lizenzschlüssel ein.",
        ["LicenseActivated"] = "Die Lizenz wurde erfolgreich aktiviert.",
        ["LicenseInvalid"] = "Der Lizenzschlüssel ist ungültig.",
        ["LicenseNoSlots"] = "Alle Geräte-Slots dieser Lizenz sind belegt. Geben Sie im Kundenportal einen Slot frei oder deaktivieren Sie zuerst ein anderes Gerät.",
        ["LicenseExpired"] = "Diese Lizenz ist abgelaufen.",
        ["LicenseRevoked"] = "Diese Lizenz wurde widerrufen.",
        ["ActivationFailed"] = "Aktivierung fehlgeschlagen. Bitte prüfen Sie Ihre Internetverbindung und versuchen Sie es erneut.",
        ["LicenseDeactivated"] = "Die Lizenz wurde auf diesem Gerät deaktiviert.",
        ["SessionTrialModeEnabled"] = "Alle Lizenzen werden für den Rest dieser App-Sitzung ignoriert. Nach einem Neustart ist der gespeicherte Lizenzstatus wieder aktiv.",
        ["DeactivateFailed"] = "Deaktivierung fehlgeschlagen. Bitte versuchen Sie es später erneut.",
        ["StatusRefreshed"] = "Lizenzstatus aktualisiert.",
        ["RecoveryEmailSent"] = "Wenn zu dieser E-Mail-Adresse Lizenzen gefunden wurden, wurde ein Code versendet.",
        ["RecoveryConfirmFailed"] = "Der Code konnte nicht bestätigt werden.",
        ["RecoveredKeys"] = "Ihre Lizenzschlüssel:",
        ["StoreClaimSent"] = "Der Bestätigungscode wurde versendet.",
        ["StoreClaimAlready"] = "Für diese E-Mail-Adresse wurde bereits eine Lizenz vergeben. Nutzen Sie „Lizenzschlüssel verloren?“, um ihn wiederherzustellen.",
        ["StoreClaimFailed"] = "Die Store-Lizenz konnte nicht übertragen werden.",
        ["StateValid"] = "Lizenz aktiv",
        ["StateOfflineGrace"] = "Lizenz aktiv (Lizenzserver nicht erreichbar)",
        ["StateExpired"] = "Lizenz abgelaufen",
        ["StateRevoked"] = "Lizenz auf diesem Gerät nicht gültig",
        ["StateUnlicensed"] = "Kein Lizenzschlüssel aktiviert",
        ["ServerNotConfigured"] = "Lizenzserver nicht konfiguriert.",
        ["EffectiveLicensed"] = "Vollversion aktiv.",
        ["EffectiveUnlicensed"] = "Keine Vollversion aktiv."
    };

    /// <summary>
    /// Replacement texts supplied by callers, such as translations into another language. An entry
    /// here hides the built-in text for the same key, and a key absent from the defaults becomes
    /// resolvable. The property has no setter, so callers fill this case-insensitive instance
    /// instead of swapping it.
    /// </summary>
    public IDictionary<string, string> Overrides { get; } =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The lookup order is override, then default, then the key itself. For example, with
    /// Overrides["Buy"] = "Purchase", this["buy"] returns "Purchase", this["Refresh"] returns the
    /// German default, and this["Unknown"] returns "Unknown". An unknown key never throws, so a
    /// mistyped key appears on screen as raw text. A null key throws from TryGetValue.
    /// </summary>
    public string this[string key] =>
        Overrides.TryGetValue(key, out var overrideText) ? overrideText :
        _defaults.TryGetValue(key, out var value) ? value : key;

    /// <summary>
    /// Formats with CultureInfo.CurrentCulture, so numbers and dates in args follow the current
    /// thread's culture. If an override holds {1} but only one argument is passed, or contains
    /// unbalanced braces, string.Format throws FormatException.
    /// </summary>
    public string Format(string key, params object[] args) =>
        string.Format(CultureInfo.CurrentCulture, this[key], args);
}
