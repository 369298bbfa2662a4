/*
 * Builds small icon bitmaps in code, with no image files. Make creates a transparent square
 * bitmap, turns on anti-aliasing and scales the drawing surface by size/28, so each private Draw
 * routine can use fixed coordinates on a 28-unit grid at any pixel size. Make then picks one Draw
 * routine by IconKind and returns the bitmap to the caller. The routines share the static colour
 * fields and a few helpers: Sheet, StarPoints, Round and DrawDoc. Within each routine, later fills
 * paint over earlier ones, so the order of calls sets the layering.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RensaVio.UI;

/// <summary>
/// Hand-drawn icons for the toolbar, the menu and the export buttons, drawn on a 28-unit grid and scaled to the requested size.
/// </summary>
public static class Icons
{
    /// <summary>
    /// The returned Bitmap belongs to the caller, and only the Graphics object is disposed here;
    /// size is the pixel width and height, and a size of zero or less is rejected by the Bitmap
    /// constructor.
    /// </summary>
    public static Bitmap Make(IconKind kind, int size = 28)
    {
        var bmp = new Bitmap(size, size);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // HighQuality pixel offset moves sampling to pixel centres, which keeps fractional grid
        // coordinates like 1.5 from smearing unevenly once scaled.
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        // Clearing to Transparent leaves every pixel a routine does not paint see-through, so the
        // icon sits on any toolbar or menu background.
        g.Clear(Color.Transparent);
        // The float divisor avoids integer division; for example, size 56 gives k = 2, so a grid
        // rectangle at (5, 2, 18, 24) fills pixels 10–46 by 4–52, and size 16 gives k ≈ 0.571.
        float k = size / 28f;
        g.ScaleTransform(k, k);

        // There is no default branch, so a kind not listed here returns a blank transparent bitmap
        // instead of throwing.
        switch (kind)
        {
            case IconKind.Transfer: DrawTransfer(g); break;
            case IconKind.Connect: DrawConnect(g); break;
            case IconKind.BookGreen: DrawBook(g, Green, Color.FromArgb(170, 225, 190)); break;
            case IconKind.BookOrange: DrawBook(g, Orange, Color.FromArgb(250, 215, 160)); break;
            case IconKind.Chart: DrawChart(g); break;
            case IconKind.UserStar: DrawUser(g, Badge.Star); break;
            case IconKind.UserSearch: DrawUser(g, Badge.Search); break;
            case IconKind.UserInfo: DrawUser(g, Badge.Info); break;
            case IconKind.UserList: DrawUserList(g); break;
            case IconKind.Logo: DrawLogo(g); break;
            case IconKind.MarketWatch: DrawMarketWatch(g); break;
            case IconKind.DeletedTrades: DrawDoc(g, Color.FromArgb(215, 50, 50), DocBadge.Cross); break;
            case IconKind.ProfitLoss: DrawProfitLoss(g); break;
            case IconKind.IntradayHistory: DrawDoc(g, Blue, DocBadge.Clock); break;
            case IconKind.RejectionLog: DrawDoc(g, Color.FromArgb(215, 50, 50), DocBadge.Ban); break;
            case IconKind.LoginHistory: DrawDoc(g, Orange, DocBadge.Person); break;
            case IconKind.Pdf: DrawPdf(g); break;
            case IconKind.Excel: DrawExcel(g); break;
            case IconKind.UserWisePosition: DrawUserWise(g); break;
            case IconKind.ManageTrades: DrawManageTrades(g); break;
            case IconKind.TradeAccount: DrawTradeAccount(g); break;
            case IconKind.Settlement: DrawSettlement(g); break;
            case IconKind.AccountSummary: DrawAccountSummary(g); break;
            case IconKind.BillGenerate: DrawBill(g); break;
            case IconKind.OpenPositionPct: DrawPercent(g); break;
            case IconKind.WeeklyAdmin: DrawCalendar(g); break;
            case IconKind.TradeMargin: DrawMargin(g); break;
            case IconKind.ScriptMaster: DrawScriptMaster(g); break;
            case IconKind.ScriptPl: DrawPlCard(g, false); break;
            case IconKind.UserPl: DrawPlCard(g, true); break;
            case IconKind.Analytics: DrawAnalytics(g); break;
            case IconKind.UserLogs: DrawUserLogs(g); break;
            case IconKind.ScriptBuffer: DrawRupee(g); break;
            case IconKind.Html: DrawHtml(g); break;
            case IconKind.Bell: DrawBell(g); break;
            case IconKind.Message: DrawMessage(g); break;
            case IconKind.Shield: DrawShield(g); break;
        }
        return bmp;
    }

    /// <summary>Notification bell — blue.</summary>
    private static void DrawBell(Graphics g)
    {
        using var blue = new SolidBrush(Color.FromArgb(32, 132, 220));
        // The small disc at the top is the bell's knob; the trapezoid and the larger ellipse
        // together form the bell's body.
        g.FillEllipse(blue, 12.2f, 2.2f, 3.6f, 3.6f);
        g.FillPolygon(blue, new[] { new PointF(8.2f, 8f), new PointF(6f, 16.5f), new PointF(22f, 16.5f), new PointF(19.8f, 8f) });
        g.FillEllipse(blue, 7.2f, 6.2f, 13.6f, 12f);
        using var hub = new SolidBrush(Color.FromArgb(221, 221, 221));
        // The grey hub painted over the body leaves a blue rim, and the rectangle painted after it
        // covers the hub's lower edge to form the bell's mouth.
        g.FillEllipse(hub, 10.4f, 8.4f, 7.2f, 6f);
        g.FillRectangle(blue, 7f, 16.2f, 14f, 2.4f);
        // The ellipse below the mouth is the clapper.
        g.FillEllipse(blue, 11.4f, 18.6f, 5.2f, 4.2f);
    }

    /// <summary>Message / chat balloon — blue.</summary>
    private static void DrawMessage(Graphics g)
    {
        using var blue = new SolidBrush(Color.FromArgb(32, 140, 230));
        // The rounded path comes from Round and is disposed by the using declaration.
        using var path = Round(new RectangleF(3, 3, 20, 14), 4);
        g.FillPath(blue, path);
        // The triangle starts inside the balloon's lower edge (y 15 < 17), so the tail joins the
        // body without a gap.
        g.FillPolygon(blue, new[] { new PointF(7, 15), new PointF(8, 23), new PointF(15, 15) });
        using var lines = new Pen(Color.White, 1.5f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(lines, 7, 8.5f, 19, 8.5f); g.DrawLine(lines, 7, 12.2f, 15, 12.2f);
    }

    /// <summary>Shield — blue, with a white outline figure inside.</summary>
    private static void DrawShield(Graphics g)
    {
        using var blue = new SolidBrush(Color.FromArgb(32, 140, 230));
        g.FillPolygon(blue, new[] { new PointF(14, 2), new PointF(24, 6.5f), new PointF(23, 14), new PointF(14, 26), new PointF(5, 14), new PointF(4, 6.5f) });
        using var w = new Pen(Color.White, 1.5f);
        // The ellipse and the rectangle below it, both stroked in white, make a head-and-body
        // outline centred on the shield's axis at x 14.
        g.DrawEllipse(w, 10.6f, 9f, 6.8f, 5.4f);
        g.DrawRectangle(w, 11.2f, 13.2f, 5.6f, 4.6f);
    }

    private static void DrawMarketWatch(Graphics g)
    {
        using var path = Round(new RectangleF(2, 3, 24, 18), 3);
        // At a 90° angle the gradient runs top to bottom, from the lighter blue at y 3 to the
        // darker blue at y 21.
        using var face = new LinearGradientBrush(new RectangleF(2, 3, 24, 18),
            Color.FromArgb(60, 150, 230), Color.FromArgb(25, 95, 180), 90f);
        g.FillPath(face, path);
        using var grey = new SolidBrush(Color.FromArgb(110, 125, 150));
        // The neck (y 21–24) and the wider base (y 24–26) sit under the screen as a monitor stand.
        g.FillRectangle(grey, 11, 21, 6, 3);
        g.FillRectangle(grey, 7, 24, 14, 2);
        using var wave = new Pen(Color.White, 2.2f)
        { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round };
        // Round joins and caps keep the white zig-zag smooth where its segments meet.
        g.DrawLines(wave, new[] { new PointF(6, 16), new PointF(11, 11), new PointF(15, 14), new PointF(22, 7) });
    }

    private static void DrawPdf(Graphics g)
    {
        using var page = new SolidBrush(Color.White);
        using var line = new Pen(Color.FromArgb(150, 160, 175), 1.4f);
        g.FillRectangle(page, 5, 1.5f, 18, 25);
        g.DrawRectangle(line, 5, 1.5f, 18, 25);
        using var red = new SolidBrush(Color.FromArgb(214, 40, 40));
        // The red band is painted after the page and is wider than it (x 2–26 against 5–23), so it
        // runs past both page edges.
        g.FillRectangle(red, 2, 11, 24, 10);
        // GraphicsUnit.Pixel puts the font size in world units, so the ScaleTransform set up in
        // Make scales the text together with the shapes.
        using var font = new Font("Segoe UI", 6.6f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var white = new SolidBrush(Color.White);
        // The hint is set on this Graphics only, and each Make call makes a fresh one, so it does
        // not carry over to other icons.
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.DrawString("PDF", font, white, new RectangleF(2, 10.6f, 24, 11),
            new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
        using var lines = new Pen(Color.FromArgb(200, 205, 215), 1.4f);
        // The two grey lines lie above the band at y 5 and y 8, which suggests text on the page.
        g.DrawLine(lines, 8, 5, 20, 5);
        g.DrawLine(lines, 8, 8, 17, 8);
    }

    private static void DrawExcel(Graphics g)
    {
        using var green = new SolidBrush(Color.FromArgb(30, 120, 70));
        using var light = new SolidBrush(Color.FromArgb(120, 190, 150));
        g.FillRectangle(light, 12, 3, 14, 22);
        using var grid = new Pen(Color.White, 1.2f);
        // This draws four horizontal rules, at y 8, 12, 16 and 20, across the light sheet.
        for (int y = 8; y <= 20; y += 4)
            g.DrawLine(grid, 12, y, 26, y);
        g.DrawLine(grid, 19, 3, 19, 25);
        // The dark square is painted after the grid, so it hides the grid's left part, and the
        // white cross is drawn last on top of it.
        g.FillRectangle(green, 2, 6, 16, 16);
        using var x = new Pen(Color.White, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(x, 6, 10, 14, 18);
        g.DrawLine(x, 14, 10, 6, 18);
    }

    private static void DrawProfitLoss(Graphics g)
    {
        using var axis = new Pen(Color.FromArgb(90, 100, 115), 1.6f);
        g.DrawLine(axis, 3, 3, 3, 25);
        g.DrawLine(axis, 3, 25, 26, 25);

        using var up = new Pen(Color.FromArgb(40, 170, 80), 2.6f) { LineJoin = LineJoin.Round };
        // The green line is drawn first, so the red line painted after it lies on top where the
        // two cross.
        g.DrawLines(up, new[] { new PointF(5, 20), new PointF(11, 13), new PointF(16, 17), new PointF(24, 6) });

        using var down = new Pen(Color.FromArgb(215, 50, 50), 2.2f) { LineJoin = LineJoin.Round };
        g.DrawLines(down, new[] { new PointF(5, 11), new PointF(10, 19), new PointF(15, 22), new PointF(24, 23) });
    }

    /// <summary>
    /// Draws a page with three text rows and a coloured disc badge at its lower right; the colour
    /// comes from the caller and the white mark from kind.
    /// </summary>
    private static void DrawDoc(Graphics g, Color badge, DocBadge kind)
    {
        // page with a text block
        using var page = new SolidBrush(Color.FromArgb(246, 249, 253));
        using var border = new Pen(Color.FromArgb(105, 120, 145), 1.6f);
        g.FillRectangle(page, 4, 2, 16, 22);
        g.DrawRectangle(border, 4, 2, 16, 22);
        using var rows = new Pen(Color.FromArgb(150, 165, 185), 1.5f);
        // The loop runs for y = 7, 11 and 15, giving three rows.
        for (int y = 7; y <= 17; y += 4)
            g.DrawLine(rows, 7, y, 17, y);

        // badge: cross / clock / ban / person
        using var b = new SolidBrush(badge);
        // The disc spans 13–27 with its centre at (20, 20), so it covers the page's lower-right
        // corner and the ends of the rows; every badge mark below is laid out around that centre.
        g.FillEllipse(b, 13, 13, 14, 14);
        using var ring = new Pen(Color.White, 1.4f);
        // The white ring separates the disc from the page and row lines beneath it.
        g.DrawEllipse(ring, 13, 13, 14, 14);
        using var w = new Pen(Color.White, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        switch (kind)
        {
            case DocBadge.Cross:
                // The cross runs from 17 to 23 on both axes, which is ±3 around the disc centre.
                g.DrawLine(w, 17, 17, 23, 23);
                g.DrawLine(w, 23, 17, 17, 23);
                break;
            case DocBadge.Clock:
                // Both clock hands start at the disc centre: one points up 3.5 units and the other
                // points down and to the right.
                g.DrawLine(w, 20f, 20f, 20f, 16.5f);
                g.DrawLine(w, 20f, 20f, 23f, 21.5f);
                break;
            case DocBadge.Ban:
                // The 7-unit circle starting at 16.5 is centred on (20, 20), and the diagonal cuts
                // through it.
                g.DrawEllipse(w, 16.5f, 16.5f, 7f, 7f);
                g.DrawLine(w, 18, 22, 22, 18);
                break;
            case DocBadge.Person:
                using (var fill = new SolidBrush(Color.White))
                {
                    g.FillEllipse(fill, 18, 16, 4, 4);
                    // In GDI+ angles run clockwise from the +x axis with y pointing down, so a
                    // 180° start and a 180° sweep fill the upper half of the ellipse, which gives
                    // a shoulders shape under the head.
                    g.FillPie(fill, 16.5f, 20, 7, 7, 180, 180);
                }
                break;
        }
    }

    /// <summary>
    /// Returns the path that Draw.Round builds; callers here dispose it themselves.
    /// </summary>
    private static GraphicsPath Round(RectangleF r, float radius) => Draw.Round(r, radius);

    private static void DrawTransfer(Graphics g)
    {
        using var green = new SolidBrush(Color.FromArgb(40, 170, 80));
        using var red = new SolidBrush(Color.FromArgb(215, 50, 50));
        // The green polygon is an upward arrow, tip (9, 3) and shaft x 6–12.
        g.FillPolygon(green, new[] { new PointF(9f, 3f), new PointF(17f, 12f), new PointF(12f, 12f), new PointF(12f, 21f), new PointF(6f, 21f), new PointF(6f, 12f), new PointF(1f, 12f) });
        // The red polygon mirrors it pointing down, tip (19, 25); it is painted second, so it lies
        // over the green head where they overlap near x 16–17.
        g.FillPolygon(red, new[] { new PointF(19f, 25f), new PointF(11f, 16f), new PointF(16f, 16f), new PointF(16f, 7f), new PointF(22f, 7f), new PointF(22f, 16f), new PointF(27f, 16f) });
    }

    private static void DrawConnect(Graphics g)
    {
        using var blue = new SolidBrush(Blue);
        using var pen = new Pen(Blue, 3f);
        g.FillEllipse(blue, 3, 3, 9, 9);
        g.FillEllipse(blue, 16, 16, 9, 9);
        // The thick line joins the two discs along the diagonal.
        g.DrawLine(pen, 10, 10, 18, 18);
        using var grey = new SolidBrush(Color.FromArgb(150, 165, 185));
        // The grey squares fill the two corners left empty by the diagonal.
        g.FillRectangle(grey, 16, 4, 8, 8);
        g.FillRectangle(grey, 4, 16, 8, 8);
    }

    private static void DrawBook(Graphics g, Color main, Color pages)
    {
        using var book = new SolidBrush(main);
        using var page = new SolidBrush(pages);
        g.FillRectangle(book, 5, 2, 18, 24);
        g.FillRectangle(page, 8, 4, 13, 20);
        using var lines = new Pen(Color.White, 1.6f);
        for (int y = 8; y <= 20; y += 4)
            g.DrawLine(lines, 10, y, 19, y);
        // ControlPaint.Dark gives a darker shade of the cover colour, and the spine painted last
        // over the cover's left 3 units shows it.
        using var spine = new SolidBrush(ControlPaint.Dark(main));
        g.FillRectangle(spine, 5, 2, 3, 24);
    }

    private static void DrawChart(Graphics g)
    {
        using var blue = new SolidBrush(Blue);
        using var orange = new SolidBrush(Orange);
        using var green = new SolidBrush(Green);
        // All three bars end at y 25, just above the axis line at y 26, and differ only in their
        // top edge.
        g.FillRectangle(blue, 3, 14, 5, 11);
        g.FillRectangle(orange, 11, 6, 5, 19);
        g.FillRectangle(green, 19, 10, 5, 15);
        using var axis = new Pen(Color.FromArgb(90, 100, 115), 1.6f);
        g.DrawLine(axis, 2, 26, 26, 26);
    }

    /// <summary>
    /// DrawUser handles every Badge value and DrawDoc every DocBadge value, with nothing drawn in a
    /// default case.
    /// </summary>
    private enum Badge { Star, Search, Info }

    private enum DocBadge { Cross, Clock, Ban, Person }

    /// <summary>Person disc with a small badge — star / search glass / info.</summary>
    private static void DrawUser(Graphics g, Badge badge)
    {
        using var blue = new SolidBrush(Blue);
        g.FillEllipse(blue, 6, 3, 10, 10);
        // The upper half of a 20-unit circle (start 180°, sweep 180°) forms the shoulders under
        // the head at x 6–16, with both centred at x 11.
        g.FillPie(blue, 1, 14, 20, 20, 180, 180);
        switch (badge)
        {
            case Badge.Star:
                using (var yellow = new SolidBrush(Color.FromArgb(245, 180, 20)))
                    g.FillPolygon(yellow, StarPoints(21, 8, 6f, 2.6f));
                break;
            case Badge.Search:
                using (var glass = new Pen(Color.FromArgb(70, 80, 95), 2f))
                {
                    // A ring plus a short diagonal handle forms a magnifier in the lower right.
                    g.DrawEllipse(glass, 15, 14, 8, 8);
                    g.DrawLine(glass, 22, 21, 26, 25);
                }
                break;
            case Badge.Info:
                using (var orange = new SolidBrush(Orange))
                {
                    g.FillEllipse(orange, 15, 14, 12, 12);
                    using var dot = new SolidBrush(Color.White);
                    // A white dot above a white bar on the orange disc draws a lowercase "i".
                    g.FillEllipse(dot, 20f, 16f, 2.4f, 2.4f);
                    g.FillRectangle(dot, 20f, 19.5f, 2.4f, 5f);
                }
                break;
        }
    }

    /// <summary>Person beside a stacked list of rankings.</summary>
    private static void DrawUserList(Graphics g)
    {
        using var page = new SolidBrush(Color.FromArgb(232, 241, 252));
        using var blue = new Pen(Blue, 1.8f);
        // The block scope disposes the rounded path as soon as it has been filled and outlined.
        using (var path = Round(new RectangleF(2, 3, 24, 22), 3))
        {
            g.FillPath(page, path);
            g.DrawPath(blue, path);
        }
        using var fill = new SolidBrush(Orange);
        g.FillEllipse(fill, 6, 7, 6, 6);
        g.FillPie(fill, 4.5f, 14f, 9f, 9f, 180, 180);
        using var lines = new Pen(Blue, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawLine(lines, 16, 9, 23, 9);
        g.DrawLine(lines, 16, 14, 23, 14);
        g.DrawLine(lines, 16, 19, 23, 19);
    }

    /// <summary>
    /// Returns 10 points for a five-pointed star, alternating outer and inner radius in 36° steps
    /// from −90°; because y points down, the first point is straight up. For example, (21, 8, 6,
    /// 2.6) gives (21, 2) first and then about (22.53, 5.90).
    /// </summary>
    private static PointF[] StarPoints(float cx, float cy, float outer, float inner)
    {
        var pts = new PointF[10];
        for (int i = 0; i < 10; i++)
        {
            double a = -Math.PI / 2 + i * Math.PI / 5;
            float r = i % 2 == 0 ? outer : inner;
            // Even indices take the outer radius, which gives the tips, and odd indices take the
            // inner radius, which gives the notches.
            pts[i] = new PointF(cx + (float)(Math.Cos(a) * r), cy + (float)(Math.Sin(a) * r));
        }
        return pts;
    }

    /// <summary>A plain record sheet with a coloured header band.</summary>
    private static void Sheet(Graphics g, Color band)
    {
        using var paper = new SolidBrush(Color.FromArgb(245, 248, 252));
        using var border = new Pen(Color.FromArgb(120, 140, 165), 1.4f);
        // The sheet covers x 6–22 and y 2–26; callers draw their own content in the lower part,
        // from about y 10 on.
        g.FillRectangle(paper, 6, 2, 16, 24);
        g.DrawRectangle(border, 6, 2, 16, 24);
        using var top = new SolidBrush(band);
        // The header band is painted after the border, so it hides the top border line with solid
        // colour.
        g.FillRectangle(top, 6, 2, 16, 6);
    }

    /// <summary>
    /// These are the shared palette colours, used across the Draw routines.
    /// </summary>
    private static readonly Color Blue = Color.FromArgb(40, 120, 200);
    private static readonly Color Orange = Color.FromArgb(235, 135, 30);
    private static readonly Color Green = Color.FromArgb(46, 160, 90);
    private static readonly Color Red = Color.FromArgb(210, 55, 55);
    private static readonly Color Gold = Color.FromArgb(230, 175, 30);

    private static void DrawUserWise(Graphics g)
    {
        Sheet(g, Blue);
        using var blue = new SolidBrush(Blue);
        g.FillEllipse(blue, 10, 10, 5, 5);
        g.FillPie(blue, 8, 15, 9, 8, 180, 180);
    }

    /// <summary>Orange circular arrows.</summary>
    private static void DrawManageTrades(Graphics g)
    {
        using var pen = new Pen(Orange, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The two 220° arcs come from circles offset by 4 units on each axis, and the short
        // strokes below them form the arrowheads.
        g.DrawArc(pen, 4, 4, 16, 16, 200, 220);
        g.DrawArc(pen, 8, 8, 16, 16, 20, 220);
        g.DrawLine(pen, 18, 6, 22, 4);
        g.DrawLine(pen, 18, 6, 16, 3);
        g.DrawLine(pen, 8, 22, 4, 24);
        g.DrawLine(pen, 8, 22, 10, 25);
    }

    /// <summary>Card with a person.</summary>
    private static void DrawTradeAccount(Graphics g)
    {
        using var paper = new SolidBrush(Color.FromArgb(220, 235, 250));
        g.FillRectangle(paper, 3, 6, 22, 16);
        using var border = new Pen(Blue, 1.6f);
        g.DrawRectangle(border, 3, 6, 22, 16);
        using var fill = new SolidBrush(Blue);
        g.FillEllipse(fill, 6, 9, 6, 6);
        g.FillPie(fill, 4.5f, 15, 9, 8, 180, 180);
        using var line = new Pen(Blue, 1.6f);
        g.DrawLine(line, 14, 11, 22, 11);
        g.DrawLine(line, 14, 15, 20, 15);
    }

    /// <summary>Stack of coins.</summary>
    private static void DrawSettlement(Graphics g)
    {
        using var gold = new SolidBrush(Orange);
        using var edge = new Pen(Color.FromArgb(180, 90, 10), 1.3f);
        // The loop counts down, so the lowest coin (y 16) is painted first and each coin above
        // overlaps the one below.
        for (int i = 2; i >= 0; i--)
        {
            g.FillEllipse(gold, 6, 4 + i * 6, 16, 8);
            g.DrawEllipse(edge, 6, 4 + i * 6, 16, 8);
        }
    }

    private static void DrawAccountSummary(Graphics g)
    {
        // Three rows of decreasing length, ending at x 19, 17 and 15, follow below the band.
        Sheet(g, Blue);
        using var lines = new Pen(Blue, 1.5f);
        g.DrawLine(lines, 9, 12, 19, 12);
        g.DrawLine(lines, 9, 16, 17, 16);
        g.DrawLine(lines, 9, 20, 15, 20);
    }

    private static void DrawBill(Graphics g)
    {
        // This matches DrawAccountSummary in layout, but in orange and with a shorter last row.
        Sheet(g, Orange);
        using var lines = new Pen(Orange, 1.5f);
        g.DrawLine(lines, 9, 12, 19, 12);
        g.DrawLine(lines, 9, 16, 19, 16);
        g.DrawLine(lines, 9, 20, 14, 20);
    }

    /// <summary>A percent on a diagonal.</summary>
    private static void DrawPercent(Graphics g)
    {
        using var blue = new SolidBrush(Blue);
        g.FillEllipse(blue, 5, 4, 6, 6);
        g.FillEllipse(blue, 16, 17, 6, 6);
        using var slash = new Pen(Blue, 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        // The slash runs from the top right to the bottom left, between the two dots.
        g.DrawLine(slash, 20, 6, 7, 22);
    }

    private static void DrawCalendar(Graphics g)
    {
        using var frame = new SolidBrush(Blue);
        using var paper = new SolidBrush(Color.FromArgb(235, 243, 252));
        g.FillRectangle(paper, 4, 6, 20, 18);
        // The header is painted after the paper and covers its top strip; the border below then
        // outlines the full 20×20 square.
        g.FillRectangle(frame, 4, 4, 20, 7);
        using var border = new Pen(Blue, 1.4f);
        g.DrawRectangle(border, 4, 4, 20, 20);
        using var dot = new SolidBrush(Blue);
        // This draws a grid of 2 rows by 3 columns of day squares, at x 7, 12, 17 and y 13, 18.
        for (int row = 0; row < 2; row++)
            for (int col = 0; col < 3; col++)
                g.FillRectangle(dot, 7 + col * 5, 13 + row * 5, 3, 3);
    }

    /// <summary>Rising bars.</summary>
    private static void DrawMargin(Graphics g)
    {
        using var blue = new SolidBrush(Blue);
        using var light = new SolidBrush(Color.FromArgb(90, 170, 230));
        // All three bars end at y 24, with heights 10, 16 and 20, and the middle bar is lighter.
        g.FillRectangle(blue, 4, 14, 5, 10);
        g.FillRectangle(light, 11, 8, 5, 16);
        g.FillRectangle(blue, 18, 4, 5, 20);
    }

    private static void DrawScriptMaster(Graphics g)
    {
        using var pen = new Pen(Blue, 2f);
        g.DrawEllipse(pen, 6, 6, 16, 16);
        using var mid = new Pen(Blue, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var centre = new SolidBrush(Color.White);
        // The opaque white centre is painted after the ring, so it shows white on any background
        // rather than letting the background through.
        g.FillEllipse(centre, 11, 11, 6, 6);
        g.DrawLine(mid, 14, 2, 14, 6);
        g.DrawLine(mid, 14, 22, 14, 26);
        g.DrawLine(mid, 2, 14, 6, 14);
        g.DrawLine(mid, 22, 14, 26, 14);
    }

    /// <summary>Trend line up and down; the user variant adds a person.</summary>
    private static void DrawPlCard(Graphics g, bool withPerson)
    {
        using var up = new Pen(Green, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        using var down = new Pen(Red, 2.4f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        if (withPerson)
        {
            using var person = new SolidBrush(Blue);
            g.FillEllipse(person, 3, 4, 8, 8);
            g.FillPie(person, 1, 12, 12, 12, 180, 180);
            // Each arrow is a shaft plus two short strokes from its tip, here at (22, 8), for the
            // arrowhead; the person takes the left third.
            g.DrawLine(up, 16, 16, 22, 8);
            g.DrawLine(up, 22, 8, 18, 8);
            g.DrawLine(up, 22, 8, 22, 12);
            g.DrawLine(down, 16, 18, 24, 24);
        }
        else
        {
            // Without the person, the rising arrow peaks at (12, 8) and the falling arrow ends at
            // (24, 22), each with its own arrowhead.
            g.DrawLine(up, 4, 18, 12, 8);
            g.DrawLine(up, 12, 8, 8, 8);
            g.DrawLine(up, 12, 8, 12, 12);
            g.DrawLine(down, 14, 10, 24, 22);
            g.DrawLine(down, 24, 22, 20, 22);
            g.DrawLine(down, 24, 22, 24, 18);
        }
    }

    private static void DrawAnalytics(Graphics g)
    {
        using var blue = new SolidBrush(Blue);
        using var orange = new SolidBrush(Orange);
        using var green = new SolidBrush(Green);
        // The three sweeps run from −40° to 100°, 100° to 190° and 190° to 320°; together they
        // make 360°, so the pie has no gaps.
        g.FillPie(blue, 3, 3, 22, 22, -40, 140);
        g.FillPie(orange, 3, 3, 22, 22, 100, 90);
        g.FillPie(green, 3, 3, 22, 22, 190, 130);
        using var hole = new SolidBrush(Color.White);
        // The hole is opaque white rather than cleared, so the ring reads as a donut only on a
        // light background.
        g.FillEllipse(hole, 10, 10, 8, 8);
    }

    /// <summary>Record sheet with an orange person.</summary>
    private static void DrawUserLogs(Graphics g)
    {
        // This uses the same figure geometry as DrawUserWise, but orange on a blue-banded sheet.
        Sheet(g, Blue);
        using var orange = new SolidBrush(Orange);
        g.FillEllipse(orange, 10, 10, 5, 5);
        g.FillPie(orange, 8, 15, 9, 8, 180, 180);
    }

    private static void DrawRupee(Graphics g)
    {
        using var gold = new SolidBrush(Gold);
        g.FillEllipse(gold, 2, 2, 24, 24);
        using var font = new Font("Segoe UI", 11f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var ink = new SolidBrush(Color.FromArgb(90, 60, 10));
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        // The rupee sign is centred both ways in a rectangle set 1 unit lower than the disc, with
        // the dark ink giving contrast on gold.
        g.DrawString("₹", font, ink, new RectangleF(2, 3, 24, 22),
            new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
    }

    private static void DrawHtml(Graphics g)
    {
        using var page = new SolidBrush(Color.White);
        using var line = new Pen(Color.FromArgb(150, 160, 175), 1.4f);
        g.FillRectangle(page, 5, 1.5f, 18, 25);
        g.DrawRectangle(line, 5, 1.5f, 18, 25);
        using var blue = new SolidBrush(Color.FromArgb(30, 110, 200));
        g.FillRectangle(blue, 2, 11, 24, 10);
        // "HTML" has four letters against three in "PDF", so a smaller 5.4 size keeps it inside
        // the 24-unit band.
        using var font = new Font("Segoe UI", 5.4f, FontStyle.Bold, GraphicsUnit.Pixel);
        using var white = new SolidBrush(Color.White);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
        g.DrawString("HTML", font, white, new RectangleF(2, 10.4f, 24, 11),
            new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
    }

    /// <summary>The logo — a white arrow on an accent-coloured disc.</summary>
    private static void DrawLogo(Graphics g)
    {
        using var teal = new SolidBrush(Theme.Accent);
        // The disc's 27-unit diameter keeps its anti-aliased edge inside the 28-unit canvas; the
        // colour comes from Theme.Accent.
        g.FillEllipse(teal, 0, 0, 27, 27);
        using var arrow = new SolidBrush(Color.White);
        // The six points form an upward arrow with a notched base, with its tip at (13.5, 5) on
        // the disc's vertical centreline.
        g.FillPolygon(arrow, new[]
        {
            new PointF(13.5f, 5), new PointF(21, 21), new PointF(17.5f, 21),
            new PointF(13.5f, 12.5f), new PointF(9.5f, 21), new PointF(6, 21)
        });
    }
}
