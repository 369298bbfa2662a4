namespace RensaVio.UI;

/// <summary>A white card with rounded corners and a soft border, drawn inside its padding.</summary>
public class CardPanel : Panel
{
    public CardPanel()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint
            | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        BackColor = Theme.Surface;
    }

    /// <summary>The card's rectangle inside the control.</summary>
    protected RectangleF CardRect => new(S(4), S(4), Width - S(9), Height - S(9));

    protected static int S(int v) => Dpi.S(v);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var path = Draw.Round(CardRect, S(10));
        using var fill = new SolidBrush(Color.White);
        using var pen = new Pen(Theme.Border);
        g.FillPath(fill, path);
        g.DrawPath(pen, path);
    }
}
