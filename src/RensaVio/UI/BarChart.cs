/*
 * Draws a card-style vertical bar chart from a list of BarItem values. SetItems replaces the list,
 * resets progress to 0 and starts a 16 ms timer that adds 0.06 on each tick until it reaches 1,
 * repainting each time. OnPaint eases that progress and grows each bar from the zero line toward
 * its value. The value range always includes zero, so negative values draw below the zero line
 * with their captions underneath. With no items, or a plot area under 20 px in width or height,
 * only EmptyText is drawn.
 */
using System.Drawing.Drawing2D;

namespace RensaVio.UI;

/// <summary>One bar of a BarChart. A null Color falls back to the chart's
/// colours.</summary>
public sealed record BarItem(string Label, double Value, Color? Color = null);

/// <summary>
/// Minimal vertical bar chart on a CardPanel (rounded tops, axis gridlines,
/// grow-in animation). Labels that do not fit horizontally end in an ellipsis.
/// </summary>
public sealed class BarChart : CardPanel
{
    private readonly Font _small = Theme.Ui(8.5f);
    private readonly Font _smallBold = Theme.Ui(8.5f, FontStyle.Bold);
    private readonly System.Windows.Forms.Timer _anim = new() { Interval = 16 };
    private List<BarItem> _items = new();
    /// <summary>
    /// Starts at 1 so a chart painted before any SetItems call shows without animation.
    /// </summary>
    private float _progress = 1f;

    /// <summary>Formats a bar's numeric value for its in-bar caption.</summary>
    public Func<double, string> Formatter { get; set; } = v => v.ToString("0");

    /// <summary>Per-item color override falls back to this; negative values
    /// without their own color use Theme.Down.</summary>
    public Color BarColor { get; set; } = Theme.AccentBlue;

    /// <summary>
    /// Centred in the plot area when there are no items or the plot is too small.
    /// </summary>
    public string EmptyText { get; set; } = "No data yet";

    public BarChart()
    {
        _anim.Tick += (_, _) =>
        {
            // Sixteen ticks reach 0.96 and the seventeenth passes 1, so the value is clamped and
            // the timer stops after about 17 repaints.
            _progress += 0.06f;
            if (_progress >= 1f)
            {
                _progress = 1f;
                _anim.Stop();
            }
            Invalidate();
        };
    }

    public void SetItems(IEnumerable<BarItem> items)
    {
        // ToList copies the items, so later changes to the caller's sequence do not reach the
        // chart.
        _items = items.ToList();
        _progress = 0f;
        _anim.Start();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var card = CardRect;
        // The plot is inset by S(22) at each side, S(56) at the top and S(40) at the bottom, where
        // the labels go.
        var plot = new RectangleF(card.X + S(22), card.Y + S(56), card.Width - S(44), card.Height - S(56) - S(40));
        if (_items.Count == 0 || plot.Width < 20 || plot.Height < 20)
        {
            TextRenderer.DrawText(g, EmptyText, _small, Rectangle.Round(plot), Theme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        // Zero is always inside the range: values {5, 20} give 0..20, and values {-4, 10} give
        // -4..10.
        double min = Math.Min(0, _items.Min(i => i.Value));
        double max = Math.Max(0, _items.Max(i => i.Value));
        // When every value is zero, the range would be empty and Y would divide by zero, so the
        // range becomes min..min+1.
        if (max - min < 1e-9)
        {
            max = min + 1;
        }

        float captionHeight = S(18);
        // One caption height is reserved above and below, so the captions of the tallest bar and
        // the lowest negative bar stay inside the plot.
        var barArea = new RectangleF(plot.X, plot.Y + captionHeight, plot.Width, plot.Height - captionHeight * 2f);
        // Maps values linearly, with min at the bottom and max at the top; for range -4..10 over a
        // 140 px area, 0 lands 40 px above the bottom.
        float Y(double v) => barArea.Bottom - (float)((v - min) / (max - min)) * barArea.Height;

        using (var grid = new Pen(Color.FromArgb(236, 239, 243)))
        {
            // Five gridlines mark the quarters of the bar area.
            for (int i = 0; i <= 4; i++)
            {
                float y = barArea.Y + barArea.Height * i / 4f;
                g.DrawLine(grid, plot.X, y, plot.Right, y);
            }
        }
        using var zero = new Pen(Color.FromArgb(205, 211, 220));
        float zeroY = Y(0);
        g.DrawLine(zero, plot.X, zeroY, plot.Right, zeroY);

        // Each item gets an equal slot; the bar fills 52% of it, capped at S(54).
        float slot = plot.Width / _items.Count;
        float barW = Math.Min(slot * 0.52f, S(54));
        float t = Draw.Ease(_progress);
        for (int i = 0; i < _items.Count; i++)
        {
            BarItem it = _items[i];
            float cx = plot.X + slot * (i + 0.5f);
            // The tip moves from the zero line toward the value's final position by the eased
            // progress t.
            float tip = zeroY + (Y(it.Value) - zeroY) * t;
            float top = Math.Min(tip, zeroY);
            // A nonzero value gets at least 2 px so tiny values stay visible; a zero value gets no
            // bar.
            float h = Math.Max(Math.Abs(tip - zeroY), it.Value == 0 ? 0 : 2);
            Color color = it.Color ?? (it.Value < 0 ? Theme.Down : BarColor);
            if (h > 0.5f)
            {
                var rect = new RectangleF(cx - barW / 2, top, barW, h);
                // The corner radius is capped at half the height so short bars still form a valid
                // rounded shape.
                using var path = Draw.Round(rect, Math.Min(S(6), h / 2));
                // The gradient runs from a lighter tint at the top to the base colour at the
                // bottom, over a rectangle one pixel larger than the bar at each end.
                using var fill = new LinearGradientBrush(
                    new RectangleF(rect.X, rect.Y - 1, rect.Width, rect.Height + 2),
                    ControlPaint.Light(color, 0.35f), color, LinearGradientMode.Vertical);
                g.FillPath(fill, path);
            }
            string caption = Formatter(it.Value);
            var captionSize = TextRenderer.MeasureText(g, caption, _smallBold, new Size(int.MaxValue, int.MaxValue), TextFormatFlags.NoPadding);
            // Captions sit just above positive bars and just below negative ones.
            float capY = it.Value >= 0 ? top - captionSize.Height - S(3) : top + h + S(3);
            TextRenderer.DrawText(g, caption, _smallBold, new Point((int)(cx - captionSize.Width / 2), (int)capY),
                Theme.TextDark, TextFormatFlags.NoPadding);
            // Each label is centred in its slot's full width and ends in an ellipsis when it is
            // too long.
            TextRenderer.DrawText(g, it.Label, _small, new Rectangle((int)(cx - slot / 2), (int)(plot.Bottom + S(8)), (int)slot, S(18)),
                Theme.TextMuted, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// Disposes the timer and the two fonts this chart created.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _anim.Dispose();
            _small.Dispose();
            _smallBold.Dispose();
        }
        base.Dispose(disposing);
    }
}
