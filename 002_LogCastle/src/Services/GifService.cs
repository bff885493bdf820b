/*
 * Fetches GIF search results and browse categories as JSON from a klipy.php endpoint on the
 * configured web server. Both methods share the same base address, differing only in whether a
 * query string is sent. Each parses the reply into small result records, skips entries missing
 * required fields, and swallows every error.
 */
using System.Net.Http;
using System.Text.Json;

namespace LogCastle.Services;

public static class GifService
{
    // Read on each call, so the web server address in the settings applies without a restart.
    private static string BaseUrl => $"{App.Settings.Config.WebServerUrl.TrimEnd('/')}/logcastle/klipy.php";

    public static async Task<List<GifResult>> SearchAsync(string query)
    {
        var results = new List<GifResult>();
        try
        {
            // The query is percent-escaped, so "cat dance" is sent as "cat%20dance".
            var url = $"{BaseUrl}?query={Uri.EscapeDataString(query)}";
            var json = await App.Http.GetStringAsync(url);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("results", out var items))
            {
                foreach (var item in items.EnumerateArray())
                {
                    // The preview comes from media_formats.tinygif.url and the full-size link from
                    // media_formats.gif.url; a missing level yields "".
                    var tiny = item.TryGetProperty("media_formats", out var mf) && mf.TryGetProperty("tinygif", out var tg) && tg.TryGetProperty("url", out var tu) ? tu.GetString() ?? "" : "";
                    var full = item.TryGetProperty("media_formats", out var mf2) && mf2.TryGetProperty("gif", out var g) && g.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "";
                    // Only items with a preview are kept; the full URL may still be empty.
                    if (!string.IsNullOrEmpty(tiny))
                        results.Add(new GifResult(tiny, full));
                }
            }
        }
        catch { }
        // On a network or JSON failure this returns whatever was collected before it, possibly
        // empty.
        return results;
    }

    public static async Task<List<GifCategory>> FetchCategoriesAsync()
    {
        var results = new List<GifCategory>();
        try
        {
            // Calling the endpoint without a query returns the category list under "tags".
            var json = await App.Http.GetStringAsync(BaseUrl);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.TryGetProperty("tags", out var tags))
            {
                foreach (var tag in tags.EnumerateArray())
                {
                    var image = tag.TryGetProperty("image", out var im) ? im.GetString() ?? "" : "";
                    var search = tag.TryGetProperty("searchterm", out var se) ? se.GetString() ?? "" : "";
                    // A tag needs both an image and a search term, or it is skipped.
                    if (!string.IsNullOrEmpty(image) && !string.IsNullOrEmpty(search))
                        results.Add(new GifCategory(image, search));
                }
            }
        }
        catch { }
        return results;
    }
}
