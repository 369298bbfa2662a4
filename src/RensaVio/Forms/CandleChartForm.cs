/*
 * Paints a fixed candlestick chart of the candles passed in, on a white double-buffered window
 * that repaints whenever it is resized. OnPaint maps prices into a plot rectangle inset from the
 * client area. It then draws price gridlines with labels, one wick and body per candle with a
 * dashed marker on the focused index, up to eight time labels, and a price and volume line for the
 * focused candle. Nothing is fetched here; the caption, candles and focus index are set once in
 * the constructor.
 */
using System.Drawing.Drawing2D;
using RensaVio.Services;
using RensaVio.UI;

namespace RensaVio.Forms;

/// <summary>Real candlestick chart — green candle = close at or above open, red = close below open.</summary>
public sealed class CandleChartForm : Form
{
    private readonly IReadOnlyList<Candle> _candles;
    private readonly string _caption;
    private readonly int _focus;          // index of the candle the alert names (highlighted), or -1

    public CandleChartForm(string caption, IReadOnlyList<Candle> candles, int focus)
    {
        _caption = caption;
        _candles = candles;
        _focus = focus;
        // Automatic scaling is off, so the window size and every drawing offset go through Dpi.S
        // instead.
        AutoScaleMode = AutoScaleMode.None;
        Text = caption;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(Dpi.S(900), Dpi.S(480));
        MinimizeBox = false; ShowIcon = false;
        BackColor = Color.White;
        DoubleBuffered = true;
        Font = Theme.Ui(9f);
        // Every coordinate in OnPaint derives from ClientSize, so a resize must repaint the whole
        // chart.
        ResizeRedraw = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The inset leaves 70 units on the left for price labels, 20 on the right, 40 on top for
        // the caption and 50 below for the time axis and the details line.
        var area = new Rectangle(Dpi.S(70), Dpi.S(40), ClientSize.Width - Dpi.S(90), ClientSize.Height - Dpi.S(90));
        TextRenderer.DrawText(g, _caption, Theme.Ui(10f, FontStyle.Bold), new Point(Dpi.S(14), Dpi.S(10)), Theme.TextDark);
        // The caption is drawn first so it still shows when there are no candles or the window is
        // too small to plot.
        if (_candles.Count == 0 || area.Width < 50 || area.Height < 50) return;

        double hi = _candles.Max(c => c.High), lo = _candles.Min(c => c.Low);
        // Y captures hi and lo as variables, so it uses the flattened and padded range set below,
        // and higher prices land higher on screen; with lo 100, hi 110, a 300-high area and Bottom
        // 400, a price of 105 maps to y 250.
        float Y(double v) => (float)(area.Bottom - (v - lo) / (hi - lo) * area.Height);
        // A flat series would make hi - lo zero in Y, so the range is opened by 1 on each side.
        if (hi - lo < 1e-9) { hi += 1; lo -= 1; }
        // A 5% margin keeps extreme wicks off the edges; a range of 100 to 110 becomes 99.5 to
        // 110.5.
        double pad = (hi - lo) * 0.05; hi += pad; lo -= pad;

        // gridlines
        using (var grid = new Pen(Color.FromArgb(232, 235, 240)))
            for (int i = 0; i <= 5; i++)
            {
                // Six evenly spaced levels from lo to hi inclusive, each labelled to two decimals.
                double v = lo + (hi - lo) * i / 5;
                float y = Y(v);
                g.DrawLine(grid, area.Left, y, area.Right, y);
                TextRenderer.DrawText(g, v.ToString("0.00", Draw.In), Theme.Ui(8f), new Rectangle(0, (int)y - Dpi.S(8), area.Left - Dpi.S(6), Dpi.S(16)), Color.FromArgb(90, 96, 106),
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            }

        // Each candle gets an equal slot, with a body 62% of the slot and at least 1.5 wide; 800
        // wide over 100 candles gives slots of 8 and bodies of 4.96.
        float bw = (float)area.Width / _candles.Count;
        float body = Math.Max(1.5f, bw * 0.62f);
        for (int i = 0; i < _candles.Count; i++)
        {
            var c = _candles[i];
            float x = area.Left + bw * (i + 0.5f);
            Color tone = c.Close >= c.Open ? Color.FromArgb(22, 163, 74) : Color.FromArgb(220, 38, 38);
            using var pen = new Pen(tone, Math.Max(1f, Dpi.K));
            using var brush = new SolidBrush(tone);
            g.DrawLine(pen, x, Y(c.High), x, Y(c.Low));                       // wick
            float top = Y(Math.Max(c.Open, c.Close)), bot = Y(Math.Min(c.Open, c.Close));
            // A height of at least 1 keeps a candle whose open equals its close visible as a thin
            // bar.
            g.FillRectangle(brush, x - body / 2, top, body, Math.Max(1f, bot - top)); // candle body
            // A focus of -1, or any index outside the list, matches no candle, so no marker is
            // drawn.
            if (i == _focus)
            {
                using var focus = new Pen(Color.FromArgb(255, 128, 0), Math.Max(1f, Dpi.K * 1.5f)) { DashStyle = DashStyle.Dash };
                g.DrawLine(focus, x, area.Top, x, area.Bottom);               // mark the alerted candle
            }
        }

        // time axis — a few evenly-spaced labels
        int step = Math.Min(8, _candles.Count);
        for (int k = 0; k < step; k++)
        {
            // The labels run from the first candle to the last inclusive; with 100 candles and 8
            // labels the indices are 0, 14, 28, 42, 56, 70, 84 and 99.
            int idx = step == 1 ? 0 : k * (_candles.Count - 1) / (step - 1);
            float x = area.Left + bw * (idx + 0.5f);
            var t = _candles[idx].Time;
            // The date is left off when the first and last candles fall on the same day.
            string lab = _candles[0].Time.Date == _candles[^1].Time.Date ? t.ToString("HH:mm") : t.ToString("dd/MM HH:mm");
            TextRenderer.DrawText(g, lab, Theme.Ui(8f), new Rectangle((int)x - Dpi.S(34), area.Bottom + Dpi.S(6), Dpi.S(68), Dpi.S(16)), Color.FromArgb(90, 96, 106),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix);
        }

        // focused candle details
        var f = _candles[Math.Clamp(_focus, 0, _candles.Count - 1)];
        TextRenderer.DrawText(g, $"{f.Time:dd/MM/yyyy HH:mm}   O {f.Open:0.00}   H {f.High:0.00}   L {f.Low:0.00}   C {f.Close:0.00}   Vol {f.Volume:0}",
            Theme.Ui(8.5f), new Point(area.Left, ClientSize.Height - Dpi.S(26)), Color.FromArgb(60, 66, 76));
    }
}
