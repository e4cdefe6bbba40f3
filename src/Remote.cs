/*
 * Talks to the update server through one shared HttpClient, building URLs from Base, which an
 * environment variable can redirect. GetJson fetches and deserializes documents, and the chunk
 * methods fetch binary data and check it before returning it. GetChunk requires the exact size and
 * a lowercase SHA-256 hex match. GetV2Run checks a run of pack bytes against its boundary header.
 * A non-success status throws HttpRequestException, and damaged data throws InvalidDataException.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace PMHLauncher;

public record V2Run(byte[] Bytes, List<long> Boundaries);

public static class Remote
{
    const string Production = "https://update.projectmodernhour.com/";

    // PMH_SERVER points the launcher at another update server (ending in '/').
    public static string Base => Environment.GetEnvironmentVariable("PMH_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') + "/" : Production;

    /// <summary>
    /// GetAsync buffers the whole body by default, so the five-minute timeout covers the full
    /// download, not just the headers.
    /// </summary>
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static string[] FreeKeyUrls => [Base + "key/free"];

    public static async Task<T> GetJson<T>(string path, CancellationToken ct)
    {
        using var r = await Http.GetAsync(Base + path, ct);
        r.EnsureSuccessStatusCode();
        // A JSON body of "null" deserializes to null and is turned into an exception.
        return JsonSerializer.Deserialize<T>(await r.Content.ReadAsStringAsync(ct), Json.Options)
            ?? throw new InvalidDataException("empty reply: " + path);
    }

    public static Task<LatestInfo> GetLatest(CancellationToken ct) => GetJson<LatestInfo>("game/latest.json", ct);

    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    public static async Task<byte[]> GetChunk(string hash, long size, CancellationToken ct)
    {
        using var r = await Http.GetAsync(Base + "game/chunks/" + hash, ct);
        r.EnsureSuccessStatusCode();
        var b = await r.Content.ReadAsByteArrayAsync(ct);
        // The comparison is ordinal against lowercase hex, so the requested hash must be lowercase
        // too.
        if (b.Length != size || Hex(SHA256.HashData(b)) != hash)
            throw new InvalidDataException("chunk " + hash + " arrived damaged");
        return b;
    }

    // The chunks' bytes as they lie back to back in their pack; X-Boundaries holds each chunk's pack offset, then the run's end.
    public static async Task<V2Run> GetV2Run(string root, IEnumerable<string> hashes, long firstSize, long length, CancellationToken ct)
    {
        // root is used as given rather than Base, and the hashes are comma-joined into one query
        // value.
        using var r = await Http.GetAsync(root + "run?h=" + string.Join(",", hashes), ct);
        r.EnsureSuccessStatusCode();
        var b = await r.Content.ReadAsByteArrayAsync(ct);
        // The header may arrive as several values or one comma list; both are joined and re-split,
        // and a non-numeric entry throws FormatException.
        var bounds = r.Headers.TryGetValues("X-Boundaries", out var v)
            ? string.Join(",", v).Split(',').Select(x => long.Parse(x.Trim())).ToList() : [];
        // Example: firstSize 100, length 250 and bounds [4000, 4100, 4250] pass, since 4100-4000 =
        // 100 and 4250-4000 = 250; only the first and last gaps are checked.
        if (b.Length != length || bounds.Count < 2 || bounds[1] - bounds[0] != firstSize || bounds[^1] - bounds[0] != length)
            throw new InvalidDataException("run of " + length + " bytes arrived damaged");
        return new V2Run(b, bounds);
    }
}
