// Stand-in for the Project Modern Hour update server, which can't be had here.
// It publishes one folder as one game version, in format 1 or format 2, by the launcher's protocol
// (see src/Remote.cs), serves launcher/latest.json for a launcher exe, and refuses every free-key request.
// Everything it serves is computed from the files it is given.
//
//   mono PMHServer.exe [--port 8080] [--format 1|2] [--version 1.0.0] [--chunk-size bytes] [--exe ZH2026.exe]
//        [--args "..."] [--notes-en "..."] [--notes-tr "..."] [--prereq rel/path] [--launcher PMHLauncher.exe]
//        [--mirror https://...] FOLDER
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PMHLauncher;

namespace PMHServer;

public sealed class Server : IDisposable
{
    readonly HttpListener listener = new();
    readonly Dictionary<string, byte[]> docs = new();                              // url path -> body
    readonly Dictionary<string, (string File, long Offset, int Size, long Pack)> chunks = new(); // sha256 -> where its bytes are
    readonly string? launcher;

    static void Main(string[] args)
    {
        using var s = new Server(args);
        Console.WriteLine("serving " + s.Prefix);
        Thread.Sleep(Timeout.Infinite);
    }

    public string Prefix { get; }

    public Server(string[] args)
    {
        var o = new Dictionary<string, string>();
        string? folder = null;
        for (var i = 0; i < args.Length; i++)
            if (args[i].StartsWith("--")) o[args[i].Substring(2)] = args[++i];
            else folder = Path.GetFullPath(args[i]);
        string Opt(string k, string d) => o.TryGetValue(k, out var v) ? v : d;
        launcher = o.TryGetValue("launcher", out var l) ? Path.GetFullPath(l) : null;

        if (folder != null)
        {
            var version = Opt("version", "1.0.0");
            var format = int.Parse(Opt("format", "1"));
            var paths = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal).ToList();
            string Rel(string p) => p.Substring(folder.Length + 1).Replace('\\', '/');
            var prereq = o.TryGetValue("prereq", out var pr) ? pr : null;
            object manifest = format == 2 ? Manifest2(paths, Rel, version, prereq) : Manifest1(paths, Rel, version, prereq, long.Parse(Opt("chunk-size", "1048576")));
            docs["/game/manifest.json"] = Encode(manifest);
            docs["/game/latest.json"] = Encode(new LatestInfo
            {
                Version = version, Format = format, Manifest = "game/manifest.json", Size = paths.Sum(p => new FileInfo(p).Length),
                Exe = Opt("exe", "ZH2026.exe"), Args = Opt("args", ""),
                NotesEn = o.TryGetValue("notes-en", out var en) ? en : null, NotesTr = o.TryGetValue("notes-tr", out var tr) ? tr : null,
                Mirrors = o.TryGetValue("mirror", out var mi) ? [mi] : null,
            });
        }
        if (launcher != null)
            docs["/launcher/latest.json"] = Encode(new LauncherInfo
            {
                Version = AssemblyName.GetAssemblyName(launcher).Version!.ToString(3), Url = "launcher/" + Path.GetFileName(launcher),
                Sha256 = Hex(SHA256.HashData(File.ReadAllBytes(launcher))),
            });

        Prefix = $"http://127.0.0.1:{Opt("port", "8080")}/";
        listener.Prefixes.Add(Prefix);
        listener.Start();
        Task.Run(Loop);
    }

    Manifest Manifest1(List<string> paths, Func<string, string> rel, string version, string? prereq, long chunkSize)
    {
        var m = new Manifest { Version = version, ChunkSize = chunkSize, Prereq = prereq };
        foreach (var path in paths)
        {
            var f = new ManifestFile { Path = rel(path), Size = new FileInfo(path).Length };
            for (long off = 0; off < f.Size; off += chunkSize)
            {
                var size = (int)Math.Min(chunkSize, f.Size - off);
                var h = Hex(SHA256.HashData(Read(path, off, size)));
                chunks[h] = (path, off, size, 0);
                f.Chunks.Add(h);
            }
            m.Files.Add(f);
        }
        return m;
    }

    // Format 2: the launcher's own CDC; every distinct chunk is laid once, in order, into pack 0.
    Manifest2 Manifest2(List<string> paths, Func<string, string> rel, string version, string? prereq)
    {
        var m = new Manifest2 { Format = 2, Version = version, Prereq = prereq };
        var ids = new Dictionary<string, int>();
        long pack = 0;
        foreach (var path in paths)
        {
            var f = new ManifestFile2 { Path = rel(path), Size = new FileInfo(path).Length };
            Cdc.Scan(path, (h, off, n) =>
            {
                if (!ids.TryGetValue(h, out var id))
                {
                    ids[h] = id = m.Chunks.Count;
                    m.Chunks.Add($"{h}:{n}:0:{pack}");
                    chunks[h] = (path, off, n, pack);
                    pack += n;
                }
                f.C.Add(id);
            }, CancellationToken.None);
            m.Files.Add(f);
        }
        return m;
    }

    static byte[] Encode(object o) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(o, o.GetType(), Json.Options));
    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    static byte[] Read(string path, long off, int size)
    {
        using var fs = File.OpenRead(path);
        fs.Position = off;
        var b = new byte[size];
        fs.ReadExactly(b);
        return b;
    }

    async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    void Handle(HttpListenerContext ctx)
    {
        var rq = ctx.Request; var rs = ctx.Response;
        var path = rq.Url!.AbsolutePath;
        byte[]? body = null;
        try
        {
            if (rq.HttpMethod == "POST" && path.StartsWith("/key/"))
            { rs.StatusCode = 403; body = Encoding.UTF8.GetBytes("{\"error\":\"no free key\"}"); }
            else if (docs.TryGetValue(path, out var doc)) body = doc;
            else if (path.StartsWith("/game/chunks/") && chunks.TryGetValue(path.Substring(13), out var c))
                body = Read(c.File, c.Offset, c.Size);
            else if (path == "/game/run" && rq.QueryString["h"] is { } hs)
            {
                var run = hs.Split(',').Select(h => chunks[h]).ToList();
                body = run.SelectMany(r => Read(r.File, r.Offset, r.Size)).ToArray();
                rs.AddHeader("X-Boundaries", string.Join(",", run.Select(r => r.Pack).Append(run[^1].Pack + run[^1].Size)));
            }
            else if (launcher != null && path == "/launcher/" + Path.GetFileName(launcher)) body = File.ReadAllBytes(launcher);
            else rs.StatusCode = 404;
        }
        catch (Exception e) { rs.StatusCode = 500; body = Encoding.UTF8.GetBytes(e.Message); }
        Console.WriteLine($"{rq.HttpMethod} {path} {rs.StatusCode} {body?.Length ?? 0} bytes");
        try
        {
            if (body != null) { rs.ContentLength64 = body.Length; rs.OutputStream.Write(body, 0, body.Length); }
            rs.Close();
        }
        catch { } // the client went away
    }

    public void Dispose() => listener.Close();
}
