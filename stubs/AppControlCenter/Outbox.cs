// Stand-in for the backend's e-mail: nothing is sent; each code is written to the console and kept here.
using System.Security.Cryptography;

namespace AppControlCenter.StandIn;

public sealed class Outbox
{
    public sealed record Mail(string To, string Purpose, string Code, DateTime ExpiresUtc)
    {
        public bool Used { get; set; }
    }

    private readonly List<Mail> _mails = new();

    public static TimeSpan CodeLifetime { get; set; } = TimeSpan.FromMinutes(15);
    public TimeProvider Clock { get; set; } = TimeProvider.System;

    /// <summary>Mails a new random 6-digit code for the purpose (e.g. "player-name") and returns it.</summary>
    public string Send(string to, string purpose)
    {
        string code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_mails)
            _mails.Add(new Mail(to, purpose, code, Clock.GetUtcNow().UtcDateTime + CodeLifetime));
        Console.WriteLine($"mail to {to}: {code}");
        return code;
    }

    /// <summary>True once for a code that was mailed to the address for the purpose and has not expired.</summary>
    public bool Take(string to, string purpose, string? code)
    {
        var now = Clock.GetUtcNow().UtcDateTime;
        lock (_mails)
        {
            var mail = _mails.LastOrDefault(m => !m.Used && m.Code == code && m.Purpose == purpose
                && string.Equals(m.To, to, StringComparison.OrdinalIgnoreCase));
            if (mail is null || mail.ExpiresUtc < now)
                return false;
            mail.Used = true;
            return true;
        }
    }

    /// <summary>The newest code mailed to the address (what a test reads from the "inbox").</summary>
    public string? LastCode(string to)
    {
        lock (_mails)
            return _mails.LastOrDefault(m => string.Equals(m.To, to, StringComparison.OrdinalIgnoreCase))?.Code;
    }

    public IReadOnlyList<Mail> All
    {
        get { lock (_mails) return _mails.ToList(); }
    }
}
