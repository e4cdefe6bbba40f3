/*
 * Holds the shapes read from the update server's latest.json and manifest files and the install's
 * state file, plus the Progress record. LatestInfo.Format defaults to 1 when the JSON omits it,
 * matching the two manifest shapes below. Manifest lists each file's fixed-size chunk hashes,
 * while Manifest2 keeps one chunk list of entries that carry their pack and offset. InstallState
 * records each installed file's size, mtime and chunk identities, and Partial records chunks
 * already written to files not yet complete.
 */
namespace PMHLauncher;

// ── game/latest.json and launcher/latest.json ───────────────────────────────
public class LatestInfo
{
    public string Version { get; set; } = "";
    public int Format { get; set; } = 1;
    public string Manifest { get; set; } = "";   // a path under Remote.Base
    public long Size { get; set; }
    public string? Exe { get; set; }
    public string? Args { get; set; }
    public string? NotesEn { get; set; }
    public string? NotesTr { get; set; }
    public List<string>? Mirrors { get; set; }
}

public class LauncherInfo
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";        // absolute, or relative to Remote.Base
    public string Sha256 { get; set; } = "";
}

// ── manifests ────────────────────────────────────────────────────────────────
// format 1: fixed-size chunks, each fetched by its sha256
public class Manifest
{
    public string Version { get; set; } = "";
    /// <summary>
    /// With fixed-size chunks a file of Size 10 MiB and ChunkSize 4 MiB has 3 chunks, the last
    /// holding 2 MiB.
    /// </summary>
    public long ChunkSize { get; set; }
    public string? Prereq { get; set; }
    public List<ManifestFile> Files { get; set; } = new();
}

public class ManifestFile
{
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public List<string> Chunks { get; set; } = new();
}

// format 2: content-defined chunks ("sha256:size:pack:offset") in packs, files list chunk ids
public class Manifest2
{
    public int Format { get; set; }
    public string Version { get; set; } = "";
    public string? Prereq { get; set; }
    /// <summary>
    /// Each entry carries hash, size, pack and offset, colon-separated, so one string locates a
    /// chunk's bytes inside its pack.
    /// </summary>
    public List<string> Chunks { get; set; } = new();
    public List<ManifestFile2> Files { get; set; } = new();
}

// ── .pmh/state.json ──────────────────────────────────────────────────────────
public class InstallState
{
    public string? Version { get; set; }
    public bool PrereqDone { get; set; }
    public Dictionary<string, FileState> Files { get; set; } = new();
    /// <summary>
    /// The chunk index is an int key, which System.Text.Json writes as a string property name in
    /// state.json.
    /// </summary>
    public Dictionary<string, Dictionary<int, string>> Partial { get; set; } = new(); // path -> chunk index -> hash written
}

public class FileState
{
    public long Size { get; set; }
    public long Mtime { get; set; }
    public List<string> Chunks { get; set; } = new();   // format 1
    /// <summary>
    /// Unlike Chunks, these entries omit pack and offset: only hash and size identify the content.
    /// </summary>
    public List<string> Cdc { get; set; } = new();      // format 2, "sha256:size"
}

/// <summary>
/// Done and Total share the unit of the current Phase; Text is an optional message.
/// </summary>
public record Progress(string Phase, long Done, long Total, double BytesPerSecond, string? Text = null);
