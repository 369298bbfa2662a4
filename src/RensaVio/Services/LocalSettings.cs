/*
 * Keeps the last chosen server and user id between runs in a JSON file under the user's
 * application data folder.
 */
using System.IO;
using System.Text.Json;

namespace RensaVio.Services;

public sealed class LocalSettings
{
    public string LastServer { get; set; } = ServerProfile.Alpha.Name;
    public string LastUserId { get; set; } = "";

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RensaVio", "settings.json");

    /// <summary>
    /// A missing, unreadable or invalid file yields default settings instead of an error.
    /// </summary>
    public static LocalSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<LocalSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>
    /// Failures to create the folder or write the file are silently ignored.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
