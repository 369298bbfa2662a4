namespace RensaVio.UI;

/// <summary>Scales 96-dpi design units to the screen's dpi.</summary>
public static class Dpi
{
    /// <summary>The screen's dpi over 96.</summary>
    public static readonly float K = ReadScale();

    /// <summary>A 96-dpi length scaled to the screen.</summary>
    public static int S(int v) => (int)Math.Round(v * K);

    /// <summary>Scales a form laid out in 96-dpi units, once.</summary>
    public static void Apply(Control control)
    {
        if (Math.Abs(K - 1f) > 0.01f) control.Scale(new SizeF(K, K));
    }

    private static float ReadScale()
    {
        using var g = Graphics.FromHwnd(IntPtr.Zero);
        return g.DpiX / 96f;
    }
}
