using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;

namespace drarenix.jalreLia
{
    /// <summary>
    /// Handles the playing field: bubbles, highlight selection, gravity-based removal, and scoring.
    /// </summary>
    public class BubbleGrid
    {
        // Current accumulated score for the active game.
        public int MyScore;
        private int _myLastScore;

        private readonly Grid _grid;
        private BubbleContent _lastTappedBubble;
        // Timestamp of the most recent tap on _lastTappedBubble for double-tap detection.
        private DateTime _lastTapTime;
        private static readonly TimeSpan DoubleTapWindow = TimeSpan.FromMilliseconds(350);
        // Flag to prevent re-entrant removal operations.
        private bool _isRemovingBubbles;
        // Zobrist table for fast, low-collision board hashing.
        private ulong[] _zobristTable;

        // Triangular scoring: 1+2+...+n.
        private int ScoreForGroupSize(int n) => (n * (n + 1)) / 2;

        // Active bubble collection for the current grid.
        private List<BubbleContent> _myBubbles = new();
        // Temporarily stored bubbles from the last removal (used for undo).
        private List<BubbleContent> _myLastRemovedBubbles = new();

        /// <summary>Creates a new bubble grid and initializes playing state.</summary>
        public BubbleGrid(int colors, int size, Grid grid)
        {
            Colors = colors;
            Width = size;
            Height = size;
            _grid = grid;
            Clear();
        }

        /// <summary>Current active bubbles in the grid.</summary>
        public List<BubbleContent> Bubbles => _myBubbles;
        /// <summary>Count of remaining bubbles.</summary>
        public int BubblesLeft => _myBubbles.Count;

        /// <summary>Difficulty metric derived from colors, width, and height.</summary>
        public int Difficult => ((Colors * 100) + Height + Width);

        /// <summary>Resets the grid and randomly distributes a fresh set of bubbles.</summary>
        public void Clear()
        {
            List<BubbleContent> untakenBubbles = new();

            int number = Width * Height;

            // Clean up existing bubbles and visuals; the old board's last removal can't be undone.
            _myBubbles?.Clear();
            _myLastRemovedBubbles.Clear();
            _grid.Children.Clear();

            // Create a new palette of cells assigned round-robin by color.
            for (int i = 0; i < number; i++)
            {
                // Colors are dealt round-robin, so the counts differ by at most one. For example,
                // 100 cells with 3 colors give 34, 33 and 33.
                BubbleContent bub = new(this) { Color = (BubbleColors)(i % Colors) };
                bub.BubbleClicked += myBubble_Tapped;
                _grid.Children.Add(bub);
                untakenBubbles.Add(bub);
            }

            // Randomly assign to positions.
            Random randNumber = new();
            _myBubbles = new();
            for (int i = 0; i < Height; i++)
            {
                for (int j = 0; j < Width; j++)
                {
                    // Each bubble is drawn without replacement from the remaining pool, so every
                    // cell is filled exactly once, in a shuffled order.
                    int index = randNumber.Next(0, untakenBubbles.Count);
                    BubbleContent b = untakenBubbles[index];
                    untakenBubbles.RemoveAt(index);
                    b.Column = j;
                    b.Row = i;
                    // Persist the initial position so a later undo can restore it.
                    b.StorePosition();
                    b.SetHightlight(false);
                    b.SetWorldCoordinates();
                    _myBubbles.Add(b);
                }
            }

            // Reset tap tracking so the first tap after Clear is not counted as a double-tap.
            _lastTappedBubble = null;
            _lastTapTime = DateTime.MinValue;
            // A removal still running from the previous board would otherwise keep blocking taps
            // on this board.
            _isRemovingBubbles = false;
            MyScore = 0;
        }


        /// <summary>Starts removal of a highlighted bubble group asynchronously, handling visuals and score.</summary>
        private async void RemoveBubbleGroupAsync(BubbleContent bub)
        {
            // Prevent re-entrant removal while an animation or removal is already in progress.
            if (_isRemovingBubbles)
                return;
            // The flag is set before the first await, so a second tap during the animation returns
            // early. The finally block clears it on every exit path, including a count of 0.
            _isRemovingBubbles = true;
            try
            {
                int count = await RemoveBubbleAndNeighbors(bub);

                if (count == 0)
                    return;

                _lastTappedBubble = null;  // Clear so a new single tap is not mistaken for a double-tap.
                _lastTapTime = DateTime.MinValue; // Explicitly reset timestamp.
                ResetHighlights();
                // Vertical gravity runs first, so a column is tested for emptiness only after its
                // bubbles have settled. Horizontal gravity then closes the empty columns.
                Gravity();
                HorizontalGravity();

                // Save score before Calc of scores
                _myLastScore = MyScore;


                // Score: triangular sum 1+2+...+count (matches ScoreForGroupSize but avoids recompute)
                for (int i = 1; i <= count; i++)
                    MyScore += i;

                // Check if the game is finished
                if (!PossibleMoves())
                {
                    // Bonus for clearing the entire board
                    if (BubblesLeft == 0)
                        MyScore += Difficult;

                    // Playing Count for that Situation
                    int counter = 0;
                    bool highlight = false;
                    foreach (ScoreEntry sce in ScoreEntry.HighScores)
                    {
                        if (sce.Difficult == Difficult)
                        {
                            counter++;
                            // Only the stored top ten for this difficulty can trigger the highlight.
                            if (sce.Score < MyScore && counter <= 10)
                                highlight = true;
                        }
                    }

                    // Check for new local highscore or global leaderboard score
                    bool newHighscore = (highlight || counter < 10);
                    bool globalScore = Settings.CurrentSettings.EnableHighscoreRoaming;

                    if (newHighscore || globalScore)
                    {
                        // The score is handed to GameManager before MyScore is reset below.
                        GameManager.PlayerScore = MyScore;
                        GameManager.Difficulty = Difficult;
                        drarenix.Tools.Monitoring.SendAppEvent(newHighscore ? "New Highscore" : "Global score", new Dictionary<string, string>
                        {
                            { "Score", GameManager.Difficulty.ToString() + "/" + MyScore.ToString() }
                        });

                        GamePage.Current.EnterName(newHighscore);
                    }
                    else
                    {
                        // Show ad before ending if not ad-free
                        if (!GameManager.AdFree)
                            GamePage.Current.ShowVideoAd();

                        GameManager.EndGame();
                    }

                    // Prepare new start
                    MyScore = 0;
                }

                GamePage.Current.Update();
            }
            finally
            {
                _isRemovingBubbles = false;
            }
        }

        /// <summary>Reacts to a selection/deselection of a bubble and starts removal when appropriate.</summary>
        private void myBubble_Tapped(object sender, EventArgs e)
        {

            BubbleContent tappedBubble = sender as BubbleContent;
            if (tappedBubble != null)
            {
                DateTime now = DateTime.UtcNow;
                // The highlight state is read before any reset, so a tap on an already highlighted
                // group removes that group.
                bool bubbleIsHighlighted = tappedBubble.Highlight;
                // A double tap needs the same bubble object within 350 ms of the previous tap.
                bool isDoubleTap = ReferenceEquals(tappedBubble, _lastTappedBubble) && (now - _lastTapTime) <= DoubleTapWindow;
                _lastTappedBubble = tappedBubble;
                _lastTapTime = now;

                // Remove if this bubble was already highlighted or second tap on same bubble occurs quickly.
                // The highlight check is essential after a group removal (ResetHighlights clears all),
                // so the next tap on any remaining bubble can trigger highlight instead of removal.
                if (isDoubleTap || bubbleIsHighlighted)
                {
                    RemoveBubbleGroupAsync(tappedBubble);
                    return;
                }

                // Otherwise get group of connected bubbles for highlighting
                ResetHighlights();
                List<BubbleContent> group = new();
                // The list starts empty. The tapped bubble is added by the recursion only when a
                // same-colored neighbour links back to it.
                CollectNeighbours(group, tappedBubble);

                // An isolated bubble is not highlighted.
                if (group.Count < 2)
                    group.Clear();

                foreach (BubbleContent item in group)
                    item.SetHightlight(true);

                GamePage.Current.Update();
            }
        }

        /// <summary>Clears hover highlights for all bubbles.</summary>
        public void ResetHighlights()
        {
            foreach (BubbleContent bubble in _myBubbles)
                bubble.SetHightlight(false);
        }

        /// <summary>Triangular score of the highlighted bubbles (1+2+...+n).</summary>
        public int HighlightScore
        {
            get
            {
                int score = 0;
                // The nth highlighted bubble adds n, giving the triangular score. For example, 3
                // highlighted bubbles give 1+2+3 = 6.
                int count = 1;
                foreach (BubbleContent bub in _myBubbles)
                {
                    if (bub.Highlight) { score += count; count++; }
                }
                return score;
            }
        }

        /// <summary>Checks whether there are at least two connected bubbles with the same color that can be grouped.</summary>
        public bool PossibleMoves()
        {
            // Fewer than two bubbles can never form a group.
            if (_myBubbles.Count < 2) return false;

            // Only iterate all bubbles once and check if any has a pair
            foreach (BubbleContent b in _myBubbles)
            {
                foreach (BubbleContent friend in b.GetNeighbours())
                    if (friend.Color == b.Color)
                        return true;
            }
            return false;
        }

        /// <summary>Returns true if the specified column currently has no bubbles.</summary>
        public bool IsColumnEmpty(int x)
        {
            for (int y = 0; y < Height; y++)
                if (GetBubbleAt(x, y) != null)
                    return false;

            return true;
        }

        /// <summary>Returns whether undo is currently available.</summary>
        public bool IsUndoPossible
        {
            get
            {
                if (_myLastRemovedBubbles == null || _myLastRemovedBubbles.Count == 0)
                    return false;

                return true;
            }
        }

        /// <summary>Restores the last temporarily removed bubbles to the grid and recalculates layout.</summary>
        public void GoBack()
        {
            // Ensure last removal is present
            if (_myLastRemovedBubbles == null || _myLastRemovedBubbles.Count == 0)
                return;

            // Restore bubbles
            foreach (BubbleContent bub in _myLastRemovedBubbles)
            {
                // The removed bubbles are added back before positions are restored, so they also
                // return to their stored cells.
                _myBubbles.Add(bub);
                bub.IsVisible = true;
            }

            // Restore the stored positions of all bubbles before gravity is applied.
            foreach (BubbleContent bub in _myBubbles)
                bub.RestorePosition();

            // Clearing the list allows only one undo per removal.
            _myLastRemovedBubbles.Clear();

            Gravity();
            HorizontalGravity();

            MyScore = _myLastScore;
        }

        /// <summary>
        /// Removed bubbles and neighbors (even animated)
        /// Marks the given bubble and all contiguous same-colored neighbors for removal (with animation), then clears them.
        /// </summary>
        public async Task<int> RemoveBubbleAndNeighbors(BubbleContent b)
        {
            if (b == null)
                return 0;

            // The list starts with b, so the returned count includes the tapped bubble. The
            // Contains check keeps it from being added twice.
            List<BubbleContent> bubbles = new() { b };
            CollectNeighbours(bubbles, b);

            // A bubble without a same-colored neighbour removes nothing and returns 0, so the
            // caller changes no state.
            if (bubbles.Count < 2) return 0;

            // Store all visible bubbles before any removal mutates the current list.
            foreach (BubbleContent cc in _myBubbles)
                cc.StorePosition();

            // A new list replaces the previous one, so only the last removal can be undone.
            _myLastRemovedBubbles = new();
            // Animate and remove
            var animsList = new List<Task>();
            foreach (BubbleContent bub in bubbles)
            {
                try
                {
                    _myLastRemovedBubbles.Add(bub);
                    // The bubble leaves the active list at once, so GetBubbleAt and gravity ignore
                    // it while its animation runs.
                    _myBubbles.Remove(bub);
                    bub.SetHightlight(false);

                    var scale = bub.ScaleToAsync(1.15, 60);
                    var fade = bub.FadeToAsync(0, 80);
                    animsList.Add(Task.WhenAll(scale, fade));
                }
                catch (Exception)
                {
                 }
            }

            await Task.WhenAll(animsList);

            foreach (BubbleContent bubView in bubbles)
            {
                bubView.IsVisible = false;
                // Opacity is reset after hiding, so a bubble brought back by undo shows fully
                // opaque.
                bubView.Opacity = 1;
            }

            return bubbles.Count;
        }

        /// <summary>Recursively collects neighboring bubbles of the same color into the provided list.</summary>
        public void CollectNeighbours(List<BubbleContent> found, BubbleContent newbub)
        {
            if (newbub == null) return;

            foreach (BubbleContent bub in newbub.GetNeighbours())
            {
                if (bub.Color == newbub.Color && !found.Contains(bub))
                {
                    found.Add(bub);
                    CollectNeighbours(found, bub);
                }
            }
        }

        /// <summary>
        /// Width of the Grid
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// Height of Grid
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// Colors of the bubbles in the Grid
        /// </summary>
        public int Colors { get; set; }

        public void Update()
        {
        }

        /// <summary>Applies vertical gravity: bubbles fall down until they rest on other bubbles or the floor.</summary>
        public void Gravity()
        {
            for (int x = 0; x < Width; x++)
            {
                // -99 means no empty cell has been seen yet in this column, so nothing moves until
                // a gap appears below.
                int emptyY = -99;  // Represents the lowest empty Y position seen so far

                // Process column from bottom to top
                for (int y = Height - 1; y >= 0; y--)
                {
                    BubbleContent bub = GetBubbleAt(x, y);

                    if (bub == null)
                    {
                        // Remember the lowest empty position
                        if (emptyY < y)
                            emptyY = y;
                    }
                    else if (emptyY > y && emptyY != y)
                    {
                        // Move this bubble down to the lowest empty position
                        bub.Row = emptyY;
                        // The slot just above the dropped bubble becomes the next target, so the
                        // bubbles above stack on it without gaps.
                        emptyY--;  // Next bubble should be placed above this one
                    }
                }
            }
        }

        /// <summary>Applies horizontal gravity: collapses empty columns by sliding other columns to the left.</summary>
        public void HorizontalGravity()
        {
            // 99 means no empty column has been found yet. Since the second condition needs emptyX
            // below x, no column moves until a gap exists to its left.
            int emptyX = 99;

            // Compress all non-empty columns to the start.
            for (int x = 0; x < Width; x++)
            {
                bool columnEmpty = IsColumnEmpty(x);

                if (columnEmpty && x < emptyX)
                    emptyX = x;

                if (!columnEmpty && emptyX < x && emptyX != x)
                {
                    // Moving a column empties its old index. emptyX then advances to the next free
                    // slot on the left.
                    MoveColumnTo(x, emptyX);
                    emptyX++;
                }
            }
        }

        /// <summary>Moves all bubbles of the current column to the target column.</summary>
        public bool MoveColumnTo(int x, int nx)
        {
            bool result = false;

            // Column already at the very left; nothing to move.
            if (x == 0)
                return false;

            for (int y = 0; y < Height; y++)
            {
                BubbleContent bub = GetBubbleAt(x, y);

                if (bub != null)
                {
                    bub.Column = nx;
                    result = true;
                }
            }
            return result;
        }

        /// <summary>Returns bubble at the specific coordinate</summary>
        public BubbleContent GetBubbleAt(int x, int y)
        {
            // Iterate through all bubbles to find matching coordinates
            foreach (BubbleContent b in _myBubbles)
            {
                if (b.Column == x && b.Row == y)
                    return b;
            }
            // No bubble found at (x, y)
            return null;
        }

        // Lightweight snapshot builder.
        // Each cell holds -1 for empty or (int)Color for filled.
        private int[,] BuildBoardSnapshot()
        {
            int[,] grid = new int[Width, Height];
            // Initialize explicitly (new int[] defaults to 0, a valid color, which breaks emptiness checks).
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    grid[x, y] = -1;

            foreach (BubbleContent b in _myBubbles)
            {
                // Cells whose position lies outside the grid are left out of the snapshot.
                if (b.Column >= 0 && b.Column < Width && b.Row >= 0 && b.Row < Height)
                    grid[b.Column, b.Row] = (int)b.Color;
            }

            return grid;
        }

        private int[,] CopyBoard(int[,] src)
        {
            int[,] dst = new int[Width, Height];
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    dst[x, y] = src[x, y];
            return dst;
        }

        /// <summary>Lists connected components (groups) in the snapshot: contiguous areas of the same color.</summary>
        private List<List<(int x, int y)>> FindGroupsInBoard(int[,] board)
        {
            var groups = new List<List<(int x, int y)>>();
            bool[,] visited = new bool[Width, Height]; // Track cells already assigned to a group.

            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    // The visited flags ensure every cell lands in exactly one group.
                    if (visited[x, y]) continue;
                    int color = board[x, y];
                    if (color < 0) continue; // Skip empty cells

                    // Iterative flood-fill avoids stack overflow on large grids with 1000s of cells.
                    var stack = new Stack<(int, int)>();
                    var group = new List<(int, int)>();
                    stack.Push((x, y));
                    visited[x, y] = true;

                    while (stack.Count > 0)
                    {
                        var cur = stack.Pop();
                        group.Add(cur);

                        // 4-way neighbours only; diagonals are ignored (not adjacent in display).
                        var neigh = new (int, int)[]
                        {
                                (cur.Item1, cur.Item2 + 1), (cur.Item1 + 1, cur.Item2),
                                (cur.Item1 - 1, cur.Item2), (cur.Item1, cur.Item2 - 1)
                        };
                        foreach (var n in neigh)
                        {
                            if (n.Item1 < 0 || n.Item1 >= Width || n.Item2 < 0 || n.Item2 >= Height) continue;
                            if (visited[n.Item1, n.Item2]) continue;
                            if (board[n.Item1, n.Item2] != color) continue;
                            visited[n.Item1, n.Item2] = true;
                            stack.Push(n);
                        }
                    }

                    // The group always holds at least its start cell, so this check always passes.
                    if (group.Count > 0)
                        groups.Add(group);
                }
            }

            return groups;
        }

        private void RemoveGroupFromBoard(int[,] board, List<(int x, int y)> group)
        {
            foreach (var c in group)
                board[c.x, c.y] = -1;
        }

        /// <summary>Snapshot gravity: bubbles fall down to the bottom, gaps close.</summary>
        private void ApplyGravityBoard(int[,] board)
        {
            for (int x = 0; x < Width; x++)
            {
                // empty is the next free slot from the bottom. Filled cells are copied down in
                // order. For example, a column -1,2,-1,0 (top to bottom) becomes -1,-1,2,0.
                int empty = Height - 1;
                for (int y = Height - 1; y >= 0; y--)
                {
                    if (board[x, y] >= 0)
                    {
                        board[x, empty] = board[x, y];
                        if (empty != y) board[x, y] = -1;
                        empty--;
                    }
                }
                // Every slot above the last placed bubble is cleared, so cells left behind by the
                // copy become empty.
                for (int y = empty; y >= 0; y--)
                    board[x, y] = -1;
            }
        }

        /// <summary>Snapshot horizontal gravity: colums slide to the left when empty columns exist.</summary>
        private void ApplyHorizontalGravityBoard(int[,] board)
        {
            // tmp is prefilled with -1 so the columns to the right of the compacted ones end up
            // empty.
            int[,] tmp = new int[Width, Height];
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    tmp[x, y] = -1;

            int nx = 0;
            for (int x = 0; x < Width; x++)
            {
                bool hasAny = false;
                for (int y = 0; y < Height; y++)
                {
                    if (board[x, y] >= 0) { hasAny = true; break; }
                }
                if (!hasAny)
                    continue;

                // Each non-empty column is copied whole into the next free column from the left,
                // keeping the left-to-right order.
                for (int y = 0; y < Height; y++)
                    tmp[nx, y] = board[x, y];
                nx++;
            }

            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    board[x, y] = tmp[x, y];
        }

        /// <summary>String-based board key; slower than BoardToZobristKey.</summary>
        private string BoardToKey(int[,] board)
        {
            // Single string allocation for fast board comparison in Transposition table.
            // Colors are stored as (color+1) to distinguish -1 from 0.
            StringBuilder sb = new(Width * Height * 2);

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    int color = board[x, y];
                    sb.Append(color + 1);
                    sb.Append(',');
                }
                sb.Append(';'); // row separator
            }
            return sb.ToString();
        }

        /// <summary>XOR-based Zobrist hashing of the board state (for caching in the move search). Much faster alternative to BoardToKey string-based hashing.</summary>
        private ulong BoardToZobristKey(int[,] board)
        {
            InitZobristIfNeeded();
            // The hash starts from the FNV-1a offset basis. Empty cells contribute nothing, so a
            // board with no bubbles hashes to this seed.
            ulong h = 1469598103934665603UL;
            for (int x = 0; x < Width; x++)
            {
                for (int y = 0; y < Height; y++)
                {
                    int color = board[x, y];
                    if (color < 0) continue; // Skip empty cell.
                    int idx = ZobristIndex(x, y, color);
                    h ^= _zobristTable[idx];
                    // FNV-1a prime-multiply step adds extra mixing to reduce collisions further.
                    h *= 1099511628211UL;
                }
            }
            return h;
        }

        /// <summary>Creates a single table of uint64s (col × row × colors).</summary>
        private void InitZobristIfNeeded()
        {
            // The table is built once. Its size and ZobristIndex both depend on Width, Height and
            // Colors, so these must not change after the first hint search.
            if (_zobristTable != null)
                return;
            if (Width <= 0 || Height <= 0 || Colors <= 0)
                return;
            int count = Width * Height * Colors;
            _zobristTable = new ulong[count];

            byte[] b = new byte[8];
            // Each entry is eight random bytes from the cryptographic generator, read as one
            // ulong.
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
            {
                for (int i = 0; i < count; i++)
                {
                    rng.GetBytes(b);
                    _zobristTable[i] = BitConverter.ToUInt64(b, 0);
                }
            }
        }

        /// <summary>
        /// The index is laid out as column, then row, then color. For example, with Height 10 and
        /// Colors 4, cell (2,3) with color 1 maps to (2*10+3)*4+1 = 93.
        /// </summary>
        private int ZobristIndex(int x, int y, int color)
            => ((x * Height + y) * Colors + color);



        /// <summary>Suggests the best connected-color group to remove using a memoized beam search.</summary>
        public Task<SuggestedMove> SuggestBestMoveAsync(int depth = 1,
                                                 Action<ProgressInfo> progress = null,
                                                 int beamWidth = 5)
        {
            // The search runs off the UI thread on a board snapshot taken here on the calling thread,
            // so later changes to the live board do not affect a search already running.
            int[,] root = BuildBoardSnapshot();
            return Task.Run(() =>
            {
                var cache = new Dictionary<ulong, int>();
                long nodesVisited = 0;

                var groups = FindGroupsInBoard(root)
                                .Where(g => g.Count >= 2)
                                .ToList();

                // The estimate treats the root group count as the branching factor at every level.
                // For example, 4 groups at depth 2 give 4 + 16 = 20 nodes. The beam cut and the
                // cache make the real count smaller, so this is a rough figure only.
                long estimatedTotalNodes = 0;
                if (groups.Count > 0)
                {
                    // Geometric sum of the expected node count per search level.
                    double avgBranching = Math.Max(1, groups.Count);
                    double totalNodes = 0.0;

                    for (int level = 1; level <= depth; level++)
                        totalNodes += Math.Pow(avgBranching, level);

                    // The estimate is capped at 1,000,000 so the progress total stays bounded.
                    int cap = 1_000_000; // Cap to prevent UI number overflow/distortion
                    estimatedTotalNodes = (long)Math.Min(totalNodes, cap);
                }

                // Recursively evaluates the best group on the given board up to the remaining depth.
                (int score, List<(int, int)> group) Best(int[,] board, int remainingDepth)
                {
                    Interlocked.Increment(ref nodesVisited);
                    // Mixing the remaining depth into the key keeps the same board searched to
                    // different depths in separate cache entries, since their best scores differ.
                    ulong key = BoardToZobristKey(board) ^ ((ulong)(uint)remainingDepth * 11400714819323198485UL);
                    if (cache.TryGetValue(key, out int cached))
                        return (cached, null);

                    var candidates = FindGroupsInBoard(board)
                                        .Where(g => g.Count >= 2)
                                        .ToList();

                    // A depth of zero or a board with no group of two or more scores 0. This ends
                    // the recursion.
                    if (candidates.Count == 0 || remainingDepth == 0)
                    {
                        cache[key] = 0;
                        return (0, null);
                    }

                    // Largest groups first; only the first beamWidth groups are expanded.
                    candidates.Sort((a, b) => b.Count.CompareTo(a.Count));

                    int maxScore = int.MinValue;
                    List<(int, int)> maxGroup = null;
                    // Math.Max keeps at least one candidate when beamWidth is zero or negative, so
                    // a board with moves always yields a group.
                    foreach (var candidate in candidates.Take(Math.Max(1, beamWidth)).ToList())
                    {
                        int moveScore = ScoreForGroupSize(candidate.Count);
                        int[,] next = CopyBoard(board);
                        RemoveGroupFromBoard(next, candidate);
                        ApplyGravityBoard(next);
                        ApplyHorizontalGravityBoard(next);

                        // Bonus for clearing the entire board
                        if (IsBoardEmpty(next))
                            moveScore += Difficult;

                        int futureScore = 0;
                        // At depth 1 only the immediate move score counts. Deeper levels add the
                        // best follow-up found on the collapsed board.
                        if (remainingDepth > 1)
                            futureScore = Best(next, remainingDepth - 1).score;

                        int total = moveScore + futureScore;
                        // On equal totals the larger group wins. With the descending sort, the
                        // earlier candidate is usually kept.
                        if (total > maxScore || (total == maxScore && (maxGroup == null || candidate.Count > maxGroup.Count)))
                        {
                            maxScore = total;
                            maxGroup = candidate;
                        }

                        // The mask fires the callback only when the node count is a multiple of
                        // 128, which limits how often progress is posted.
                        if ((nodesVisited & 127) == 0)
                        {
                            progress?.Invoke(new ProgressInfo
                            {
                                NodesVisited = nodesVisited,
                                NodesTotalEstimate = estimatedTotalNodes
                            });
                        }
                    }

                    // int.MinValue remains only if no candidate was expanded. It is stored as 0 so
                    // callers never add the sentinel.
                    cache[key] = maxScore == int.MinValue ? 0 : maxScore;
                    return (cache[key], maxGroup);
                }

                var best = Best(root, depth);

                progress?.Invoke(new ProgressInfo
                {
                    NodesVisited = nodesVisited,
                    NodesTotalEstimate = estimatedTotalNodes
                });

                (int bestScore, List<(int, int)> bestGroup) = best;
                if (bestGroup == null)
                    return null;

                // Col and Row are the first cell the flood fill reached in the chosen group.
                var p0 = bestGroup[0];

                return new SuggestedMove
                {
                    Col = p0.Item1,
                    Row = p0.Item2,
                    Score = bestScore,
                    Color = (BubbleColors)root[p0.Item1, p0.Item2],
                    Cells = bestGroup.Select(x => (x.Item1, x.Item2)).ToList()
                };
            });
        }

        public async Task ShowHintAsync(int depth = 2)
        {
            var uiProgress = new Progress<ProgressInfo>(p =>
            {
                // The progress text is written on the main thread because the label is a UI
                // element.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    try
                    {
                        var lbl = GamePage.Current?.FindByName<Label>("hintProgressLabel");
                        if (lbl != null)
                        {
                            if (p.NodesTotalEstimate > 0)
                            {
                                // The estimate is approximate, so the percentage is clamped at
                                // 100.
                                double pct = p.NodesVisited * 100.0 / p.NodesTotalEstimate;
                                if (pct > 100)
                                    pct = 100;
                                lbl.Text = $"Nodes: {p.NodesVisited} ({pct:F1}%)";
                            }
                            else
                            {
                                lbl.Text = $"Nodes: {p.NodesVisited}";
                            }
                        }
                    }
                    catch
                    {
                    }
                });
            });

            // Progress reports are forwarded to the Progress instance created on the calling
            // thread.
            var suggestion = await SuggestBestMoveAsync(depth, p => ((IProgress<ProgressInfo>)uiProgress).Report(p));
            if (suggestion == null)
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ResetHighlights();
                    GamePage.Current.Update();
                    try
                    {
                        var lbl = GamePage.Current?.FindByName<Label>("hintProgressLabel");
                        if (lbl != null)
                            lbl.Text = "";
                    }
                    catch
                    {
                    }
                });
                return;
            }

            MainThread.BeginInvokeOnMainThread(() =>
            {
                ResetHighlights();
                foreach (var (x, y) in suggestion.Cells)
                {
                    // A cell can be empty if the board changed during the search. Such cells are
                    // skipped.
                    var cell = GetBubbleAt(x, y);
                    if (cell != null) cell.SetHightlight(true);
                }
                GamePage.Current.Update();

                try
                {
                    var lbl = GamePage.Current?.FindByName<Label>("hintProgressLabel");
                    if (lbl != null)
                        lbl.Text = "Done";
                }
                catch
                {
                }
            });
        }

        /// <summary>Returns true if no grid cells contain bubbles.</summary>
        private bool IsBoardEmpty(int[,] board)
        {
            for (int x = 0; x < Width; x++)
                for (int y = 0; y < Height; y++)
                    if (board[x, y] >= 0)
                        return false;
            return true;
        }

        public class ProgressInfo
        {
            public long NodesVisited;
            public long NodesTotalEstimate; // estimated upper bound for rough progress while searching
        }

        /// <summary>
        /// A suggested move is removing the highest point group.
        /// </summary>
        public class SuggestedMove
        {
            /// <summary>
            /// In addition to click coordinates (x, y), there are these properties:
            /// </summary>
            public int Col { get; set; }
            public int Row { get; set; }
            public int Score { get; set; }
            public BubbleColors Color { get; set; }
            public List<(int, int)> Cells { get; set; } = new();
        }

        /// <summary>
        /// Immutable value object to identify bubbles by their grid coordinates and color.
        /// </summary>
        private record BubbleState(int X, int Y, BubbleColors Color);
    }
}
