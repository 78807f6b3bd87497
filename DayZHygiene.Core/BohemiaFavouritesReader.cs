/*
 * Turns the Server entries of a favourites XML file into active server entries. Each entry takes
 * its host and port from the connection endpoint or, failing that, the query endpoint, and entries
 * where neither parses are dropped.
 */
using System.Text;
using System.Xml.Linq;

namespace DayZHygiene.Core;

public static class BohemiaFavouritesReader
{
    /// <summary>Vanilla <c>DayZ_Favourites.xml</c> often uses Windows-1252 (e.g. ™).</summary>
    public static List<ActiveServerEntry> Read(string favouriteServersXmlPath)
    {
        // Without this provider, GetEncoding(1252) is not available on .NET Core and would throw.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var list = new List<ActiveServerEntry>();
        using var fs = File.OpenRead(favouriteServersXmlPath);
        // A byte order mark, if present, overrides the 1252 default.
        using var reader = new StreamReader(fs, Encoding.GetEncoding(1252), detectEncodingFromByteOrderMarks: true);
        var doc = XDocument.Load(reader);
        foreach (var el in doc.Descendants("Server"))
        {
            var name = (string?)el.Attribute("Name") ?? "Favourite";
            string? connectionEp = (string?)el.Attribute("ConnectionEndPoint");
            string? queryEp = (string?)el.Attribute("QueryEndPoint");
            // The connection endpoint is preferred; the query endpoint is only a fallback.
            var hp = ParseHostPort(connectionEp) ?? ParseHostPort(queryEp);
            if (hp is null)
            {
                continue;
            }

            list.Add(new ActiveServerEntry
            {
                Ip = hp.Value.Host,
                Port = hp.Value.Port,
                Name = name,
                IsActive = true,
                Source = "bohemia-favourites",
            });
        }

        return list;
    }

    internal static (string Host, int Port)? ParseHostPort(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var parts = value.Split(':');
        if (parts.Length < 2)
        {
            return null;
        }

        if (!int.TryParse(parts[^1], out var port))
        {
            return null;
        }

        var host = string.Join(':', parts.Take(parts.Length - 1));
        return (host, port);
    }
}
