namespace RensaVio.UI;

/// <summary>The shared palette and the UI font.</summary>
public static class Theme
{
    public static readonly Color Surface = Color.FromArgb(244, 246, 249);
    public static readonly Color Navy = Color.FromArgb(20, 30, 48);
    public static readonly Color NavyLight = Color.FromArgb(38, 52, 78);
    public static readonly Color Border = Color.FromArgb(218, 222, 229);
    public static readonly Color Up = Color.FromArgb(22, 150, 80);
    public static readonly Color Down = Color.FromArgb(210, 45, 45);
    public static readonly Color TextDark = Color.FromArgb(30, 34, 40);
    public static readonly Color TextMuted = Color.FromArgb(110, 118, 130);
    public static readonly Color Accent = Color.FromArgb(0, 150, 136);
    public static readonly Color AccentBlue = Color.FromArgb(52, 120, 220);

    /// <summary>A new UI font per call; the caller owns and disposes it.</summary>
    public static Font Ui(float size = 9, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);
}
