/*
 * Paints a sidebar row itself. It first picks the fill from the selected, hover and expanded
 * state, then draws from left to right an optional status dot, icon and tick, the text, a
 * right-aligned shortcut and a chevron. Top rows are taller and bold; child rows are shorter,
 * regular and indented further. Expanded, Selected and Checked repaint when set, and mouse enter
 * and leave switch the hover highlight.
 */
using System.Drawing.Drawing2D;

namespace RensaVio.UI;

/// <summary>One owner-drawn row of the sidebar: a top group or an indented child item.</summary>
public sealed class SideMenuItem : Control
{
    /// <summary>
    /// Fixed at construction; it sets height, font and indent, and keeps child rows from taking the
    /// expanded highlight.
    /// </summary>
    private readonly bool _child;
    private bool _hover, _expanded, _selected, _checked;

    public SideMenuItem(string text) : this(text, false) { }

    public SideMenuItem(string text, bool child)
    {
        _child = child;
        Text = text;
        Dock = DockStyle.Top;
        Height = Dpi.S(child ? 36 : 46);
        Cursor = Cursors.Hand;
        BackColor = Theme.Navy;
        Font = Theme.Ui(child ? 9.5f : 10.5f, child ? FontStyle.Regular : FontStyle.Bold);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
    }

    /// <summary>Whether the row opens a group of children (draws the chevron).</summary>
    public bool HasSubMenu { get; set; }

    /// <summary>Whether the flyout arrow shows instead of a page.</summary>
    public bool Flyout { get; set; }

    /// <summary>
    /// Each setter calls Invalidate so the row repaints at once.
    /// </summary>
    public bool Expanded { get => _expanded; set { _expanded = value; Invalidate(); } }

    public bool Selected { get => _selected; set { _selected = value; Invalidate(); } }

    public bool Checked { get => _checked; set { _checked = value; Invalidate(); } }

    /// <summary>A status dot drawn before the text, when set.</summary>
    public Color? DotColor { get; set; }

    /// <summary>The key hint drawn at the right edge.</summary>
    public string Shortcut { get; set; } = "";

    public Image? Icon { get; set; }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }

    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // Selected wins with Accent. Otherwise a hovered row, or an expanded top-level row, gets
        // NavyLight; everything else stays Navy.
        g.Clear(_selected ? Theme.Accent : _hover || (_expanded && !_child) ? Theme.NavyLight : Theme.Navy);

        // x moves right past each element drawn, so later items start where the previous ones end.
        int x = Dpi.S(_child ? 30 : 16);
        if (DotColor is { } dot)
        {
            using var brush = new SolidBrush(dot);
            int d = Dpi.S(9);
            g.FillEllipse(brush, x, (Height - d) / 2, d, d);
            x += d + Dpi.S(10);
        }
        if (Icon is not null)
        {
            // The icon is drawn at its own pixel size, centred vertically.
            g.DrawImage(Icon, x, (Height - Icon.Height) / 2, Icon.Width, Icon.Height);
            x += Icon.Width + Dpi.S(10);
        }
        if (_checked)
        {
            using var tick = new Pen(Color.White, Dpi.S(2));
            int cy = Height / 2;
            // The tick is drawn left of x, in space already passed. For a child row with no dot or
            // icon at 96 dpi, x = 30, so it spans from 4 to 15.
            g.DrawLines(tick, new[] { new Point(x - Dpi.S(26), cy), new Point(x - Dpi.S(22), cy + Dpi.S(4)), new Point(x - Dpi.S(15), cy - Dpi.S(4)) });
        }

        var textColor = _selected || _hover ? Color.White : Color.FromArgb(205, 215, 230);
        // The text box stops 60 units short of the right edge, leaving room for the shortcut and
        // chevron; longer text ends in an ellipsis.
        TextRenderer.DrawText(g, Text, Font, new Rectangle(x, 0, Width - x - Dpi.S(60), Height), textColor,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);

        if (Shortcut.Length > 0)
        {
            // Right-aligned 14 units in from the edge, in a dimmer colour than the text.
            TextRenderer.DrawText(g, Shortcut, Font, new Rectangle(0, 0, Width - Dpi.S(14), Height), Color.FromArgb(140, 155, 178),
                TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPrefix);
        }
        if (HasSubMenu || Flyout)
        {
            using var pen = new Pen(textColor, Dpi.S(2)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
            int cx = Width - Dpi.S(20), cy = Height / 2, r = Dpi.S(4);
            // An expanded submenu points down; a collapsed submenu or a flyout points right. At 96
            // dpi, r = 4 and r / 2 = 2, so the down chevron runs (cx-4, cy-2), (cx, cy+2), (cx+4,
            // cy-2).
            var pts = HasSubMenu && _expanded
                ? new[] { new Point(cx - r, cy - r / 2), new Point(cx, cy + r / 2), new Point(cx + r, cy - r / 2) }
                : new[] { new Point(cx - r / 2, cy - r), new Point(cx + r / 2, cy), new Point(cx - r / 2, cy + r) };
            g.DrawLines(pen, pts);
        }
    }
}
