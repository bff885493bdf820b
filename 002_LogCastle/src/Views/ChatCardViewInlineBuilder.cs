using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using ColorConfigure.Controls;
using LogCastle.Models;
using LogCastle.Services;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views;

/// <summary>
/// Turns the inline descriptors of a message body into WPF inlines on the UI thread.
/// </summary>
public static class ChatCardViewInlineBuilder
{
    private const double MaxMediaWidth = 320;
    private const double MaxMediaHeight = 240;

    private static readonly FontFamily s_emojiFont = new("Segoe UI Emoji");

    /// <summary>The inline for one descriptor; null for text that is empty.</summary>
    public static Inline? BuildInline(InlineDescriptor d) => d.Kind switch
    {
        InlineKind.Text => BuildText(d),
        InlineKind.Emote => new Run(d.Text) { FontFamily = s_emojiFont, Foreground = BrushFromHex(d.ColorHex) },
        InlineKind.KeywordHit => new Run(d.Text)
        {
            Background = BrushFromHex(d.BackgroundHex),
            Foreground = BrushFromHex(d.ColorHex),
            FontWeight = FontWeights.SemiBold,
        },
        InlineKind.LineBreak => new LineBreak(),
        InlineKind.Url => BuildUrl(d.Text),
        // WPF cannot draw SVG, so an SVG stays a link that opens in the browser.
        InlineKind.Svg => BuildHyperlink(d.Text),
        InlineKind.Image => BuildImage(d.Text),
        InlineKind.Gif => BuildGif(d.Text),
        InlineKind.MediaPlayer => d.IsAudio
            ? new InlineUIContainer(AudioPlayerCard.Create(d.Text, FileNameOf(d.Text)))
            : BuildVideo(d.Text),
        _ => null,
    };

    /// <summary>
    /// The marker after a translated whisper; resting the pointer on it shows what the sender
    /// wrote before translation.
    /// </summary>
    public static UIElement BuildTranslationIcon(string originalBody, string userName)
    {
        var tip = new StackPanel { MaxWidth = 320 };
        tip.Children.Add(new TextBlock { Text = "Original from " + userName.TrimEnd(':').Trim(), FontWeight = FontWeights.SemiBold });
        tip.Children.Add(new TextBlock { Text = originalBody, TextWrapping = TextWrapping.Wrap });
        var icon = new PackIcon
        {
            Kind = PackIconKind.Translate,
            Width = 14,
            Height = 14,
            Opacity = 0.6,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = tip,
        };
        icon.SetResourceReference(Control.ForegroundProperty, "MaterialDesignBody");
        icon.ContextMenu = ChatRenderer.BuildTranslationMenu(originalBody, userName);
        return icon;
    }

    // Rainbow and radial text take their stops from the six rainbow colours of ColorConfigure.
    private static Inline? BuildText(InlineDescriptor d)
    {
        var stops = d.Rainbow || d.Radial ? RainbowStops() : null;
        var inlines = ChatMessageBuilder.Build(d.Text, d.ColorHex, null, d.Bold, false, d.Italic,
            d.Radial, d.Rainbow, stops, null, null).ToList();
        if (inlines.Count == 0) return null;
        if (inlines.Count == 1) return inlines[0];
        var span = new Span();
        span.Inlines.AddRange(inlines);
        return span;
    }

    // An unset or unparsable stop is transparent, which ChatMessageBuilder leaves out.
    private static List<Color> RainbowStops() =>
        Enumerable.Range(1, 6)
            .Select(i => ParseColor(App.Settings.GetColor($"RainbowGradient{i}")) ?? Colors.Transparent)
            .ToList();

    private static Hyperlink BuildHyperlink(string url)
    {
        var link = new Hyperlink(new Run(url));
        // A malformed address leaves the link without a target, so a click does nothing.
        try { link.NavigateUri = new Uri(url); }
        catch { }
        // A RichTextBox does not navigate by itself, so the link opens in the system browser.
        link.RequestNavigate += (_, e) =>
        {
            Open(e.Uri.AbsoluteUri);
            e.Handled = true;
        };
        return link;
    }

    /// <summary>
    /// A link whose tooltip becomes a preview of the page. The page is fetched the first time the
    /// pointer rests on the link, so reading chat downloads no page nobody looks at.
    /// </summary>
    private static Hyperlink BuildUrl(string url)
    {
        var link = BuildHyperlink(url);
        var tip = new ToolTip { Content = url };
        link.ToolTip = tip;
        var asked = false;
        link.ToolTipOpening += async (_, _) =>
        {
            if (asked) return;
            asked = true;
            var preview = await ChatRenderer.s_linkPreviews.Value.GetPreviewAsync(url);
            if (preview is not null) tip.Content = BuildPreview(preview);
        };
        return link;
    }

    private static FrameworkElement BuildPreview(LinkPreview preview)
    {
        var panel = new StackPanel { MaxWidth = 320 };
        if (preview.ImageUrl is not null)
        {
            try
            {
                panel.Children.Add(new Image
                {
                    Source = new BitmapImage(new Uri(preview.ImageUrl)),
                    MaxHeight = 160,
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 0, 0, 6),
                });
            }
            catch { }
        }
        panel.Children.Add(new TextBlock { Text = preview.Title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (preview.Description.Length > 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = preview.Description,
                TextWrapping = TextWrapping.Wrap,
                TextTrimming = TextTrimming.WordEllipsis,
                MaxHeight = 64,
                Opacity = 0.8,
            });
        }
        return panel;
    }

    // The picture downloads by itself once shown; a click opens the full picture in the browser.
    private static Inline BuildImage(string url)
    {
        var image = NewMediaImage(url);
        try { image.Source = new BitmapImage(new Uri(url)); }
        catch { return BuildHyperlink(url); }
        return new InlineUIContainer(image);
    }

    /// <summary>
    /// An animated GIF from its fetched bytes. Until they arrive, and when the download fails or
    /// is no GIF, the URL is shown as a still picture instead.
    /// </summary>
    private static Inline BuildGif(string url)
    {
        if (!App.State.GifBytesCache.TryGetValue(url, out var bytes) || bytes.Length == 0)
        {
            var still = BuildImage(url);
            if (still is InlineUIContainer { Child: Image image }) _ = AnimateWhenFetchedAsync(image, url);
            return still;
        }
        var animated = NewMediaImage(url);
        try { Animate(animated, bytes); }
        catch { return BuildImage(url); }
        return new InlineUIContainer(animated);
    }

    // The download runs while the window stays responsive; the still picture starts to play
    // once the bytes are here.
    private static async Task AnimateWhenFetchedAsync(Image image, string url)
    {
        if (await InlineDescriptorBuilder.PrefetchGifBytesAsync(url, App.State) is not { } bytes) return;
        try { Animate(image, bytes); }
        catch { }
    }

    private static Image NewMediaImage(string url)
    {
        var image = new Image
        {
            MaxWidth = MaxMediaWidth,
            MaxHeight = MaxMediaHeight,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            Cursor = Cursors.Hand,
            ToolTip = url,
        };
        image.MouseLeftButtonUp += (_, _) => Open(url);
        return image;
    }

    /// <summary>
    /// Plays the GIF by swapping the image source frame by frame. GIF frames may cover only part of
    /// the picture and say what to do with the picture afterwards (the disposal), so each frame is
    /// painted over the picture left by the frames before it. The frames are painted at most at the
    /// shown size, which bounds the memory a long GIF takes.
    /// </summary>
    private static void Animate(Image image, byte[] bytes)
    {
        var decoder = new GifBitmapDecoder(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        var first = decoder.Frames[0];
        if (decoder.Frames.Count == 1)
        {
            image.Source = first;
            return;
        }

        double width = Query(decoder.Metadata as BitmapMetadata, "/logscrdesc/Width");
        double height = Query(decoder.Metadata as BitmapMetadata, "/logscrdesc/Height");
        if (width <= 0 || height <= 0) (width, height) = (first.PixelWidth, first.PixelHeight);
        var scale = Math.Min(1, Math.Min(MaxMediaWidth / width, MaxMediaHeight / height));
        var full = new Rect(0, 0, width, height);

        var animation = new ObjectAnimationUsingKeyFrames { RepeatBehavior = RepeatBehavior.Forever };
        var elapsed = TimeSpan.Zero;
        // The picture so far, kept at the shown size: drawn into the full-size rectangle under the
        // scale transform, it lands on the same pixels again.
        BitmapSource? canvas = null;
        Rect? cleared = null;
        foreach (var frame in decoder.Frames)
        {
            var meta = frame.Metadata as BitmapMetadata;
            var area = new Rect(Query(meta, "/imgdesc/Left"), Query(meta, "/imgdesc/Top"), frame.PixelWidth, frame.PixelHeight);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                dc.PushTransform(new ScaleTransform(scale, scale));
                if (canvas is not null)
                {
                    if (cleared is Rect gone)
                        dc.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude, new RectangleGeometry(full), new RectangleGeometry(gone)));
                    dc.DrawImage(canvas, full);
                    if (cleared is not null) dc.Pop();
                }
                dc.DrawImage(frame, area);
                dc.Pop();
            }
            var shown = new RenderTargetBitmap((int)Math.Ceiling(width * scale), (int)Math.Ceiling(height * scale), 96, 96, PixelFormats.Pbgra32);
            shown.Render(visual);
            shown.Freeze();
            animation.KeyFrames.Add(new DiscreteObjectKeyFrame(shown, KeyTime.FromTimeSpan(elapsed)));

            // The delay is in hundredths of a second; browsers show 0 or 1 as 100 ms, and so does this.
            var delay = Query(meta, "/grctlext/Delay");
            elapsed += TimeSpan.FromMilliseconds(delay <= 1 ? 100 : delay * 10);

            // Disposal 2 clears the frame's area for the next frame, 3 puts back the picture from
            // before this frame (so canvas and cleared stay), anything else keeps the frame.
            switch (Query(meta, "/grctlext/Disposal"))
            {
                case 2: canvas = shown; cleared = area; break;
                case 3: break;
                default: canvas = shown; cleared = null; break;
            }
        }
        animation.Duration = elapsed;
        image.Source = (ImageSource)animation.KeyFrames[0].Value;
        image.BeginAnimation(Image.SourceProperty, animation);
    }

    private static int Query(BitmapMetadata? meta, string query)
    {
        try { return meta?.GetQuery(query) is { } value ? Convert.ToInt32(value) : 0; }
        catch { return 0; }
    }

    /// <summary>
    /// A video shows its first picture and plays or pauses on a click. The link above it stays, so
    /// a format WPF cannot play (such as WebM) is still one click from the browser.
    /// </summary>
    private static Inline BuildVideo(string url)
    {
        Uri uri;
        try { uri = new Uri(url); }
        catch { return BuildHyperlink(url); }

        var player = new MediaElement
        {
            Source = uri,
            LoadedBehavior = MediaState.Manual,
            UnloadedBehavior = MediaState.Close,
            ScrubbingEnabled = true,
            MaxWidth = MaxMediaWidth,
            MaxHeight = MaxMediaHeight,
            Stretch = Stretch.Uniform,
            Cursor = Cursors.Hand,
        };
        var playing = false;
        // Pausing opens the file and, with scrubbing on, draws its first picture.
        player.Loaded += (_, _) => { player.Pause(); playing = false; };
        player.MouseLeftButtonUp += (_, _) =>
        {
            if (playing) player.Pause();
            else player.Play();
            playing = !playing;
        };
        player.MediaEnded += (_, _) => { player.Stop(); playing = false; };
        player.MediaFailed += (_, _) => player.Visibility = Visibility.Collapsed;

        var span = new Span();
        span.Inlines.Add(BuildHyperlink(url));
        span.Inlines.Add(new LineBreak());
        span.Inlines.Add(new InlineUIContainer(player));
        return span;
    }

    private static string FileNameOf(string url)
    {
        try { return Uri.UnescapeDataString(Path.GetFileName(new Uri(url).AbsolutePath)); }
        catch { return url; }
    }

    private static void Open(string url)
    {
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch { }
    }

    private static Color? ParseColor(string? hex)
    {
        if (string.IsNullOrWhiteSpace(hex)) return null;
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return null; }
    }

    // Null (so the inline keeps the inherited colour) when the colour is unset or unparsable.
    private static Brush? BrushFromHex(string hex) =>
        ParseColor(hex) is Color c ? new SolidColorBrush(c) : null;
}
