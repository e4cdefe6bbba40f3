using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace PMHLauncher;

/// <summary>
/// FastCDC-style content-defined chunking with roughly 1 MiB average chunks. Boundaries depend
/// only on nearby content, so an edit in a large file changes only the chunks around it and the
/// rest of the file hashes identically.
/// </summary>
public static class Cdc
{
    private const int Avg     = 1 << 20;
    private const int Min     = 1 << 18;
    private const int Max     = 1 << 22;

    private static ulong[] MakeGear()
    {
        // splitmix64 from a fixed seed
        var g = new ulong[256];
        // Changing the seed or any constant here moves every chunk boundary, so every previously
        // stored hash stops matching.
        ulong s = 0x504D48434443UL;
        for (var i = 0; i < 256; i++)
        {
            var z = unchecked(s += 0x9E3779B97F4A7C15UL);
            z = unchecked((z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL);
            z = unchecked((z ^ (z >> 27)) * 0x94D049BB133111EBUL);
            g[i] = z ^ (z >> 31);
        }
        return g;
    }

    private static ulong Mask(int bits)
    {
        ulong m = 0; var n = 0;
        // Takes bits alternately from the top (63, 61, … then 62, 60, …). Mask(22) has 22 set
        // bits, so a cut hits about once per 4 Mi bytes; Mask(18) about once per 256 Ki bytes.
        for (var i = 63; i >= 0 && n < bits; i -= 2) { m |= 1UL << i; n++; }
        for (var i = 62; i >= 0 && n < bits; i -= 2) { m |= 1UL << i; n++; }
        return m;
    }

    private static readonly ulong[] Gear = MakeGear();
    private static readonly ulong MaskS = Mask(22);   // stricter, below the average size
    private static readonly ulong MaskL = Mask(18);   // looser, above the average size

    public static void Scan(string path, Action<string, long, int> chunk, CancellationToken ct)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1, FileOptions.SequentialScan);
        var buf = new byte[1 << 24];
        int fill = 0, pos = 0;
        long offset = 0;
        var eof = false;
        while (true)
        {
            // Refilling whenever under Max bytes remain gives Cut a full window except at end of
            // file. Boundaries therefore do not depend on where the buffer happened to split.
            if (!eof && fill - pos < Max)
            {
                ct.ThrowIfCancellationRequested();
                Buffer.BlockCopy(buf, pos, buf, 0, fill - pos);
                fill -= pos; pos = 0;
                while (fill < buf.Length)
                {
                    var n = fs.Read(buf, fill, buf.Length - fill);
                    if (n == 0) { eof = true; break; }
                    fill += n;
                }
            }
            if (fill == pos) break;

            var len = Cut(buf.AsSpan(pos, Math.Min(Max, fill - pos)));
            var data = buf.AsSpan(pos, len);
            var hash = SHA256.HashData(data);   // hashed per chunk from the read buffer
            chunk(Convert.ToHexString(hash).ToLowerInvariant(), offset, len);
            pos += len;
            offset += len;
        }
    }

    private static int Cut(ReadOnlySpan<byte> d)
    {
        // Only the final tail of a file can be shorter than Min.
        if (d.Length <= Min) return d.Length;
        ulong h = 0;
        var g = Gear;
        var ms = MaskS;
        var p = Min;
        var ns = Math.Min(Avg, d.Length);
        // The hash shifts left once per byte, so it depends only on the last 64 bytes.
        for (; p < ns; p++) { h = (h << 1) + g[d[p]]; if ((h & ms) == 0) return p + 1; }
        var ml = MaskL;
        for (; p < d.Length; p++) { h = (h << 1) + g[d[p]]; if ((h & ml) == 0) return p + 1; }
        return d.Length;
    }
}
