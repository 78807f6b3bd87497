/*
 * Fetches the list of mods running on a live DayZ server by sending Source-engine A2S_RULES
 * requests over UDP and decoding the reply. QueryModsAsync tries a short list of candidate ports
 * in turn, and QueryModsOnPortAsync performs the challenge handshake on one port. The reply's
 * rules are split into key/value pairs. DecodeDayzMods joins the rules with two-byte names into
 * one buffer, Unescape decodes it, and ParseModTable reads workshop ids and names from it. Any
 * network or parse failure ends as null rather than an exception.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace DayZHygiene.Core;

/// <summary>
/// Queries mod list from a live DayZ dedicated server via Source-engine
/// <c>A2S_RULES</c>.
/// </summary>
public static class DayzRulesQuery
{
    /// <summary>
    /// One decoded mod: the workshop id read from the mod table and its UTF-8 name.
    /// </summary>
    public readonly record struct ModEntry(ulong WorkshopId, string Name);

    /// <summary>
    /// OverflowFlags is the raw second byte of the decoded mod table; it is kept as is and only
    /// tested for non-zero.
    /// </summary>
    public readonly record struct RulesModList(IReadOnlyList<ModEntry> Mods, byte OverflowFlags)
    {
        /// <summary>
        /// True when the server could not fit every running mod into the
        /// rules reply packet; <see cref="Mods"/> lists the mods that did fit.
        /// </summary>
        public bool Truncated => OverflowFlags != 0;
    }

    /// <summary>
    /// Query the server behind a DayZ server code (<c>IP:Port</c>).
    /// Tries the query port first, then the game port and the game port + 247.
    /// </summary>
    public static async Task<RulesModList?> QueryModsAsync(
        string ip, int queryPort, int? gamePort = null, int timeoutMs = 4500,
        CancellationToken ct = default)
    {
        var ports = new List<int>();
        // Drops out-of-range ports and repeats while keeping the order in which ports were added.
        void Add(int p) { if (p > 0 && p <= 65535 && !ports.Contains(p)) ports.Add(p); }

        Add(queryPort);
        // For example, queryPort 2303 and gamePort 2302 give the try order 2303, 2302, 2549.
        if (gamePort is { } gp) { Add(gp); Add(gp + 247); }

        foreach (var port in ports)
        {
            var result = await QueryModsOnPortAsync(ip, port, timeoutMs, ct).ConfigureAwait(false);
            // A reply with no mods counts as a miss, so the next port is tried.
            if (result is { Mods.Count: > 0 })
                return result;
        }

        // Reached when every port failed, timed out or decoded to no mods.
        return null;
    }

    /// <summary>Query a single UDP port for A2S_RULES.</summary>
    public static async Task<RulesModList?> QueryModsOnPortAsync(
        string ip, int port, int timeoutMs = 4500, CancellationToken ct = default)
    {
        // Invalid input gives null, just as a network failure does.
        if (string.IsNullOrWhiteSpace(ip) || port <= 0)
            return null;

        try
        {
            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = timeoutMs;
            udp.Client.SendTimeout = timeoutMs;

            // One linked token covers both exchanges, so the challenge round trip and the rules
            // round trip share a single timeoutMs budget; caller cancellation also flows through
            // it.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(timeoutMs);

            // The first request carries the FF FF FF FF placeholder challenge.
            var firstReply = await ExchangeAsync(udp, ip, port, BuildRules(null), timeout.Token)
                .ConfigureAwait(false);
            // Fewer than five bytes means there is no type byte after the four-byte header.
            if (firstReply == null || firstReply.Length < 5)
                return null;

            byte[] finalReply = firstReply;

            // Modern Source servers reply with a challenge first ('A').
            if (firstReply[4] == 0x41 && firstReply.Length >= 9)
            {
                // The four challenge bytes follow the header and the 'A' type byte, and they are
                // echoed back in the second request.
                var challenge = firstReply[5..9];
                var second = await ExchangeAsync(udp, ip, port, BuildRules(challenge), timeout.Token)
                    .ConfigureAwait(false);
                if (second == null || second.Length < 5)
                    return null;
                finalReply = second;
            }

            // 0x45 ('E') is the rules reply type; any other reply type yields null.
            if (finalReply[4] != 0x45)
                return null;

            return DecodeDayzMods(ParseRulesKv(finalReply));
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch
        {
            // Socket errors and parse exceptions are turned into null as well.
            return null;
        }
    }

    /// <summary>
    /// Builds a nine-byte request: FF FF FF FF, 0x56, then four challenge bytes, for example FF FF
    /// FF FF 56 12 34 56 78.
    /// </summary>
    private static byte[] BuildRules(byte[] challenge)
    {
        challenge ??= new byte[] { 0xFF, 0xFF, 0xFF, 0xFF };
        var req = new byte[9];
        req[0] = req[1] = req[2] = req[3] = 0xFF;
        req[4] = 0x56; // A2S_RULES
        challenge.CopyTo(req, 5);
        return req;
    }

    private static async Task<byte[]> ExchangeAsync(
        UdpClient udp, string ip, int port, byte[] request, CancellationToken ct)
    {
        // SendAsync is given no token here, so WaitAsync(ct) lets the timeout end the wait.
        await udp.SendAsync(request, request.Length, ip, port).WaitAsync(ct).ConfigureAwait(false);
        // Only the first datagram received is used.
        var result = await udp.ReceiveAsync(ct).ConfigureAwait(false);
        return result.Buffer;
    }

    /// <summary>
    /// Parses the rules payload as a little-endian ushort count, then that many pairs of
    /// null-terminated name and value byte strings.
    /// </summary>
    private static List<(byte[] Name, byte[] Value)> ParseRulesKv(byte[] data)
    {
        var list = new List<(byte[] Name, byte[] Value)>();
        int pos = 5; // past header(4) + type(1)
        // A reply too short to hold the count gives an empty list.
        if (pos + 2 > data.Length)
            return list;

        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
        pos += 2;

        // The loop stops at the declared count or at the end of the data, whichever comes first.
        for (int i = 0; i < count && pos < data.Length; i++)
        {
            int start = pos;
            while (pos < data.Length && data[pos] != 0)
                pos++;
            // A name with no terminator ends parsing, and that partial pair is dropped.
            if (pos >= data.Length)
                break;
            var name = data[start..pos];
            pos++;

            int vstart = pos;
            while (pos < data.Length && data[pos] != 0)
                pos++;
            if (pos > data.Length)
                break;
            var value = data[vstart..pos];
            // A value that runs to the end of the data without a terminator is still kept.
            if (pos < data.Length)
                pos++;

            list.Add((name, value));
        }

        return list;
    }

    /// <summary>
    /// Only rules whose name is exactly two bytes are used; that name is the chunk's index, and the
    /// values are mod-table chunks.
    /// </summary>
    public static RulesModList? DecodeDayzMods(IEnumerable<(byte[] Name, byte[] Value)> rules)
    {
        var parts = new List<(ushort Index, byte[] Data)>();
        foreach (var (name, value) in rules)
        {
            if (name.Length != 2)
                continue;
            // The index is read in the machine's byte order; on a little-endian machine, name
            // bytes 01 00 give index 1.
            ushort idx = BitConverter.ToUInt16(name, 0);
            parts.Add((idx, value));
        }

        if (parts.Count == 0)
            return null;

        // Chunks are put in index order before they are joined, so the order of the pairs does not
        // matter.
        parts.Sort((a, b) => a.Index.CompareTo(b.Index));
        var buffer = new List<byte>(parts.Sum(p => p.Data.Length));
        foreach (var p in parts)
            buffer.AddRange(p.Data);

        // Unescaping happens after the join, so an escape pair split across two chunks is still
        // decoded.
        return ParseModTable(Unescape(buffer.ToArray()));
    }

    /// <summary>
    /// Reverses the byte escaping: 01 01 becomes 01, 01 02 becomes 00, and 01 03 becomes FF. Any
    /// other byte, a 01 before some other byte, or a trailing 01 is copied unchanged.
    /// </summary>
    private static byte[] Unescape(byte[] input)
    {
        var output = new List<byte>(input.Length);
        for (int i = 0; i < input.Length; i++)
        {
            if (input[i] == 0x01 && i + 1 < input.Length)
            {
                byte next = input[i + 1];
                if (next == 0x01) { output.Add(0x01); i++; continue; }
                if (next == 0x02) { output.Add(0x00); i++; continue; }
                if (next == 0x03) { output.Add(0xFF); i++; continue; }
            }
            output.Add(input[i]);
        }

        return output.ToArray();
    }

    private static RulesModList? ParseModTable(byte[] data)
    {
        try
        {
            int pos = 0;
            if (pos >= data.Length) return null;
            // The first byte of the table is skipped.
            pos++;
            if (pos >= data.Length) return null;
            byte overflowFlags = data[pos++];

            if (pos + 2 > data.Length) return null;
            ushort fieldBitmask = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(pos));
            pos += 2;

            // Each set bit in the field bitmask adds four bytes to skip; for example, 0x0005 has
            // two set bits, so eight bytes are skipped.
            int bitCount = BitCount(fieldBitmask);
            for (int i = 0; i < bitCount; i++)
            {
                if (pos + 4 > data.Length) return null;
                pos += 4;
            }

            if (pos >= data.Length) return null;
            // The mod count is a single byte, so at most 255 entries are read.
            byte modCount = data[pos++];

            var entries = new List<ModEntry>(modCount);
            var seen = new HashSet<ulong>();

            for (int m = 0; m < modCount; m++)
            {
                if (pos + 4 > data.Length) break;
                // Each mod entry starts with four bytes that are skipped.
                pos += 4;

                if (pos >= data.Length) break;
                // Only the low four bits of this byte give the length of the id in bytes.
                int idLength = data[pos++] & 0x0F;
                if (idLength <= 0 || pos + idLength > data.Length) break;

                ulong wsId = 0;
                // The id is little-endian; for example, bytes 01 02 03 04 give 0x04030201.
                for (int k = 0; k < idLength; k++)
                    wsId |= (ulong)data[pos++] << (8 * k);

                if (pos >= data.Length) break;
                byte nameLength = data[pos++];
                // A truncated entry stops the loop, and the mods decoded so far are still
                // returned.
                if (pos + nameLength > data.Length) break;
                string modName = Encoding.UTF8.GetString(data, pos, nameLength);
                pos += nameLength;

                // Zero ids and repeated ids are skipped, but their bytes have already been
                // consumed.
                if (wsId != 0 && seen.Add(wsId))
                    entries.Add(new ModEntry(wsId, modName));
            }

            // An empty table yields null, so callers never get a result with zero mods.
            return entries.Count > 0
                ? new RulesModList(entries, overflowFlags)
                : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Counts set bits one at a time; for example, 0x0005 gives 2.
    /// </summary>
    private static int BitCount(ushort v)
    {
        int n = 0;
        while (v != 0)
        {
            n += v & 1;
            v >>= 1;
        }
        return n;
    }
}
