/*
 * Brings an install folder up to a published version by comparing a downloaded manifest with the
 * disk and fetching only the chunks that are missing. It records what is on disk in a JSON state
 * file under ".pmh". Run checks the manifest format and then takes one of two paths. For format 1
 * it handles fixed-size chunks itself. For format 2 it hands off to RunV2, which reuses bytes from
 * old files, downloads the rest into temp files and moves them into place. Both paths share State,
 * guarded by stateLock, and both end in Finish.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PMHLauncher;

public class Updater
{
    /// <summary>
    /// root is the install folder, and every relative manifest path is resolved against it through
    /// Full.
    /// </summary>
    readonly string root, stateDir, statePath;
    public InstallState State { get; private set; }
    /// <summary>
    /// Guards State's dictionaries and the save, because download workers update them from several
    /// threads at once.
    /// </summary>
    readonly object stateLock = new();
    /// <summary>
    /// Set by RunV2 from the latest info before RunV2Body reads it to choose download roots and the
    /// worker count.
    /// </summary>
    List<string> latestMirrors = [];

    public Updater(string installDir)
    {
        root = installDir;
        stateDir = Path.Combine(root, ".pmh");
        statePath = Path.Combine(stateDir, "state.json");
        // Loaded once here; every later save writes this same object back.
        State = LoadState();
    }

    /// <summary>
    /// A missing, unreadable or unparsable state file, or one that deserializes to null, gives an
    /// empty InstallState. Every file is then treated as unknown and checked from disk.
    /// </summary>
    InstallState LoadState()
    {
        try
        {
            if (File.Exists(statePath))
                return JsonSerializer.Deserialize<InstallState>(File.ReadAllText(statePath), Json.Options) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>
    /// Writes to a ".tmp" sibling first and then moves it over state.json with overwrite. A failure
    /// during the write leaves the previous state.json in place. The lock stops two threads from
    /// interleaving on the same temp file.
    /// </summary>
    void SaveState()
    {
        lock (stateLock)
        {
            Directory.CreateDirectory(stateDir);
            var tmp = statePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(State, Json.Options));
            File.Move(tmp, statePath, true);
        }
    }

    /// <summary>
    /// Resolves a manifest path under the install folder, turning '/' into the platform separator.
    /// It throws InvalidDataException when the resolved path does not begin with the folder's full
    /// path, compared case-insensitively. For example, with root C:\Game the path "../x" resolves
    /// to C:\x and is rejected.
    /// </summary>
    string Full(string rel)
    {
        var p = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        if (!p.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("path outside the install folder: " + rel);
        return p;
    }

    /// <summary>
    /// Lowercase hex, so computed SHA-256 values compare as plain strings against the manifest's
    /// hashes.
    /// </summary>
    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    /// <summary>
    /// One chunk to fetch or rewrite: the manifest file, the chunk index, the expected hash, the
    /// byte offset in the file and the length.
    /// </summary>
    record Need(ManifestFile File, int Index, string Hash, long Offset, long Size);

    /// <summary>
    /// Format 1 update. A stat pass and a hash pass decide which chunks are missing. Files are then
    /// sized to their final length, three workers download and write those chunks, and Finish
    /// completes the version.
    /// </summary>
    public async Task Run(LatestInfo latest, bool verify, IProgress<Progress> progress, CancellationToken ct)
    {
        if (latest.Format == 2) { await RunV2(latest, verify, progress, ct); return; }
        // Formats above 2 are refused before anything is downloaded or written.
        if (latest.Format > 2) throw new InvalidDataException("this version needs a newer launcher");
        progress.Report(new("manifest", 0, 1, 0));
        var man = await Remote.GetJson<Manifest>(latest.Manifest, ct);
        Directory.CreateDirectory(root);
        // Every chunk except a file's last one has exactly this many bytes, and MakeNeed derives
        // each offset from it.
        var chunkSize = man.ChunkSize;

        var needs = new List<Need>();
        var verifyFull = new List<ManifestFile>();

        // Stat-pass: files that are already right don't need to be read at all.
        foreach (var f in man.Files)
        {
            var p = Full(f.Path);
            var fi = new FileInfo(p);
            // Empty files have no chunks, so they are created or truncated to zero length and
            // recorded straight away.
            if (f.Size == 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                if (!fi.Exists || fi.Length != 0) File.WriteAllBytes(p, []);
                Record(f);
                continue;
            }
            // Fast path: the state record matches the disk size and modification time and holds
            // the same chunk list as the manifest, so the file counts as current without being
            // read. This is skipped whenever verify is set.
            if (!verify && State.Files.TryGetValue(f.Path, out var s) && fi.Exists && fi.Length == f.Size
                && s.Size == f.Size && s.Mtime == fi.LastWriteTimeUtc.Ticks && s.Chunks.SequenceEqual(f.Chunks))
                continue;
            // The file is unchanged since it was recorded, but the new manifest may give it a
            // different chunk list. The old list can therefore be compared index by index.
            if (!verify && fi.Exists && State.Files.TryGetValue(f.Path, out var os) && os.Size == fi.Length)
            {
                if (os.Mtime == fi.LastWriteTimeUtc.Ticks && os.Chunks.Count > 0)
                {
                    for (var i = 0; i < f.Chunks.Count; i++)
                    {
                        var n = MakeNeed(f, i, chunkSize);
                        // A chunk is kept when the old list had the same hash at that index and
                        // the chunk lies wholly within the current file.
                        if (i < os.Chunks.Count && os.Chunks[i] == f.Chunks[i] && n.Offset + n.Size <= fi.Length) continue; // owned
                        needs.Add(n); // only this chunk needs fetching
                    }
                    // If no chunk of this file was queued, the file is recorded as complete
                    // without any download.
                    if (needs.Any(x => x.File == f)) continue;
                    Record(f);
                    continue;
                }
            }
            // An interrupted download left a Partial map from chunk index to written hash. Only
            // indices missing from it, or holding a different hash, are fetched again.
            if (!verify && fi.Exists && fi.Length == f.Size && State.Partial.TryGetValue(f.Path, out var pm))
            {
                for (var i = 0; i < f.Chunks.Count; i++)
                    if (!pm.TryGetValue(i, out var h) || h != f.Chunks[i]) needs.Add(MakeNeed(f, i, chunkSize));
                if (!needs.Any(x => x.File == f)) Record(f);
                continue;
            }
            // A file that is present but has no usable record is hashed in full below; a missing
            // file needs every chunk.
            if (fi.Exists) verifyFull.Add(f);
            else for (var i = 0; i < f.Chunks.Count; i++) needs.Add(MakeNeed(f, i, chunkSize));
        }

        // Verify existing files streaming chunk by chunk (bounded memory).
        var hashTotal = verifyFull.Sum(f => Math.Min(new FileInfo(Full(f.Path)).Length, f.Size));
        long hashed = 0;
        // One chunk-sized buffer is reused for every read, so memory stays fixed however large the
        // files are.
        var buf = new byte[chunkSize];
        foreach (var f in verifyFull)
        {
            ct.ThrowIfCancellationRequested();
            var p = Full(f.Path);
            using var fs = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
            for (var i = 0; i < f.Chunks.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var n = MakeNeed(f, i, chunkSize);
                if (n.Offset + n.Size > fs.Length) { needs.Add(n); continue; } // file too short
                fs.Position = n.Offset;
                int read = 0;
                // ReadAsync may return fewer bytes than asked, so this loops until the chunk is
                // filled or the end of the file is reached.
                while (read < n.Size) { var r = await fs.ReadAsync(buf.AsMemory(read, (int)(n.Size - read)), ct); if (r == 0) break; read += r; }
                hashed += read;
                progress.Report(new("verify", hashed, Math.Max(hashTotal, 1), 0));
                // A short read or a hash mismatch queues the chunk for download.
                if (read != n.Size || Hex(SHA256.HashData(buf.AsSpan(0, read))) != n.Hash)
                    needs.Add(n);
            }
            if (!needs.Any(x => x.File == f)) Record(f);
        }

        var total = needs.Sum(n => n.Size);
        var done = 0L;
        // Counts the queued chunks per file. For example, a file with chunks 2 and 5 queued maps
        // to 2, and it is recorded once that count reaches zero during download.
        var byFile = needs.GroupBy(n => n.File).ToDictionary(g => g.Key, g => g.Count()); // chunks left per file
        var locks = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();
        foreach (var f in byFile.Keys)
        {
            var p = Full(f.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // Each file to be patched is opened or created and set to its final length first, so
            // workers can write any chunk at its offset. A longer file is truncated here.
            using (var fs = new FileStream(p, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
                if (fs.Length != f.Size) fs.SetLength(f.Size);
            // An empty Partial entry is registered for each file and saved before downloading
            // starts. Workers add indices to it, and an interrupted run takes the Partial path
            // next time.
            lock (stateLock) State.Partial.TryAdd(f.Path, []);
        }
        SaveState();

        var queue = new System.Collections.Concurrent.ConcurrentQueue<Need>(needs);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        double speed = 0, lastT = 0; long lastBytes = 0;
        var remaining = new System.Collections.Concurrent.ConcurrentDictionary<ManifestFile, int>(byFile);
        var lastSave = DateTime.UtcNow;

        try
        {
            // Three workers drain one shared queue, each taking the next chunk until the queue is
            // empty.
            await Task.WhenAll(Enumerable.Range(0, 3).Select(_ => Task.Run(async () =>
            {
                while (queue.TryDequeue(out var n))
                {
                    ct.ThrowIfCancellationRequested();
                    var target = Full(n.File.Path);
                    var buf = await Remote.GetChunk(n.Hash, n.Size, ct);
                    // positional write, serialized per file
                    var fileLock = locks.GetOrAdd(target, _ => new());
                    lock (fileLock)
                    {
                        using var fs = new FileStream(target, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1 << 20);
                        fs.Position = n.Offset;
                        fs.Write(buf);
                    }
                    // Recorded only after the bytes are written, so Partial never names a chunk
                    // that was not written.
                    lock (stateLock) State.Partial[n.File.Path][n.Index] = n.Hash;

                    var d = Interlocked.Add(ref done, n.Size);
                    // The per-file count was seeded from byFile, so AddOrUpdate decrements it. The
                    // worker whose decrement reaches zero (for example 2, then 1, then 0) moves
                    // the file from Partial to Files, reading the modification time after the last
                    // write.
                    if (remaining.AddOrUpdate(n.File, 0, (_, c) => c - 1) == 0)
                    {
                        lock (stateLock)
                        {
                            State.Partial.Remove(n.File.Path);
                            var fi = new FileInfo(Full(n.File.Path));
                            State.Files[n.File.Path] = new FileState { Size = n.File.Size, Mtime = fi.LastWriteTimeUtc.Ticks, Chunks = new(n.File.Chunks) };
                        }
                    }
                    lock (stateLock)
                        if (DateTime.UtcNow - lastSave > TimeSpan.FromSeconds(20)) { lastSave = DateTime.UtcNow; SaveState(); }
                    var t = sw.Elapsed.TotalSeconds;
                    // Speed is recomputed only after more than 0.4 s has passed. For example, 6 MB
                    // at 0.5 s and 10 MB at 1.0 s give 8 MB per second.
                    if (t - lastT > 0.4) { speed = (d - lastBytes) / (t - lastT); lastBytes = d; lastT = t; }
                    // The detail text reads like "data.pak (3/10)", with the index counted from
                    // one.
                    progress.Report(new("download", d, Math.Max(total, 1), speed, $"{Path.GetFileName(n.File.Path)} ({n.Index + 1}/{n.File.Chunks.Count})"));
                }
            }, ct)));
        }
        finally { SaveState(); }

        // Finish gets every manifest path, so any recorded file outside the manifest is removed.
        await Finish(man.Files.Select(f => f.Path), man.Prereq, man.Version, progress, ct);
    }

    async Task Finish(IEnumerable<string> paths, string? prereq, string version, IProgress<Progress> progress, CancellationToken ct)
    {
        // Remove files the new version no longer has: only after everything is in place.
        var keep = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        // ToList copies the keys before entries are removed from State.Files inside the loop. A
        // deletion failure is ignored, but the record is dropped either way.
        foreach (var k in State.Files.Keys.Where(k => !keep.Contains(k)).ToList())
        {
            try { var p = Full(k); if (File.Exists(p)) File.Delete(p); } catch { }
            State.Files.Remove(k);
        }

        // The prerequisite runs at most once per install state, and only when the manifest names
        // one and it exists on disk.
        if (!State.PrereqDone && !string.IsNullOrEmpty(prereq) && File.Exists(Full(prereq)))
        {
            progress.Report(new("prereq", 0, 1, 0));
            try
            {
                // Started through the shell with "/quiet /norestart" and awaited. A Win32Exception
                // from a refused launch is swallowed, and PrereqDone is still set.
                using var pr = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Full(prereq), "/quiet /norestart") { UseShellExecute = true })!;
                await pr.WaitForExitAsync(ct);
            }
            catch (System.ComponentModel.Win32Exception) { } // user cancelled UAC
            State.PrereqDone = true;
        }

        // The version is written last, after removals and the prerequisite, and then saved.
        State.Version = version;
        SaveState();
        progress.Report(new("done", 1, 1, 0));
    }

    /// <summary>
    /// Example: with chunk size 4,194,304 and file size 10,000,000, index 2 gives offset 8,388,608
    /// and size min(4,194,304, 1,611,392) = 1,611,392. The product is a long because chunkSize is
    /// long.
    /// </summary>
    static Need MakeNeed(ManifestFile f, int i, long chunkSize)
    {
        var off = i * chunkSize;
        return new Need(f, i, f.Chunks[i], off, Math.Min(chunkSize, f.Size - off));
    }

    /// <summary>
    /// The modification time is read from disk at this moment. This must therefore follow the
    /// file's last write, or the next stat pass would see a mismatch and hash the file again.
    /// </summary>
    void Record(ManifestFile f)
    {
        var fi = new FileInfo(Full(f.Path));
        lock (stateLock)
        {
            State.Partial.Remove(f.Path);
            State.Files[f.Path] = new FileState { Size = f.Size, Mtime = fi.LastWriteTimeUtc.Ticks, Chunks = new(f.Chunks) };
        }
    }

    // ---------------------------------------------------------------- format 2

    record Chunk2(string Hash, int Size, int Pack, long Offset);

    /// <summary>
    /// One position a chunk fills: the temp file, the chunk's index within that file's list, and
    /// its byte offset in the file.
    /// </summary>
    record Place(string Tmp, int Index, long Offset);

    /// <summary>
    /// Set to the byte count of fetched chunks once every download worker has finished.
    /// </summary>
    public long Downloaded { get; private set; }

    /// <summary>
    /// Stores the chunk list as "hash:size" strings, the same form RunV2Body compares against the
    /// manifest.
    /// </summary>
    void RecordV2(string path, long size, long mtime, List<string> cdc)
    {
        lock (stateLock)
        {
            State.Partial.Remove(path);
            State.Files[path] = new FileState { Size = size, Mtime = mtime, Cdc = cdc };
        }
    }

    /// <summary>
    /// Format 2 update. It loads the chunk table, stores the mirror list, runs the planning and
    /// download body, and then calls Finish.
    /// </summary>
    public async Task RunV2(LatestInfo latest, bool verify, IProgress<Progress> progress, CancellationToken ct)
    {
        progress.Report(new("manifest", 0, 1, 0));
        var man = await Remote.GetJson<Manifest2>(latest.Manifest, ct);
        if (man.Format != 2) throw new InvalidDataException("this version needs a newer launcher");
        // Each chunk entry is "hash:size:pack:offset", and a chunk's id is its index in this
        // array, which ManifestFile2.C refers to.
        var chunks = man.Chunks.Select(s => { var p = s.Split(':'); return new Chunk2(p[0], int.Parse(p[1]), int.Parse(p[2]), long.Parse(p[3])); }).ToArray();
        Directory.CreateDirectory(root);
        var newDir = Path.Combine(stateDir, "new");
        Directory.CreateDirectory(newDir);   // kept across restarts; apply logs to a journal and resumes
        latestMirrors = latest.Mirrors ?? [];
        // The body runs on the thread pool and completes before Finish begins.
        await Task.Run(() => RunV2Body(man, chunks, newDir, verify, progress, ct), ct);

        // Remove listed-but-absent files, then register.
        await Finish(man.Files.Select(f => f.Path), man.Prereq, man.Version, progress, ct);
    }

    /// <summary>
    /// Works in four phases, in order. It learns the chunk lists of files on disk and plans which
    /// chunks each changed file needs and where. It then fills those positions from the journal or
    /// old files. Finally it downloads the rest and moves the finished temp files into place.
    /// </summary>
    async Task RunV2Body(Manifest2 man, Chunk2[] chunks, string newDir, bool verify, IProgress<Progress> progress, CancellationToken ct)
    {
        // --- 1. base: what's on disk, with its boundaries (stat first) ---
        var cur = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase); // path -> CDC list
        var toScan = new List<string>();
        // Covers the manifest paths plus every recorded path, de-duplicated case-insensitively, so
        // old files also contribute reusable chunks.
        foreach (var path in man.Files.Select(f => f.Path).Concat(State.Files.Keys).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var fi = new FileInfo(Full(path));
            if (!fi.Exists) continue;
            // A record whose chunk list is non-empty and whose size and modification time still
            // match is taken as is; verify forces a rescan.
            if (!verify && State.Files.TryGetValue(path, out var os) && os.Cdc.Count > 0 && os.Size == fi.Length && os.Mtime == fi.LastWriteTimeUtc.Ticks)
                cur[path] = os.Cdc;
            else
                toScan.Add(path);
        }
        var scanTotal = toScan.Sum(p => new FileInfo(Full(p)).Length);
        long scanned = 0;
        var lastScanSave = DateTime.UtcNow;
        foreach (var path in toScan)
        {
            var full = Full(path);
            var list = new List<string>();
            var fi = new FileInfo(full);
            // Each callback appends "hash:length" to the list and advances the verify progress.
            Cdc.Scan(full, (h, o, n) => { list.Add($"{h}:{n}"); scanned += n; progress.Report(new("verify", scanned, Math.Max(scanTotal, 1), 0)); }, ct);
            cur[path] = list;
            // Each scanned file is recorded at once, and state is saved about every 20 seconds, so
            // an interrupted scan does not redo finished files.
            RecordV2(path, fi.Length, fi.LastWriteTimeUtc.Ticks, list);
            if (DateTime.UtcNow - lastScanSave > TimeSpan.FromSeconds(20)) { lastScanSave = DateTime.UtcNow; SaveState(); }
        }
        SaveState();

        // --- 2. plan: for each list, what the new version needs at each position ---
        // Per-file temp file: finished files never get rewritten on re-apply.
        var todo = new List<(ManifestFile2 f, string tmp)>();
        var places = new Dictionary<int, List<Place>>(); // chunk id -> every position it occupies this run
        var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Path.Combine(newDir, "journal.txt") };
        foreach (var f in man.Files)
        {
            // A file whose current list equals the manifest's "hash:size" list is already correct
            // and gets no temp file.
            if (cur.TryGetValue(f.Path, out var have) && have.SequenceEqual(f.C.Select(c => $"{chunks[c].Hash}:{chunks[c].Size}")))
                continue;
            // The temp name is the SHA-256 of the path and its chunk hashes. A resumed run with
            // the same manifest reuses the same temp file, while a changed target gets a new name.
            var key = Hex(SHA256.HashData(Encoding.UTF8.GetBytes(f.Path + "|" + string.Join(",", f.C.Select(c => chunks[c].Hash)))));
            var tmp = Path.Combine(newDir, key + ".tmp");
            todo.Add((f, tmp));
            keep.Add(tmp);
            // off accumulates chunk sizes. For example, sizes 100, 250 and 50 give places at 0,
            // 100 and 350, and the total of 400 must equal the file's size.
            long off = 0;
            for (var i = 0; i < f.C.Count; i++)
            {
                if (!places.TryGetValue(f.C[i], out var l)) places[f.C[i]] = l = [];
                l.Add(new(tmp, i, off));
                off += chunks[f.C[i]].Size;
            }
            if (off != f.Size) throw new InvalidDataException("bad manifest: " + f.Path);
        }
        // A resumed re-apply must not inherit stale temp files that no plan references.
        foreach (var junk in Directory.GetFiles(newDir)) if (!keep.Contains(junk)) File.Delete(junk);
        var journalPath = Path.Combine(newDir, "journal.txt");
        var journaled = new HashSet<(string, int)>();
        // Journal lines are "tempname index"; lines that do not parse are skipped.
        if (File.Exists(journalPath))
            foreach (var line in File.ReadLines(journalPath))
            {
                var p = line.Split(' ');
                if (p.Length == 2 && int.TryParse(p[1], out var i)) journaled.Add((Path.Combine(newDir, p[0]), i));
            }
        // Bytes still to allocate: each file's size minus its temp file's current length, never
        // below zero.
        var need = todo.Sum(t => Math.Max(0, t.f.Size - (File.Exists(t.tmp) ? new FileInfo(t.tmp).Length : 0)));
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(root))!);
        // Requires the needed bytes plus 1 GiB. The message rounds down and adds 2, so 5.5 GiB
        // needed is shown as 7 GB.
        if (drive.AvailableFreeSpace < need + (1L << 30))
            throw new IOException($"{drive.Name}: {(need >> 30) + 2} GB free space needed for this update, {drive.AvailableFreeSpace >> 30} GB free");
        foreach (var (f, tmp) in todo)
        {
            // Temp files are sized to their final length so Write can place chunks in any order.
            using var fs = new FileStream(tmp, FileMode.OpenOrCreate, FileAccess.Write);
            if (fs.Length != f.Size) fs.SetLength(f.Size);
        }
        // AutoFlush pushes each journal line to the file as soon as it is written.
        var jw = new StreamWriter(journalPath, append: true) { AutoFlush = true };

        // The journal entry is written only after the data write finishes and the stream is
        // closed. The lock keeps journal lines from concurrent workers apart.
        void Write(Place pl, ReadOnlySpan<byte> data)
        {
            using (var fs = new FileStream(pl.Tmp, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1))
            {
                fs.Position = pl.Offset;
                fs.Write(data);
            }
            lock (jw) jw.WriteLine($"{Path.GetFileName(pl.Tmp)} {pl.Index}");
        }

        try
        {
            // --- 3. place everything we already have; fetch the rest ---
            var source = new Dictionary<string, (string path, long offset)>(); // hash -> somewhere in the old files
            foreach (var (path, list) in cur)
            {
                long off = 0;
                var full = Full(path);
                // Only the first location of each hash is kept, and offsets are running sums of
                // the listed sizes.
                foreach (var e in list) { var p = e.Split(':'); source.TryAdd(p[0], (full, off)); off += long.Parse(p[1]); }
            }
            // A chunk counts once for each place it fills.
            var stillTotal = places.Sum(kv => (long)chunks[kv.Key].Size * kv.Value.Count);
            long still = 0;
            var needFetch = new List<int>();
            // read the sources in on-disk order
            foreach (var (ci, pl) in places.OrderBy(kv => source.TryGetValue(chunks[kv.Key].Hash, out var s) ? s.path : "~", StringComparer.Ordinal).ThenBy(kv => source.TryGetValue(chunks[kv.Key].Hash, out var s) ? s.offset : 0))
            {
                ct.ThrowIfCancellationRequested();
                var a = chunks[ci];
                byte[]? data = null;
                var rest = new List<Place>();
                foreach (var pp in pl) // our own earlier work first (resume)
                {
                    // A journaled place is reread and must still hash correctly before its bytes
                    // are copied to the chunk's other places.
                    var logged = journaled.Contains((pp.Tmp, pp.Index)) ? ReadFile(pp.Tmp, pp.Offset, a.Size) : null;
                    if (logged != null && Hex(SHA256.HashData(logged)) == a.Hash) data = logged;
                    else rest.Add(pp);
                }
                if (data is null && source.TryGetValue(a.Hash, out var s))
                {
                    data = ReadFile(s.path, s.offset, a.Size);
                    // A copy from an old file is used only if it hashes to the expected value.
                    if (data != null && Hex(SHA256.HashData(data)) != a.Hash) data = null;
                }
                // With no local match the chunk is fetched, and the worker then writes it to every
                // one of its places.
                if (data is null) needFetch.Add(ci);
                else foreach (var pp in rest) Write(pp, data);
                still += (long)a.Size * pl.Count;
                progress.Report(new("prepare", still, Math.Max(stillTotal, 1), 0));
            }
            // --- 4. download the misses, packed chunks as runs (runs stay <= 8 MiB) ---
            var batches = new List<List<int>>();
            // Example: chunks in pack 3 at offset 0 (1 MiB) and at 1 MiB (2 MiB) are contiguous
            // with a 3 MiB span, so they share a batch. A chunk at 4 MiB leaves a gap and starts a
            // new batch.
            foreach (var ci in needFetch.OrderBy(i => chunks[i].Pack).ThenBy(i => chunks[i].Offset))
            {
                var c = chunks[ci];
                var lastBatch = batches.Count > 0 ? batches[^1] : null;
                if (lastBatch != null)
                {
                    var last = chunks[lastBatch[^1]];
                    if (chunks[lastBatch[0]].Pack == c.Pack && last.Offset + last.Size == c.Offset && c.Offset + c.Size - chunks[lastBatch[0]].Offset <= 8 << 20)
                    { lastBatch.Add(ci); continue; }
                }
                batches.Add([ci]);
            }
            var total = needFetch.Sum(i => (long)chunks[i].Size);
            var done = 0L;
            // Only https mirrors are used, each given a trailing slash, with the default "game/"
            // root always appended last.
            var roots = latestMirrors.Where(m => m.StartsWith("https://", StringComparison.OrdinalIgnoreCase)).Select(m => m.TrimEnd('/') + "/")
                .Append(Remote.Base + "game/").ToArray();
            var ownSlots = new SemaphoreSlim(3);
            var queue = new System.Collections.Concurrent.ConcurrentQueue<List<int>>();
            try
            {
                foreach (var b in batches) queue.Enqueue(b);
                var sw = System.Diagnostics.Stopwatch.StartNew();
                double speed = 0, lastT = 0;
                long lastBytes = 0;
                var speedLock = new object();

                // Boundaries must exactly cover each fetched window.
                using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
                async Task Worker(int wi)
                {
                    var own = wi >= ownSlots.CurrentCount;
                    try
                    {
                        while (queue.TryDequeue(out var batch))
                        {
                            stop.Token.ThrowIfCancellationRequested();
                            var a = chunks[batch[0]];
                            var len = (int)(chunks[batch[^1]].Offset + chunks[batch[^1]].Size - a.Offset);
                            byte[]? data = null;
                            // Each batch tries each root at most once, starting at a different
                            // root for each worker index.
                            for (var attempt = 0; attempt < roots.Length && data is null; attempt++)
                            {
                                var baseUrl = roots[(wi + attempt) % roots.Length]; // round-robin, fail over
                                try
                                {
                                    var run = await Remote.GetV2Run(baseUrl, batch.Select(i => chunks[i].Hash), a.Size, chunks[batch[^1]].Offset + chunks[batch[^1]].Size - a.Offset, stop.Token);
                                    // The run is accepted only when its boundaries, shifted to
                                    // start at zero, equal the chunk offsets plus the total
                                    // length, and the first chunk hashes correctly. For example,
                                    // chunks at 100 and 300 with sizes 200 and 50 expect 0, 200,
                                    // 250.
                                    if (run.Boundaries.Select(b => b - a.Offset).SequenceEqual(batch.Select(i => chunks[i].Offset - a.Offset).Concat(new[] { (long)len }))
                                        && Hex(SHA256.HashData(run.Bytes.AsSpan(0, a.Size))) == a.Hash)
                                        data = run.Bytes;
                                }
                                catch
                                {
                                    if (own && attempt + 1 < roots.Length) { ownSlots.Release(); }
                                }
                            }
                            // When no root returned an accepted run, the linked token is cancelled
                            // so the other workers stop, and this error propagates.
                            if (data is null) { stop.Cancel(); throw new IOException("no clean copy of " + a.Hash + " anywhere"); }
                            if (own) { var cut = batch.FindIndex(i => Hex(SHA256.HashData(data.AsSpan((int)(chunks[i].Offset - a.Offset), chunks[i].Size))) != chunks[i].Hash); if (cut >= 0) { queue.Enqueue(batch.GetRange(cut, batch.Count - cut)); batch = batch.GetRange(0, cut); } }
                            // identical boundaries, but one chunk differs inside: split it off
                            var bad = batch.FindIndex(i => Hex(SHA256.HashData(data.AsSpan((int)(chunks[i].Offset - a.Offset), chunks[i].Size))) != chunks[i].Hash);
                            // The first chunk's hash was already checked, so bad is at least 1.
                            // The requeued tail is therefore shorter and starts with the failing
                            // chunk, which must pass that check on its next fetch.
                            if (bad >= 0) { queue.Enqueue(batch.GetRange(bad, batch.Count - bad)); batch = batch.GetRange(0, bad); }
                            // Each chunk is copied into every place that needs it.
                            for (var k = 0; k < batch.Count; k++)
                                foreach (var pl in places[batch[k]]) { Write(pl, data.AsSpan((int)(chunks[batch[k]].Offset - a.Offset), chunks[batch[k]].Size)); }
                            foreach (var i in batch)
                            {
                                var d = Interlocked.Add(ref done, (long)chunks[i].Size * places[i].Count);
                                // Workers share the speed fields, so they update them under
                                // speedLock.
                                lock (speedLock)
                                {
                                    var t = sw.Elapsed.TotalSeconds;
                                    if (t - lastT > 0.4) { speed = (d - lastBytes) / (t - lastT); lastBytes = d; lastT = t; }
                                }
                                progress.Report(new("download", d, Math.Max(total, 1), speed, a.Hash));
                            }
                        }
                    }
                    finally { if (own) ownSlots.Release(); }
                }
                // Six workers run when mirrors are listed, otherwise three.
                var workers = Enumerable.Range(0, latestMirrors.Count > 0 ? 6 : 3).Select(wi => Task.Run(() => Worker(wi))).ToArray();
                try { await Task.WhenAll(workers); }
                catch
                {
                    // Surface the real cause (a cancel cascade points at the bug, not the user).
                    var real = workers.Where(w => w.IsFaulted).Select(w => w.Exception!.InnerException).FirstOrDefault(e => e is not OperationCanceledException);
                    // A worker's own failure is rethrown only when the caller did not cancel.
                    if (real != null && !ct.IsCancellationRequested) throw real;
                    ct.ThrowIfCancellationRequested(); // the user's cancel, even where a worker turned it into "no clean copy"
                    throw;
                }
                // The journal is closed before the temp files move; the outer finally disposes it
                // again.
                jw.Dispose();
                Downloaded = total;

                var applied = 0;
                foreach (var (f, tmp) in todo)
                {
                    var dest = Full(f.Path);
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    File.Move(tmp, dest, true); // a stray prior install is replaced
                    var fi = new FileInfo(dest);
                    // The record uses the manifest's chunk list, so the next run skips this file
                    // at the stat check.
                    RecordV2(f.Path, f.Size, fi.LastWriteTimeUtc.Ticks, f.C.Select(i => $"{chunks[i].Hash}:{chunks[i].Size}").ToList());
                    progress.Report(new("apply", ++applied, todo.Count, 0));
                }
                SaveState();
                // The work folder, journal included, is removed only after every move and the
                // save. A run interrupted before this point resumes from the journal.
                Directory.Delete(newDir, true);
            }
            finally
            {
                ownSlots.Dispose();
            }
        }
        finally
        {
            jw.Dispose();
        }
    }

    // A range past the end of the file is a miss.
    internal static byte[]? ReadFile(string path, long off, int size)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            if (off + size > fs.Length) return null;
            fs.Position = off;
            var a = new byte[size];
            fs.ReadExactly(a);
            return a;
        }
        catch (IOException) { return null; }
    }
}
