/*
 * Builds an in-memory index of server rows from a JSON server list, so a favourite's ip and port
 * can be matched to its name, map, player counts, password flag and mod list. Load parses each row
 * once and files it under its query port, its game port and an IP bucket, and Upsert adds later
 * rows the same way. Resolve looks up an exact ip:port, BestByIp picks one row for an IP, and
 * AllServers lists each row once.
 */
using System.Text.Json;

namespace DayZHygiene.Core;

/// <summary>
/// Enrich favourites from <c>dayz-servers.json</c> (live master cache). Join port is often <c>gamePort</c>, not the query port.
/// </summary>
public sealed class DayzServersCacheIndex
{
    /// <summary>
    /// Keys are "ip:port", and one ServerInfo can sit under two keys, its query port and its game
    /// port, so either port finds it.
    /// </summary>
    private readonly Dictionary<string, ServerInfo> _byEndpoint = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<ServerInfo>> _byIp = new(StringComparer.OrdinalIgnoreCase);

    public IReadOnlyDictionary<string, ServerInfo> ByEndpoint => _byEndpoint;

    /// <summary>
    /// Deduplicates by the query endpoint because the same row can also appear under its game-port
    /// key.
    /// </summary>
    public IEnumerable<ServerInfo> AllServers =>
        _byEndpoint.Values.DistinctBy(s => $"{s.Endpoint.Ip}:{s.Endpoint.Port}");

    public static DayzServersCacheIndex Load(string dayzServersJsonPath)
    {
        var index = new DayzServersCacheIndex();
        using var doc = JsonDocument.Parse(File.ReadAllBytes(dayzServersJsonPath));
        // If no server array is found, the index stays empty rather than failing.
        if (!DzsaServerListFetch.TryGetServerArray(doc.RootElement, out var arr))
        {
            return index;
        }

        foreach (var el in arr.EnumerateArray())
        {
            if (!el.TryGetProperty("endpoint", out var ep))
            {
                continue;
            }

            var ip = ep.TryGetProperty("ip", out var ipEl) ? ipEl.GetString() : null;
            var queryPort = ep.TryGetProperty("port", out var portEl) ? portEl.GetInt32() : 0;
            // Rows without an ip or a positive query port are skipped, since they could not be
            // keyed.
            if (string.IsNullOrWhiteSpace(ip) || queryPort <= 0)
            {
                continue;
            }

            int? gamePort = null;
            if (el.TryGetProperty("gamePort", out var gpEl) && gpEl.ValueKind == JsonValueKind.Number)
            {
                gamePort = gpEl.GetInt32();
            }

            var name = el.TryGetProperty("name", out var nEl) ? nEl.GetString() ?? "" : "";
            var map = el.TryGetProperty("map", out var mEl) ? mEl.GetString() ?? "" : "";
            var shard = el.TryGetProperty("shard", out var shEl) ? shEl.GetString() : null;
            int? players = null;
            if (el.TryGetProperty("players", out var plEl) && plEl.ValueKind == JsonValueKind.Number)
            {
                players = plEl.GetInt32();
            }

            int? maxPlayers = null;
            if (el.TryGetProperty("maxPlayers", out var mpEl) && mpEl.ValueKind == JsonValueKind.Number)
            {
                maxPlayers = mpEl.GetInt32();
            }

            // Only the first of the three property names present is read; if it holds anything but
            // true or false, the flag stays null and the other names are not checked.
            bool? pwd = null;
            if (el.TryGetProperty("password", out var pwdEl))
            {
                pwd = pwdEl.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }
            else if (el.TryGetProperty("isPassword", out var isPwdEl))
            {
                pwd = isPwdEl.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }
            else if (el.TryGetProperty("passwordProtected", out var ppEl))
            {
                pwd = ppEl.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => null,
                };
            }

            var modIds = new List<ulong>();
            var seenMods = new HashSet<ulong>();
            var modNames = new Dictionary<ulong, string>();
            // Set whenever a mods array exists, even an empty one, so a server with no mods can be
            // told apart from one whose mods were not listed.
            var modListKnown = false;
            if (el.TryGetProperty("mods", out var modsEl) && modsEl.ValueKind == JsonValueKind.Array)
            {
                modListKnown = true;
                foreach (var modEl in modsEl.EnumerateArray())
                {
                    if (!modEl.TryGetProperty("steamWorkshopId", out var wkEl) || wkEl.ValueKind != JsonValueKind.Number)
                    {
                        continue;
                    }

                    // Zero ids and repeats are dropped; the first occurrence keeps its place in
                    // the order.
                    if (!wkEl.TryGetUInt64(out var wid) || wid == 0 || !seenMods.Add(wid))
                    {
                        continue;
                    }

                    modIds.Add(wid);
                    if (modEl.TryGetProperty("name", out var modNameEl))
                    {
                        var modName = modNameEl.GetString();
                        if (!string.IsNullOrWhiteSpace(modName))
                        {
                            modNames[wid] = modName;
                        }
                    }
                }
            }

            var info = new ServerInfo
            {
                Endpoint = new EndpointKey(ip!, queryPort),
                Name = name,
                Map = map,
                GamePort = gamePort,
                Players = players,
                MaxPlayers = maxPlayers,
                PasswordProtected = pwd,
                Shard = shard,
                ModIds = modIds,
                ModNames = modNames,
                ModListKnown = modListKnown,
                Source = "dayz-servers-cache",
            };

            index._byEndpoint[$"{ip}:{queryPort}"] = info;
            // Example: query port 27016 with gamePort 2302 gives keys "ip:27016" and "ip:2302" for
            // the same row; a later row with an equal key overwrites it.
            if (gamePort is > 0 && gamePort != queryPort)
            {
                index._byEndpoint[$"{ip}:{gamePort.Value}"] = info;
            }

            if (!index._byIp.TryGetValue(ip!, out var bucket))
            {
                bucket = new List<ServerInfo>();
                index._byIp[ip!] = bucket;
            }

            // Load appends without removing older rows for the same ports, unlike Upsert.
            bucket.Add(info);
        }

        return index;
    }

    public ServerInfo? Resolve(string ip, int port)
    {
        return _byEndpoint.TryGetValue($"{ip}:{port}", out var info) ? info : null;
    }

    /// <summary>
    /// Register a resolved master-list row under query and game ports so later favourites can match bisServerBrowser
    /// connection endpoints that use <c>gamePort</c> instead of the Steam query port.
    /// </summary>
    public void Upsert(ServerInfo info)
    {
        var ip = info.Endpoint.Ip;
        var queryPort = info.Endpoint.Port;
        if (string.IsNullOrWhiteSpace(ip) || queryPort <= 0)
        {
            return;
        }

        _byEndpoint[$"{ip}:{queryPort}"] = info;
        if (info.GamePort is > 0 && info.GamePort != queryPort)
        {
            _byEndpoint[$"{ip}:{info.GamePort.Value}"] = info;
        }

        if (!_byIp.TryGetValue(ip, out var bucket))
        {
            bucket = new List<ServerInfo>();
            _byIp[ip] = bucket;
        }

        // Drops rows in the bucket that share a port with the new one: the same query port, a
        // query port equal to the new game port, or a game port equal to the new query port.
        bucket.RemoveAll(s =>
            s.Endpoint.Port == queryPort ||
            (info.GamePort.HasValue && s.Endpoint.Port == info.GamePort.Value) ||
            (s.GamePort.HasValue && s.GamePort.Value == queryPort));
        bucket.Add(info);
    }

    /// <summary>
    /// Picks the row with the most players, treating unknown counts as -1 so they rank below an
    /// empty server; ties go to the name that comes first in case-insensitive order. Example:
    /// counts 12, null and 12 with names "b", "c" and "A" yield "A".
    /// </summary>
    public ServerInfo? BestByIp(string ip)
    {
        if (!_byIp.TryGetValue(ip, out var bucket) || bucket.Count == 0)
        {
            return null;
        }

        return bucket
            .OrderByDescending(s => s.Players ?? -1)
            .ThenBy(s => s.Name, StringComparer.OrdinalIgnoreCase)
            .First();
    }
}
