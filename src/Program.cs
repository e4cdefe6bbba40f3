/*
 * Starts the launcher window, compares dotted version strings and replaces the running executable
 * with a downloaded build. SelfUpdate downloads the bytes and checks their SHA-256 before anything
 * touches the disk. It then writes a .new file, moves the running exe aside and starts the new
 * one.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace PMHLauncher;

public static class Program
{
    /// <summary>
    /// Only the first three fields are returned, e.g. "1.2.3" from assembly version 1.2.3.0.
    /// </summary>
    public static string Version => typeof(Program).Assembly.GetName().Version!.ToString(3);

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }

    // Dotted numbers, compared part by part: 1.10 > 1.9, 1.0 == 1.0.0.
    public static int CompareVersions(string a, string b)
    {
        // Parts that are not numbers count as 0, so "1.x" equals "1.0"; missing trailing parts are
        // padded with 0 in the loop.
        static int[] Parts(string v) => v.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        int[] x = Parts(a), y = Parts(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    // Downloads the new launcher beside the running one, checks it, swaps it in (the old one kept as .old) and starts it.
    public static async Task<bool> SelfUpdate(LauncherInfo li, CancellationToken ct)
    {
        var exe = Application.ExecutablePath;
        var fresh = exe + ".new";
        // An absolute li.Url replaces the base entirely; a relative one resolves against
        // Remote.Base.
        var bytes = await Remote.Http.GetByteArrayAsync(new Uri(new Uri(Remote.Base), li.Url), ct);
        // ToHexString gives uppercase, so the compare ignores case; on a mismatch nothing has been
        // written yet.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), li.Sha256, StringComparison.OrdinalIgnoreCase))
            return false;
        File.WriteAllBytes(fresh, bytes);
        // Renaming frees the exe's name for the new file; overwrite=true replaces any .old left
        // from an earlier update.
        File.Move(exe, exe + ".old", true);
        File.Move(fresh, exe);
        Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
        return true;
    }
}
