// Stands in for the product's web server, which is not available here: the GIF search endpoint
// behind LogCastle's GifService and the version files that its UpdateService reads. It listens on
// localhost only. Usage: WebServer [port] [version]; the defaults are 8080 and 2.0.0.
using System.Net;
using System.Text;
using System.Text.Json;

namespace WebServerStandIn;

public static class WebServer
{
    private sealed record Gif(string Name, byte Red, byte Green, byte Blue, string[] Tags);

    // A small fixed set; each image is a solid block of the entry's colour, made on request.
    private static readonly Gif[] s_gifs =
    [
        new("cat-wave", 0xE5, 0x73, 0x73, ["cat", "hello", "wave"]),
        new("dog-dance", 0xFF, 0xB7, 0x4D, ["dog", "dance", "happy"]),
        new("cat-sleep", 0x90, 0xA4, 0xAE, ["cat", "sleep"]),
        new("party-time", 0xBA, 0x68, 0xC8, ["party", "dance", "happy"]),
        new("thumbs-up", 0x81, 0xC7, 0x84, ["yes", "thanks"]),
        new("goodbye-wave", 0x64, 0xB5, 0xF6, ["bye", "wave"]),
    ];

    private static string s_baseUrl = "";
    private static string s_version = "";

    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
        s_version = args.Length > 1 ? args[1] : "2.0.0";
        s_baseUrl = $"http://localhost:{port}";
        // A client that goes away before its answer is written must not stop the server.
        using var listener = new HttpListener { IgnoreWriteExceptions = true };
        listener.Prefixes.Add($"{s_baseUrl}/");
        listener.Start();
        Console.WriteLine($"Web server stand-in on {s_baseUrl}/, serving version {s_version}.");
        while (true)
        {
            var context = listener.GetContext();
            Answer(context, context.Request.Url?.AbsolutePath ?? "");
        }
    }

    private static void Answer(HttpListenerContext context, string path)
    {
        var gif = Array.Find(s_gifs, g => path == ImagePath(g, tiny: false) || path == ImagePath(g, tiny: true));
        if (path == "/logcastle/klipy.php")
        {
            // As the real endpoint does, no query string means the category list.
            var query = context.Request.QueryString["query"];
            Send(context, 200, "application/json", query == null ? CategoriesJson() : SearchJson(query));
        }
        else if (path is "/logcastle/version.txt" or "/logcastle/version-beta.txt")
        {
            Send(context, 200, "text/plain", Encoding.UTF8.GetBytes(s_version));
        }
        else if (gif != null)
        {
            Send(context, 200, "image/gif", SolidGif(path == ImagePath(gif, tiny: true) ? 32 : 96, gif));
        }
        else
        {
            Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found."));
        }
    }

    private static byte[] CategoriesJson()
    {
        // One category per tag, shown by the first GIF that carries it.
        var tags = new List<object>();
        foreach (var tag in s_gifs.SelectMany(g => g.Tags).Distinct())
        {
            var gif = s_gifs.First(g => g.Tags.Contains(tag));
            tags.Add(new { image = s_baseUrl + ImagePath(gif, tiny: true), searchterm = tag });
        }
        return JsonSerializer.SerializeToUtf8Bytes(new { tags });
    }

    private static byte[] SearchJson(string query)
    {
        // A GIF matches when every word of the query begins one of its tags, so a half-typed word
        // already finds it and an unknown word finds nothing.
        var words = query.Split([' ', ',', '.', '-', '+'], StringSplitOptions.RemoveEmptyEntries);
        var results = new List<object>();
        foreach (var gif in s_gifs)
        {
            if (words.Length > 0 && words.All(w => BeginsATag(gif, w)))
            {
                // LogCastle downloads the images itself, so the URLs are absolute on this server.
                var tiny = new { url = s_baseUrl + ImagePath(gif, tiny: true) };
                var full = new { url = s_baseUrl + ImagePath(gif, tiny: false) };
                results.Add(new { media_formats = new { tinygif = tiny, gif = full } });
            }
        }
        return JsonSerializer.SerializeToUtf8Bytes(new { results });
    }

    private static bool BeginsATag(Gif gif, string word)
    {
        return gif.Tags.Any(t => t.StartsWith(word, StringComparison.OrdinalIgnoreCase));
    }

    private static string ImagePath(Gif gif, bool tiny)
    {
        return tiny ? $"/gifs/tiny/{gif.Name}.gif" : $"/gifs/{gif.Name}.gif";
    }

    private static void Send(HttpListenerContext context, int status, string contentType, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
        context.Response.Close();
    }

    /// <summary>
    /// A square GIF89a of one colour (colour index 0), of an even size. The LZW data sends a clear
    /// code before every two pixels, so the decoder's table never grows past 3-bit codes.
    /// </summary>
    private static byte[] SolidGif(int size, Gif gif)
    {
        byte low = (byte)size, high = (byte)(size >> 8);
        var bytes = new List<byte>(Encoding.ASCII.GetBytes("GIF89a"));
        // The logical screen with a global table of two colours, then the image descriptor at 0,0
        // without a local table, then the LZW minimum code size 2 (clear code 4, end code 5).
        bytes.AddRange([low, high, low, high, 0x80, 0, 0, gif.Red, gif.Green, gif.Blue, 0, 0, 0]);
        bytes.AddRange([0x2C, 0, 0, 0, 0, low, high, low, high, 0, 2]);
        var codes = new List<int>();
        for (var pair = 0; pair < size * size / 2; pair++)
        {
            codes.AddRange([4, 0, 0]);
        }
        codes.Add(5);
        var data = new byte[(codes.Count * 3 + 7) / 8];
        for (var i = 0; i < codes.Count; i++)
        {
            // Codes are packed from the lowest bit up; a 3-bit code may run into the next byte.
            var bit = i * 3;
            data[bit / 8] |= (byte)(codes[i] << (bit % 8));
            if (bit % 8 > 5)
            {
                data[bit / 8 + 1] |= (byte)(codes[i] >> (8 - bit % 8));
            }
        }
        // The LZW data goes in sub-blocks of at most 255 bytes, ended by an empty one.
        foreach (var block in data.Chunk(255))
        {
            bytes.Add((byte)block.Length);
            bytes.AddRange(block);
        }
        bytes.AddRange([0, 0x3B]);
        return bytes.ToArray();
    }
}
