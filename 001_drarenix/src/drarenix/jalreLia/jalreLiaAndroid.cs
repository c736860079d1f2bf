/*
 * Wraps a leaderboard client for the game. It applies the shared client options once, makes sure
 * an install token exists before each server call, then submits scores, fetches rankings and runs
 * the name claim and deletion flows. Every public call first checks IsConfigured, then runs
 * EnsureInstallTokenAsync, then builds a fresh LeaderboardClient that sends a per-device id kept
 * in AppDataStore. Scores are kept apart by difficulty through a per-difficulty score key. The
 * install token is stored by a small store that turns an empty stored value into null.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui.Devices;

namespace drarenix.jalreLia
{
    /// <summary>
    /// A single ranked row, copied from the client's response with its score cast to int.
    /// </summary>
    public class LeaderboardEntry
    {
        public int Position;
        public int Score;
        public string DisplayName = "";
    }

    public class LeaderboardResult
    {
        /// <summary>
        /// Starts as an empty list so callers can iterate it even when the fetch is skipped or
        /// fails.
        /// </summary>
        public List<LeaderboardEntry> Entries { get; set; } = new List<LeaderboardEntry>();
        /// <summary>
        /// Stays null unless the request asked for the device's own entry and the server returned
        /// one.
        /// </summary>
        public LeaderboardEntry PlayerEntry { get; set; }
    }

    public static class LeaderboardService
    {
        const int AppControlCenterAppId = 0;
        const string AppControlCenterEventAppName = "jalreLia";
        const string UserAgent = "jalreLia/1.0";
        /// <summary>
        /// Guards ConfigureAppControlCenter so the options are applied only on the first call;
        /// later changes to the base URL or key properties do not reach that configuration.
        /// </summary>
        static bool _installConfigured;

        public static string AppControlCenterBaseUrl { get; set; } = "https://www.leaderboard-host.example";
        public static string AppControlCenterApiKey { get; set; } = "YOUR_API_KEY";

        /// <summary>
        /// Creates a 32-character hex id (Guid "N" format, no hyphens) on first use and stores it,
        /// so every later call on this device sends the same id.
        /// </summary>
        static string GetOrCreateDeviceId()
        {
            if (!AppDataStore.ContainsKey("DeviceId"))
                AppDataStore.Set("DeviceId", Guid.NewGuid().ToString("N"));
            return AppDataStore.GetString("DeviceId", "");
        }

        public static void ConfigureAppControlCenter()
        {
            if (_installConfigured)
                return;

            // Platform comes from the MAUI device platform, lowercased, so for example "Android"
            // becomes "android".
            drarenix.Tools.AppControlCenterConfiguration.Configure(new drarenix.Tools.AppControlCenterOptions
            {
                ApiKey = AppControlCenterApiKey,
                AppId = AppControlCenterAppId,
                EventAppName = AppControlCenterEventAppName,
                BaseUrl = AppControlCenterBaseUrl,
                Platform = DeviceInfo.Platform.ToString().ToLowerInvariant(),
                InstallTokenStore = new SecureInstallTokenStore(),
            });
            // Set only after Configure returns, so if Configure throws, the next call tries again.
            _installConfigured = true;
        }

        static async Task EnsureInstallTokenAsync()
        {
            // Configuration must come before EnsureAsync, because the token provider relies on the
            // options and token store registered here.
            ConfigureAppControlCenter();
            await drarenix.Tools.InstallTokenProvider.EnsureAsync();
        }

        public static async Task<drarenix.Tools.PlayerNameClaimResult> ClaimPlayerNameAsync(string name, string email = "")
        {
            // Returns null instead of throwing when no URL or key is set, so callers must handle a
            // null result.
            if (!IsConfigured())
                return null;

            await EnsureInstallTokenAsync();
            var c = new drarenix.Tools.LeaderboardClient(AppControlCenterBaseUrl, AppControlCenterApiKey, UserAgent);
            // Blank or whitespace names are replaced with a fixed fallback name, and every call
            // that takes a name does the same, so the server sees one consistent name.
            return await c.ClaimPlayerNameAsync(GetOrCreateDeviceId(), string.IsNullOrWhiteSpace(name) ? "Niemand" : name, email);
        }

        public static async Task<drarenix.Tools.PlayerNameClaimResult> VerifyPlayerNameEmailAsync(string name, string code)
        {
            if (!IsConfigured())
                return null;

            await EnsureInstallTokenAsync();
            var c = new drarenix.Tools.LeaderboardClient(AppControlCenterBaseUrl, AppControlCenterApiKey, UserAgent);
            return await c.VerifyPlayerNameEmailAsync(GetOrCreateDeviceId(), string.IsNullOrWhiteSpace(name) ? "Niemand" : name, code);
        }

        public static async Task<drarenix.Tools.PlayerNameClaimResult> RequestDeletePlayerNameAsync(string name)
        {
            if (!IsConfigured())
                return null;

            await EnsureInstallTokenAsync();
            var c = new drarenix.Tools.LeaderboardClient(AppControlCenterBaseUrl, AppControlCenterApiKey, UserAgent);
            return await c.RequestDeletePlayerNameAsync(GetOrCreateDeviceId(), string.IsNullOrWhiteSpace(name) ? "Niemand" : name);
        }

        public static async Task<drarenix.Tools.PlayerNameClaimResult> VerifyDeletePlayerNameAsync(string name, string code)
        {
            if (!IsConfigured())
                return null;

            await EnsureInstallTokenAsync();
            var c = new drarenix.Tools.LeaderboardClient(AppControlCenterBaseUrl, AppControlCenterApiKey, UserAgent);
            return await c.VerifyDeletePlayerNameAsync(GetOrCreateDeviceId(), string.IsNullOrWhiteSpace(name) ? "Niemand" : name, code);
        }

        /// <summary>
        /// Difficulty 2 maps to "jalrelia_2", so each difficulty has its own ranking.
        /// </summary>
        private static string GetScoreKey(int difficulty)
            => $"jalrelia_{difficulty}";

        public static async Task<bool> SubmitScoreAsync(int difficulty, int score, string name)
        {
            if (!IsConfigured())
                return false;

            // Any failure here, including token setup, is reported only as false, with no detail.
            try
            {
                await EnsureInstallTokenAsync();
                var c = new drarenix.Tools.LeaderboardClient(AppControlCenterBaseUrl, AppControlCenterApiKey, UserAgent);
                // The metadata holds the difficulty plus the color count and size from the current
                // settings at the moment of submission; the last argument is passed as null.
                await c.SubmitScoreAsync(GetScoreKey(difficulty), GetOrCreateDeviceId(), string.IsNullOrWhiteSpace(name) ? "Niemand" : name, score, new Dictionary<string, object>
                {
                    { "difficulty", difficulty },
                    { "colors", Settings.CurrentSettings.NumColors },
                    { "size", Settings.CurrentSettings.Size },
                }, null);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps GetLeaderboardResultAsync without the device's own entry, returning up to 50 rows
        /// by default.
        /// </summary>
        public static async Task<List<LeaderboardEntry>> GetLeaderboardAsync(int difficulty, int maxResults = 50)
        {
            var result = await GetLeaderboardResultAsync(difficulty, maxResults, includePlayerEntry: false);
            return result.Entries;
        }

        /// <summary>
        /// Returns an empty result instead of null when unconfigured, when the response has no
        /// list, or when any step throws, so callers only ever see fewer entries.
        /// </summary>
        public static async Task<LeaderboardResult> GetLeaderboardResultAsync(int difficulty, int maxResults = 10, bool includePlayerEntry = true)
        {
            var result = new LeaderboardResult();
            if (!IsConfigured())
                return result;

            try
            {
                await EnsureInstallTokenAsync();
                var c = new drarenix.Tools.LeaderboardClient(AppControlCenterBaseUrl, AppControlCenterApiKey, UserAgent);
                // Passing null instead of the device id is what leaves the player's own entry out
                // of the request.
                var response = await c.GetLeaderboardAsync(GetScoreKey(difficulty), maxResults, includePlayerEntry ? GetOrCreateDeviceId() : null);
                if (response?.Leaderboard == null)
                    return result;

                foreach (var item in response.Leaderboard)
                {
                    result.Entries.Add(new LeaderboardEntry
                    {
                        Position = item.Position,
                        DisplayName = item.DisplayName,
                        Score = (int)item.Score,
                    });
                }

                // Filled only when the server sent an entry for this device, which it can do only
                // if the device id was passed.
                if (response.PlayerEntry is not null)
                {
                    result.PlayerEntry = new LeaderboardEntry
                    {
                        Position = response.PlayerEntry.Position,
                        DisplayName = response.PlayerEntry.DisplayName,
                        Score = (int)response.PlayerEntry.Score,
                    };
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        /// <summary>
        /// Both the base URL and the API key must be non-blank; nothing else is checked.
        /// </summary>
        public static bool IsConfigured()
            => !string.IsNullOrWhiteSpace(AppControlCenterBaseUrl)
               && !string.IsNullOrWhiteSpace(AppControlCenterApiKey);

        /// <summary>
        /// Keeps the install token in AppDataStore under a fixed key that the token provider loads,
        /// saves and clears through.
        /// </summary>
        sealed class SecureInstallTokenStore : drarenix.Tools.IInstallTokenStore
        {
            const string Key = "pmtools.acc.install_token";

            public Task<string> LoadAsync()
            {
                var value = AppDataStore.GetString(Key, string.Empty);
                // An empty stored value is returned as null, so a missing token and an empty one
                // look the same to the provider.
                return Task.FromResult(string.IsNullOrEmpty(value) ? null : value);
            }

            public Task SaveAsync(string token)
            {
                AppDataStore.Set(Key, token);
                return Task.CompletedTask;
            }

            public Task ClearAsync()
            {
                AppDataStore.Remove(Key);

                return Task.CompletedTask;
            }
        }
    }
}
