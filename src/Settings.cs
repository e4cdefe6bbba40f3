/*
 * Keeps the user's language and install folder in a JSON file under local application data, and
 * looks for a game serial in the registry. Load returns defaults when the file is missing,
 * unreadable or malformed, while Save recreates the folder and rewrites the whole file. HasLicence
 * checks both the native and WOW6432Node registry paths.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace PMHLauncher;

public class Settings
{
    public string? Lang { get; set; }          // "en" or "tr"; null follows the system language
    public string? InstallDir { get; set; }

    static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PMH Launcher", "settings.json");

    public static Settings Load()
    {
        try
        {
            // Any exception, including malformed JSON, falls through to a fresh Settings.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath), Json.Options) ?? new();
        }
        catch { }
        return new();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Unlike Load, write failures here propagate to the caller.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json.Options));
    }

    public static string DefaultInstallDir() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Project Modern Hour");

    // Zero Hour keeps its serial as the default value of its ergc key.
    public static bool HasLicence =>
        new[] { @"SOFTWARE\Electronic Arts\EA Games\Command and Conquer Generals Zero Hour\ergc",
                @"SOFTWARE\WOW6432Node\Electronic Arts\EA Games\Command and Conquer Generals Zero Hour\ergc" }
        .Any(k => { try { return Registry.LocalMachine.OpenSubKey(k)?.GetValue("") is string s && s.Trim().Length > 0; } catch { return false; } });
}
