namespace LogCastle.Models;

/// <summary>
/// What one piece of a message body becomes on screen.
/// </summary>
public enum InlineKind
{
    Text,
    Emote,
    KeywordHit,
    LineBreak,
    Url,
    Image,
    Gif,
    Svg,
    MediaPlayer,
}

/// <summary>
/// A WPF-free description of one inline. InlineDescriptorBuilder makes these on the parse thread,
/// and the UI thread turns them into real inlines through ChatCardViewInlineBuilder.
/// </summary>
public sealed class InlineDescriptor
{
    private static readonly string[] s_audioExtensions = { ".mp3", ".ogg", ".wav" };

    public InlineKind Kind { get; private init; }

    /// <summary>The visible text; for the link kinds it is the URL itself.</summary>
    public string Text { get; private init; } = "";

    public string ColorHex { get; private init; } = "";
    public string BackgroundHex { get; private init; } = "";
    public bool Bold { get; private init; }
    public bool Italic { get; private init; }
    public bool Rainbow { get; private init; }
    public bool Radial { get; private init; }

    /// <summary>The lower-case file extension of a media link, with its dot (".mp3").</summary>
    public string Extension { get; private init; } = "";

    /// <summary>Audio files get the audio card; every other media file gets the video player.</summary>
    public bool IsAudio => Kind == InlineKind.MediaPlayer && s_audioExtensions.Contains(Extension);

    private InlineDescriptor() { }

    public static InlineDescriptor CreateText(string text, string colorHex, bool bold, bool italic,
        bool rainbow, bool radial) =>
        new() { Kind = InlineKind.Text, Text = text, ColorHex = colorHex, Bold = bold, Italic = italic, Rainbow = rainbow, Radial = radial };

    /// <summary>The text is the emoji itself; the colour is the text colour around it.</summary>
    public static InlineDescriptor CreateEmote(string text, string colorHex) =>
        new() { Kind = InlineKind.Emote, Text = text, ColorHex = colorHex };

    public static InlineDescriptor CreateKeywordHit(string text, string bgHex, string fgHex) =>
        new() { Kind = InlineKind.KeywordHit, Text = text, BackgroundHex = bgHex, ColorHex = fgHex };

    public static InlineDescriptor CreateLineBreak() => new() { Kind = InlineKind.LineBreak };

    public static InlineDescriptor CreateUrl(string url) => new() { Kind = InlineKind.Url, Text = url };

    public static InlineDescriptor CreateImage(string url) => new() { Kind = InlineKind.Image, Text = url };

    public static InlineDescriptor CreateGif(string url) => new() { Kind = InlineKind.Gif, Text = url };

    public static InlineDescriptor CreateSvg(string url) => new() { Kind = InlineKind.Svg, Text = url };

    public static InlineDescriptor CreateMediaPlayer(string url, string ext) =>
        new() { Kind = InlineKind.MediaPlayer, Text = url, Extension = ext.ToLowerInvariant() };
}
