using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using HtmlAgilityPack;

namespace LogCastle.Services;

/// <summary>The title, description and og:image of a web page, for the preview of a link.</summary>
public sealed record LinkPreview(string Title, string Description, string? ImageUrl);

/// <summary>
/// Reads a page's preview data. Each URL is fetched once per run: the cache keeps the task, so
/// cards showing the same link share one download, and a page without a preview is not retried.
/// </summary>
public sealed class LinkPreviewService
{
    private static readonly ConcurrentDictionary<string, Task<LinkPreview?>> s_cache = new();
    private readonly HttpClient _http;

    public LinkPreviewService(HttpClient http) => _http = http;

    /// <summary>The page's preview, or null when the page can't be read, isn't HTML or has no title.</summary>
    public Task<LinkPreview?> GetPreviewAsync(string url) => s_cache.GetOrAdd(url, FetchAsync);

    private async Task<LinkPreview?> FetchAsync(string url)
    {
        try
        {
            // Headers first, so a link to a large file is dropped before its body downloads.
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "text/html") return null;
            var doc = new HtmlDocument();
            doc.LoadHtml(await response.Content.ReadAsStringAsync().ConfigureAwait(false));

            string? Meta(string key) =>
                doc.DocumentNode.SelectSingleNode($"//meta[@property='{key}' or @name='{key}']")?.Attributes["content"]?.Value;
            string Clean(string? text) => WebUtility.HtmlDecode(text ?? "").Trim();

            var title = Clean(Meta("og:title") ?? doc.DocumentNode.SelectSingleNode("//title")?.InnerText);
            if (title.Length == 0) return null;
            var description = Clean(Meta("og:description") ?? Meta("description"));
            // og:image may be relative to the page.
            var image = Meta("og:image");
            var imageUrl = Uri.TryCreate(new Uri(url), image, out var abs) ? abs.AbsoluteUri : null;
            return new LinkPreview(title, description, imageUrl);
        }
        catch
        {
            return null;
        }
    }
}
