namespace LogCastle.Services;

/// <summary>One GIF search hit: a small preview for the picker tile and the full GIF to share.</summary>
public sealed record GifResult(string TinyUrl, string FullUrl);

/// <summary>One GIF category tile: its preview image and the search term it runs.</summary>
public sealed record GifCategory(string Image, string SearchTerm);
