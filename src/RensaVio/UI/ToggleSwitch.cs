/*
 * Draws a pill-shaped switch whose white knob sits left when off and right when on, filled Accent
 * when on and grey when off or disabled. A click flips Checked through its setter, which repaints
 * and raises CheckedChanged only when the value actually changes.
 */
using System.Drawing.Drawing2D;

namespace RensaVio.UI;

/// <summary>An on/off switch: a rounded track with a knob, flipped by a click.</summary>
public sealed class ToggleSwitch : Control
{
    private bool _checked;

    public event EventHandler? CheckedChanged;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        Size = new Size(Dpi.S(40), Dpi.S(20));
    }

    public bool Checked
    {
        get => _checked;
        set
        {
            // Setting the same value does nothing, so handlers never see a change that did not
            // happen.
            if (_checked == value) return;
            _checked = value;
            Invalidate();
            // Also raised when code sets the property, not only on clicks.
            CheckedChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    protected override void OnClick(EventArgs e)
    {
        Checked = !Checked;
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A half-pixel inset keeps the anti-aliased edge inside the control.
        var track = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
        using var path = Draw.Round(track, track.Height / 2);
        using var fill = new SolidBrush(Enabled ? (_checked ? Theme.Accent : Color.FromArgb(196, 201, 209)) : Color.FromArgb(225, 228, 232));
        g.FillPath(fill, path);
        // The knob is 4 smaller than the track height. At the default 40 × 20 size at 96 dpi, d =
        // 14.5, and when on, x = 39 − 14.5 − 2 = 22.5.
        float d = track.Height - 4;
        float x = _checked ? track.Right - d - 2 : track.X + 2;
        using var knob = new SolidBrush(Color.White);
        g.FillEllipse(knob, x, track.Y + 2, d, d);
    }
}
