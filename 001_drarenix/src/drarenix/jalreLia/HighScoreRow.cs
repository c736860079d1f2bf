/*
 * Holds one immutable row of a high-score list. A row is either a ranked entry with name, score
 * and source, or a blank separator row that only Separator() can create.
 */
namespace drarenix.jalreLia
{
    public class HighScoreRow
    {
        public HighScoreRow(string name, int score, string source, string localKey = null, int position = 0)
        {
            // A blank or whitespace-only name is shown as "?", so an entry row never has an empty
            // name.
            Name = string.IsNullOrWhiteSpace(name) ? "?" : name;
            Score = score;
            Source = source;
            LocalKey = localKey;
            Position = position;
        }

        private HighScoreRow()
        {
            Name = "";
            Source = "";
            LocalKey = "";
            IsSeparator = true;
        }

        public static HighScoreRow Separator() => new HighScoreRow();

        public string Name { get; }
        public int Score { get; }
        public string Source { get; }
        public string LocalKey { get; }
        public int Position { get; }
        public bool IsSeparator { get; }
    }
}
