/*
 * Game-wide state and the local high-score table. GameManager holds the current score and
 * difficulty in static fields. AddScoreAsync turns them into a ScoreEntry, inserts it into the
 * shared HighScores list, re-sorts it, and persists the list. It can also send the score to
 * LeaderboardService, whose result sets GlobalScoreRefreshPending until
 * MarkGlobalScoreRefreshCompleted clears it. Each score is stored as a "difficulty score|name"
 * record joined by '~' and compressed; ReadScores reverses that.
 */
using drarenix.jalreLia;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Maui.Controls;

namespace drarenix.jalreLia
{
    public static class GameManager
    {
        public static int PlayerScore = 0;
        public static int Difficulty = 0;
        public static string LastScoreEntry = string.Empty;
        public static event EventHandler? AdFreeChanged;

        public static bool AdFree
        {
            get => Settings.GetBoolean("AdFree", false);
            // The event is raised only when the stored value actually changes.
            set
            {
                if (Settings.GetBoolean("AdFree", false) == value)
                {
                    return;
                }

                AppDataStore.Set("AdFree", value);
                AdFreeChanged?.Invoke(null, EventArgs.Empty);
            }
        }
        public static bool GlobalScoreRefreshPending { get; private set; }


        public static async Task AddScoreAsync(bool submitGlobalScore)
        {
            var entry = new ScoreEntry
            {
                Name = Settings.CurrentSettings.PlayerName
            };

            // Only an exactly empty name is replaced here, while SubmitGlobalScoreAsync also
            // replaces whitespace-only names.
            if (entry.Name == "")
            {
                entry.Name = "Niemand";
            }

            entry.Score = PlayerScore;
            entry.Difficult = Difficulty;

            ScoreEntry.HighScores.Add(entry);
            ScoreEntry.Sort();

            ScoreEntry.SaveScores();

            LastScoreEntry = entry.GetString();

            if (submitGlobalScore)
            {
                GlobalScoreRefreshPending = await LeaderboardService.SubmitScoreAsync(entry.Difficult, entry.Score, entry.Name);
            }
        }

        public static async Task SubmitGlobalScoreAsync()
        {
            var playerName = Settings.CurrentSettings.PlayerName;
            if (string.IsNullOrWhiteSpace(playerName))
            {
                playerName = "Niemand";
            }

            GlobalScoreRefreshPending = await LeaderboardService.SubmitScoreAsync(Difficulty, PlayerScore, playerName);
        }

        public static void MarkGlobalScoreRefreshCompleted()
        {
            GlobalScoreRefreshPending = false;
        }

        public static void EndGame()
        {
            _ = Shell.Current.GoToAsync("//MainPage");
        }
    }
    public class ScoreEntry : IComparable
    {
        public string Name = string.Empty;
        public int Difficult;
        public int Score;
        public DateTime Timestamp;

        public ScoreEntry()
        {
            Timestamp = DateTime.Now;
        }

        /// <summary>
        /// For example, "2 150|Player" gives difficulty 2, score 150 and name "Player". Only the
        /// first '|' splits the record, so the name may itself contain '|'. A failed parse still
        /// leaves entry set to a new, empty ScoreEntry.
        /// </summary>
        public static bool TryParse(string str, out ScoreEntry entry)
        {
            entry = new ScoreEntry();
            int p = str.IndexOf("|", StringComparison.Ordinal);
            if (p < 0)
            {
                return false;
            }

            string[] sarr = str.Substring(0, p).Split(' ');

            if (sarr.Count() < 2)
            {
                return false;
            }

            if (!int.TryParse(sarr[0], out int d) || !int.TryParse(sarr[1], out int s))
            {
                return false;
            }

            entry.Difficult = d;
            entry.Score = s;
            entry.Name = str.Substring(p + 1);

            return true;
        }

        /// <summary>
        /// This sorts descending by difficulty, then by score. For example, this (2, 100) against
        /// (1, 500) returns -1, so the higher difficulty comes first. A non-ScoreEntry argument
        /// also returns -1.
        /// </summary>
        public int CompareTo(object? s2)
        {
		    if (s2 is not ScoreEntry se)
            {
			    return -1;
            }

		    if (se.Difficult > Difficult)
            {
			    return 1;
            }
		    if (se.Difficult == Difficult)
            {
			    if (se.Score > Score)
                {
                    return 1;
                }
			    if (se.Score == Score)
                {
                    return 0;
                }
			    return -1;
		    }
		    return -1;
	    }
	
	    public string GetString()
	    {
		    return Difficult.ToString()+" "+Score.ToString()+"|"+Name;
	    }
	
	    public static List<ScoreEntry> HighScores = new List<ScoreEntry>();
	
	    public static void ReadScores()
	    {
		    // A list that is already filled is never reloaded, so stored scores are read at most
		    // once while the list is non-empty.
		    if (HighScores != null && HighScores.Count > 0)
            {
                return;
            }
		    if (!AppDataStore.ContainsKey("HIGHSCORES")) return;
		    try
		    {
			    string hs = AppDataStore.GetString("HIGHSCORES", string.Empty);
			
			    hs = drarenix.Tools.CompressionLib.DecompressString(hs);
			
			    if(hs == "") return;
			
			    string[] har = hs.Split('~');
			    List<ScoreEntry> lst = new List<ScoreEntry>();
			    foreach(string shs in har)
				    {
				        if (shs == "") continue;
				        if(TryParse(shs, out var se)) lst.Add(se);
				    }
	
			    HighScores = lst;
		    }
		    catch
		    {
			    HighScores = new List<ScoreEntry>();
		    }
	    }
	
	    public static void SaveScores()
	    {
		    // An empty list writes nothing, so the previously stored value stays as it is.
		    if(HighScores.Count == 0)
            {
                return;
            }
		    string hs = string.Empty;
		    foreach(ScoreEntry se in HighScores)
            {
                hs += se.GetString() + "~";
            }
		    hs = drarenix.Tools.CompressionLib.CompressString(hs);
		    AppDataStore.Set("HIGHSCORES", hs);
	    }
	
	    public static void Sort()
	    {
		    HighScores.Sort();
	    }
    }
}
