// Stand-in for the plug-in's backend: the HTTP routes the plug-in reads (/api/ranks,
// /api/badges, /api/credits, their pictures, /players/<id>). Pictures are plain PNGs made here.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace LCF.Server;

public partial class LcfServer
{
    void ServeHttp(HttpRequestEventArgs e)
    {
        var res = e.Response;
        string path = e.Request.Url.AbsolutePath.TrimEnd('/');
        int size = int.TryParse(e.Request.QueryString["size"], out int n) ? Math.Max(8, Math.Min(512, n)) : 64;
        string[] parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        byte[]? body = null;
        string type = "application/json";
        lock (_sync)
        {
            if (path == "/api/ranks")
            {
                var ladder = Ladder();
                body = Json(new
                {
                    // top: the share of ranked players at this rank or above (a hair less per step
                    // up, so the order stays strict where shares are equal).
                    ranks = Ranks.Select((r, i) => new
                    {
                        id = r.Id, name = r.Name, png = $"/api/ranks/{r.Id}.png?v=1",
                        top = (ladder.Count == 0 ? 100.0 : 100.0 * ladder.Count(p => p.Tr >= r.From) / ladder.Count) - 0.001 * i,
                    }),
                    hidden_rating = new { id = "unknown", png = "/api/ranks/unknown.png?v=1" },
                });
            }
            else if (parts.Length == 3 && parts[0] == "api" && parts[1] == "ranks" && parts[2].EndsWith(".png"))
            {
                string id = parts[2].Substring(0, parts[2].Length - 4);
                if (id == "unknown" || Ranks.Any(r => r.Id == id)) { body = Png(size, id); type = "image/png"; }
            }
            else if (path == "/api/badges")
                body = Json(new
                {
                    badges = Badges.Select(b => new { id = b.Id, name = b.Name, description = b.Description, image = $"/api/badges/{b.Id}/image?v=1" }),
                });
            else if (parts.Length == 4 && parts[0] == "api" && parts[1] == "badges" && (parts[3] == "image" || parts[3] == "image.png")
                     && long.TryParse(parts[2], out long badge) && Badges.Any(b => b.Id == badge))
            {
                body = Png(size, "badge" + badge);
                type = "image/png";
            }
            else if (path == "/api/credits")
            {
                // Developers by their badge, beta testers by theirs, named as last seen.
                var seen = Players.Values.Where(p => !p.Bot).ToList();
                body = Json(new
                {
                    developers = seen.Where(p => Owns(p, 1)).Select(p => p.Name),
                    beta_testers = seen.Where(p => Owns(p, 3)).Select(p => p.Name),
                });
            }
            else if (parts.Length == 2 && parts[0] == "players" && Players.TryGetValue(parts[1], out var who))
            {
                string name = WebUtility(who.Name);
                body = Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><title>{name}</title></head><body><h1>{name}</h1>" +
                    $"<p>{who.Tr:0.00} TR - {who.Wins} / {who.Games} won</p></body></html>");
                type = "text/html; charset=utf-8";
            }
        }
        if (body == null)
        {
            res.StatusCode = 404;
            body = Encoding.UTF8.GetBytes("{\"error\":\"not found\"}");
        }
        res.ContentType = type;
        res.WriteContent(body);
    }

    static string WebUtility(string s) => System.Net.WebUtility.HtmlEncode(s);

    static byte[] Json(object o) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(o));

    /// <summary>A square PNG of one flat colour drawn from the key.</summary>
    internal static byte[] Png(int size, string key)
    {
        uint h = 2166136261;
        foreach (char c in key) h = (h ^ c) * 16777619;
        byte r = (byte)(64 + h % 192), g = (byte)(64 + (h >> 8) % 192), b = (byte)(64 + (h >> 16) % 192);
        var raw = new byte[size * (size * 4 + 1)];
        for (int y = 0; y < size; y++)
        {
            int row = y * (size * 4 + 1);
            raw[row] = 0;
            for (int x = 0; x < size; x++)
            {
                int i = row + 1 + x * 4;
                raw[i] = r; raw[i + 1] = g; raw[i + 2] = b; raw[i + 3] = 255;
            }
        }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, (uint)size);
        BigEndian(ihdr, 4, (uint)size);
        ihdr[8] = 8; ihdr[9] = 6; // 8 bits, RGBA
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", Zlib(raw));
        Chunk(png, "IEND", new byte[0]);
        return png.ToArray();
    }

    static byte[] Zlib(byte[] data)
    {
        var o = new MemoryStream();
        o.WriteByte(0x78); o.WriteByte(0x9c);
        using (var d = new DeflateStream(o, CompressionLevel.Optimal, true)) d.Write(data, 0, data.Length);
        uint a = 1, b = 0;
        foreach (byte x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
        var adler = new byte[4];
        BigEndian(adler, 0, (b << 16) | a);
        o.Write(adler, 0, 4);
        return o.ToArray();
    }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BigEndian(head, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head, 0, 8);
        s.Write(data, 0, data.Length);
        uint crc = 0xffffffff;
        foreach (byte x in head.Skip(4).Concat(data))
        {
            crc ^= x;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xedb88320 ^ (crc >> 1) : crc >> 1;
        }
        var tail = new byte[4];
        BigEndian(tail, 0, ~crc);
        s.Write(tail, 0, 4);
    }

    static void BigEndian(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }
}
