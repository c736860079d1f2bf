/*
 * A single bubble tile for a grid-based game: it draws a colored ellipse over a hidden highlight
 * rectangle, reports taps through BubbleClicked, and places itself in its parent Grid by Column
 * and Row. Each change of row or column goes through SetWorldCoordinates. When the bubble moves to
 * a higher row index, it slides down into its new cell. StorePosition and RestorePosition let a
 * caller try a move and undo it. GetNeighbours asks the owning BubbleGrid for the four adjacent
 * bubbles.
 */
using System.Collections.Generic;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace drarenix.jalreLia;

public partial class BubbleContent : ContentView
{
    private BubbleColors _myColor;

    private int _myX;
    private int _myY;
    private BubbleGrid _myGrid;
    private int _myLastX;
    private int _myLastY;

    public event EventHandler? BubbleClicked;
    /// <summary>
    /// Starts at -1 so the first placement of a bubble never animates.
    /// </summary>
    private int _previousY = -1;
    /// <summary>
    /// Brush caches are static and keyed by color, so all bubbles of one color share one brush
    /// object.
    /// </summary>
    private static readonly Dictionary<BubbleColors, Brush> RetroBrushes = new();
    private static readonly Dictionary<BubbleColors, Brush> GradientBrushes = new();

    public BubbleContent()
	{
        BuildContent();
    }

    /// <summary>
    /// Without a grid, GetNeighbours always returns an empty array.
    /// </summary>
    public BubbleContent(BubbleGrid grid)
    {
        BuildContent();
        _myGrid = grid;
    }

    private void BuildContent()
    {
        var root = new Grid
        {
            GestureRecognizers =
            {
                new TapGestureRecognizer
                {
                    NumberOfTapsRequired = 1,
                    Command = new Command(() =>
                    {
                        BubbleClicked?.Invoke(this, EventArgs.Empty);
                    })
                }
            }
        };

        // The rectangle is added before the ellipse, so inside the one-cell Grid the ellipse draws
        // on top and the highlight shows only around it.
        highlight = new Rectangle
        {
            Fill = Colors.LightBlue,
            StrokeThickness = 0,
            IsVisible = false
        };

        eli = new Ellipse
        {
            Fill = Colors.LightBlue,
            StrokeThickness = 0,
            IsVisible = true
        };

        root.Children.Add(highlight);
        root.Children.Add(eli);
        Content = root;
    }

    void TapGestureRecognizer_Tapped(object? sender, TappedEventArgs e)
    {
        BubbleClicked?.Invoke(this, EventArgs.Empty);
    }

    public int Column
    {
        set
        {
            _myX = value;
            SetWorldCoordinates();
        }

        get { return _myX; }
    }
    public int Row
    {
        set
        {
            _myY = value;
            SetWorldCoordinates();
        }
        get { return _myY; }
    }

    public void StorePosition()
    {
        _myLastX = _myX;
        _myLastY = _myY;
        SetWorldCoordinates();
    }
    public void RestorePosition()
    {
        _myX = _myLastX;
        _myY = _myLastY;
        SetWorldCoordinates();
    }
    /// <summary>
    /// Only a downward move animates. For example, with a previous row of 2 and a new row of 5, the
    /// offset is 120, TranslationY starts at -120, and the bubble eases back to 0 over 120 ms.
    /// Moves to a lower row index, or column-only moves, just snap into place.
    /// </summary>
    public void SetWorldCoordinates()
    {
        if (_previousY >= 0 && _myY > _previousY)
        {
            var offsetY = (_myY - _previousY) * 40;
            TranslationY = -offsetY;
            _ = this.TranslateToAsync(0, 0, 120, Easing.CubicOut);
        }

        _previousY = _myY;
        Grid.SetColumn(this, _myX);
        Grid.SetRow(this, _myY);
    }

    /// <summary>
    /// The retro setting is read only when the color is assigned, so a bubble keeps its brush style
    /// until Color is set again.
    /// </summary>
    public BubbleColors Color
    {
        get => _myColor;
        set
        {
            _myColor = value;

            var baseColor = _myColor switch
            {
                BubbleColors.Orange => Colors.Orange,
                BubbleColors.Yellow => Colors.Yellow,
                BubbleColors.Green => Colors.Green,
                BubbleColors.Blue => Colors.Blue,
                BubbleColors.Purple => Colors.Purple,
                BubbleColors.Red => Colors.Red,
                BubbleColors.Brown => Colors.Brown,
                _ => Colors.Black
            };

            if (Settings.CurrentSettings.UseRetroLook)
            {
                eli.Fill = GetRetroBrush(_myColor, baseColor);
            }
            else
            {
                eli.Fill = GetGradientBrush(_myColor, baseColor);
            }
        }
    }

    private static Brush GetRetroBrush(BubbleColors color, Color baseColor)
    {
        if (!RetroBrushes.TryGetValue(color, out var brush))
        {
            brush = new SolidColorBrush(baseColor);
            RetroBrushes[color] = brush;
        }

        return brush;
    }

    /// <summary>
    /// The lighter stop sits at the upper-left center (0.35, 0.35) at luminosity 0.72, the base
    /// color at 0.55, and a 0.25 luminosity shadow at the edge, which gives a shaded sphere look.
    /// </summary>
    private static Brush GetGradientBrush(BubbleColors color, Color baseColor)
    {
        if (!GradientBrushes.TryGetValue(color, out var brush))
        {
            var highLight = baseColor.WithLuminosity(0.72f);
            var shadow = baseColor.WithLuminosity(0.25f);

            brush = new RadialGradientBrush
            {
                Center = new Point(0.35, 0.35),
                Radius = 0.65,
                GradientStops =
                {
                    new GradientStop(highLight, 0.0f),
                    new GradientStop(baseColor, 0.55f),
                    new GradientStop(shadow, 1.0f)
                }
            };

            GradientBrushes[color] = brush;
        }

        return brush;
    }

    public void SetHightlight(bool val)
    {
        if (val)
        {
            highlight.IsVisible = true;
            Scale = 1.0;
        }
        else
        {
            highlight.IsVisible = false;
            Scale = 1.0;
        }
    }
    public bool Highlight => highlight.IsVisible;

    /// <summary>
    /// The result is ordered below, right, left, above. Cells for which the grid returns null are
    /// left out, so edge bubbles get fewer than four entries.
    /// </summary>
    public BubbleContent[] GetNeighbours()
    {
        List<BubbleContent> BContents = new List<BubbleContent>();

        if (_myGrid == null)
        {
            return BContents.ToArray();
        }
        BubbleContent? BC = _myGrid.GetBubbleAt(_myX, _myY+1);
        if (BC != null) BContents.Add(BC);
        BC = _myGrid.GetBubbleAt(_myX + 1, _myY);
        if (BC != null) BContents.Add(BC);
        BC = _myGrid.GetBubbleAt(_myX - 1, _myY);
        if (BC != null) BContents.Add(BC);
        BC = _myGrid.GetBubbleAt(_myX, _myY -1);
        if (BC != null) BContents.Add(BC);

        return BContents.ToArray();

    }
}
