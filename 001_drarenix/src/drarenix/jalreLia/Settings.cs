/*
 * Keeps the player's preferences in one shared instance, CurrentSettings. LoadSetting reads each
 * value from AppDataStore by key, with a default for each, cleans up the name, email and theme,
 * and then applies the theme. StoreSettings writes the same keys back after the same cleanup. Both
 * paths keep hints off while high-score roaming is on.
 */
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Text.Json;

namespace drarenix.jalreLia
{
    public enum AppThemes
    {
        System,
        Dark,
        Light
    }

    [DataContract(Name = "Settings", Namespace = "http://www.bubbles.example")]
    public class Settings
    {
        [DataMember] public AppThemes GenRequestedTheme { get; set; } = AppThemes.Dark;
        [DataMember] public string PlayerName { get; set; } = string.Empty;
        [DataMember] public string PlayerEmail { get; set; } = string.Empty;
        [DataMember]
        public bool EnableHighscoreRoaming
        {
            get;
            set;
        }
        [DataMember]
        public bool EnableHints
        {
            get;
            set;
        }
        public static int TrialDaysLeft = 0;

        /// <summary>
        /// Accepts only names made entirely of letters or digits: "Ann7" passes, while "Ann 7" and
        /// "" fail.
        /// </summary>
        public static bool IsValidPlayerName(string name)
        {
            return !string.IsNullOrWhiteSpace(name)
                && name.All(char.IsLetterOrDigit);
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;

            try
            {
                var parsed = new MailAddress(email.Trim());
                // MailAddress also parses forms where a display name wraps the address. Comparing
                // the parsed Address with the trimmed input rejects any such extra text.
                return parsed.Address.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase);
            }
            catch (FormatException)
            {
                // MailAddress throws FormatException on malformed input, which counts as invalid.
                return false;
            }
        }

        public static string SanitizePlayerName(string? name)
        {
            // Removes every character that is not a letter or digit instead of rejecting the name,
            // so " Ann-7 " becomes "Ann7". Null becomes an empty string.
            return new string((name ?? string.Empty).Trim().Where(char.IsLetterOrDigit).ToArray());
        }
        [DataMember]
        public bool UseRetroLook
        {
            get;
            set;
        }

        /// <summary>
        /// This is not a DataMember, but LoadSetting and StoreSettings still persist it by key.
        /// </summary>
        public bool CustomerRatingSuccessful
        {
            get;
            set;
        }

        public static bool GetBoolean(string id, bool def_value)
        {
            return AppDataStore.GetBoolean(id, def_value);
        }

        public static int GetInt(string id, int def_value)
        {
            return AppDataStore.GetInt(id, def_value);
        }
        public static string GetString(string id, string def_value)
        {
            return AppDataStore.GetString(id, def_value);
        }

        public static void LoadSetting()
        {
            CurrentSettings.Size = GetInt("Size", 8);
            CurrentSettings.NumColors = GetInt("NumColors", 4);
            CurrentSettings.PlayerName = SanitizePlayerName(GetString("PlayerName", ""));
            CurrentSettings.PlayerEmail = GetString("PlayerEmail", "").Trim();
            CurrentSettings.EnableHighscoreRoaming = GetBoolean("EnableHighscoreRoaming", false);
            // Hints load as on only when roaming is off, which matches the rule StoreSettings
            // applies when writing.
            CurrentSettings.EnableHints = !CurrentSettings.EnableHighscoreRoaming && GetBoolean("EnableHints", false);
            CurrentSettings.UseRetroLook = GetBoolean("UseRetroLook", false);
            CurrentSettings.CustomerRatingSuccessful = GetBoolean("CustomerRatingSuccessful", false);
            var requestedTheme = GetString("GenRequestedTheme", AppThemes.Dark.ToString());
            // An unrecognized stored theme name falls back to Dark instead of throwing.
            CurrentSettings.GenRequestedTheme = Enum.TryParse<AppThemes>(requestedTheme, out var parsedTheme)
                ? parsedTheme
                : AppThemes.Dark;
            ApplyCurrentTheme();
        }

        public void StoreSettings()
        {
            AppDataStore.Set("Size", Size);
            AppDataStore.Set("NumColors", NumColors);
            PlayerName = SanitizePlayerName(PlayerName);
            AppDataStore.Set("PlayerName", PlayerName);
            AppDataStore.Set("PlayerEmail", PlayerEmail.Trim());
            if (EnableHighscoreRoaming)
                EnableHints = false;

            AppDataStore.Set("EnableHighscoreRoaming", EnableHighscoreRoaming);
            AppDataStore.Set("EnableHints", EnableHints);
            AppDataStore.Set("UseRetroLook", UseRetroLook);
            AppDataStore.Set("CustomerRatingSuccessful", CustomerRatingSuccessful);
            // Enum.GetName returns null for a value outside the enum, such as (AppThemes)7, and
            // Dark is stored in that case.
            AppDataStore.Set("GenRequestedTheme", Enum.GetName(typeof(AppThemes), GenRequestedTheme) ?? AppThemes.Dark.ToString());
            ApplyCurrentTheme();
        }

        public static void ApplyCurrentTheme()
        {
            // Before any Application exists there is nothing to theme, so the call returns without
            // doing anything.
            if (Application.Current is null)
                return;

            // System maps to Unspecified, which lets the OS theme apply. Every other value,
            // including ones outside the enum, becomes Dark.
            Application.Current.UserAppTheme = CurrentSettings.GenRequestedTheme switch
            {
                AppThemes.System => AppTheme.Unspecified,
                AppThemes.Light => AppTheme.Light,
                _ => AppTheme.Dark
            };
        }

        /// <summary>
        /// A process-wide instance. LoadSetting and ApplyCurrentTheme always use this one, while
        /// StoreSettings works on whichever instance it is called on.
        /// </summary>
        public static Settings CurrentSettings
        {
            get;
            set;
        }=new Settings();
        
        public Settings()
        {
            
        }

        [DataMember] public int NumColors = 4;
        [DataMember] public int Size = 8;
    }
}
