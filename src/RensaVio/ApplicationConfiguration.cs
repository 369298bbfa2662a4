/// <summary>
/// Bootstrap for visual styles and text rendering (.NET Framework takes its DPI mode from the manifest).
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before the first window is created, or it throws.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
