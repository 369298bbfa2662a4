namespace RensaVio.UI;

/// <summary>Display text for labels; the desktop ships in English only.</summary>
public static class Lang
{
    public static string Text(string text) => text;
}
