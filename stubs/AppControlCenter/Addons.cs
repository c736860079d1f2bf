// Stand-in for the backend's add-on billing service (see StandInServer). It answers unpaid: account keys exist, and
// add-ons are active or hold a balance, only when a test's own in-process call (CreateAccount, Grant, GrantBalance) says so.
using System.Text.Json.Nodes;

namespace AppControlCenter.StandIn;

public sealed class AddonPart(Outbox outbox)
{
    private const string RecoveryPurpose = "addon-recovery";

    private sealed class Addon(string key, string kind)
    {
        public string Key { get; } = key;
        public string Kind { get; } = kind;
        public bool Active { get; set; }
        public int Balance { get; set; }
    }

    private sealed record Account(string Key, int AppId, string AppName, string Email)
    {
        public Dictionary<string, Addon> Addons { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, int> SpentByIdempotencyKey { get; } = new();
    }

    private readonly Dictionary<string, Account> _accounts = new();

    /// <summary>Test call: a new account key tied to the e-mail, listing the given add-ons
    /// (kind "consumable" or "fixed"), none active and balance 0.</summary>
    public string CreateAccount(int appId, string appName, string email, params (string AddonKey, string Kind)[] addons)
    {
        var account = new Account("acc_" + Json.NewToken(12),
            appId, appName, email);
        foreach (var (addonKey, kind) in addons)
            account.Addons[addonKey] = new Addon(addonKey, kind);
        lock (_accounts)
            _accounts[account.Key] = account;
        return account.Key;
    }

    /// <summary>Test call: activates a fixed add-on for the account.</summary>
    public void Grant(string accountKey, string addonKey) => Change(accountKey, addonKey, "fixed", a => a.Active = true);

    /// <summary>Test call: adds to a consumable add-on's balance; it is active while the balance is above 0.</summary>
    public void GrantBalance(string accountKey, string addonKey, int amount) =>
        Change(accountKey, addonKey, "consumable", a => a.Active = (a.Balance += amount) > 0);

    private void Change(string accountKey, string addonKey, string kind, Action<Addon> change)
    {
        lock (_accounts)
        {
            var account = _accounts[accountKey];
            if (!account.Addons.TryGetValue(addonKey, out var addon))
                account.Addons[addonKey] = addon = new Addon(addonKey, kind);
            change(addon);
        }
    }

    public void Map(RouteGroupBuilder api)
    {
        api.MapPost("/addons/paddle/status", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            lock (_accounts)
            {
                if (!_accounts.TryGetValue(body.Str("accountKey") ?? "", out var account))
                    return Json.Error(404, "account_not_found");
                return Results.Json(new JsonObject { ["app_id"] = account.AppId, ["addons"] = AddonsJson(account) });
            }
        });

        api.MapPost("/addons/paddle/spend", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            long amount = body.Long("amount") ?? 0;
            string idempotencyKey = body.Str("idempotencyKey") ?? "";
            lock (_accounts)
            {
                if (!_accounts.TryGetValue(body.Str("accountKey") ?? "", out var account))
                    return Json.Error(404, "account_not_found");
                if (!account.Addons.TryGetValue(body.Str("addonKey") ?? "", out var addon) || addon.Kind != "consumable")
                    return Json.Error(400, "not_consumable");
                if (amount <= 0 || idempotencyKey.Length == 0)
                    return Json.Error(400, "invalid_request");
                // A repeated idempotency key answers the first spend's balance without spending again.
                if (!account.SpentByIdempotencyKey.TryGetValue(idempotencyKey, out int balance))
                {
                    if (addon.Balance < amount)
                        return Json.Error(402, "insufficient_balance", new { balance = addon.Balance });
                    addon.Balance -= (int)amount;
                    addon.Active = addon.Balance > 0;
                    account.SpentByIdempotencyKey[idempotencyKey] = balance = addon.Balance;
                }
                return Results.Json(new JsonObject { ["success"] = true, ["balance"] = balance });
            }
        });

        api.MapPost("/addons/paddle/recover/request", async (HttpRequest request) =>
        {
            string email = (await Json.BodyAsync(request)).Str("email") ?? "";
            // The answer is the same whether or not accounts are tied to the e-mail; only then is a code mailed.
            if (AccountsOf(email).Count > 0)
                outbox.Send(email, RecoveryPurpose);
            return Results.Json(new JsonObject { ["sent"] = true });
        });

        api.MapPost("/addons/paddle/recover/confirm", async (HttpRequest request) =>
        {
            var body = await Json.BodyAsync(request);
            string email = body.Str("email") ?? "";
            if (!outbox.Take(email, RecoveryPurpose, body.Str("code")))
                return Json.Error(401, "invalid_code");
            lock (_accounts)
            {
                var accounts = new JsonArray(AccountsOf(email).Select(a => (JsonNode)new JsonObject
                {
                    ["app_name"] = a.AppName,
                    ["account_key"] = a.Key,
                    ["addons"] = AddonsJson(a),
                }).ToArray());
                return Results.Json(new JsonObject { ["accounts"] = accounts });
            }
        });
    }

    private List<Account> AccountsOf(string email)
    {
        lock (_accounts)
            return _accounts.Values.Where(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private static JsonArray AddonsJson(Account account) => new(account.Addons.Values.Select(a => (JsonNode)new JsonObject
    {
        ["addon_key"] = a.Key,
        ["display_name"] = a.Key,
        ["kind"] = a.Kind,
        ["active"] = a.Active,
        ["status"] = a.Active ? "active" : "inactive",
        ["balance"] = a.Balance,
    }).ToArray());
}
