using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ColorConfigure.Controls;

namespace LogCastle.Services;

/// <summary>
/// The enter/leave/sign-off pills of the chat pane, drawn by ColorConfigure's CardBuilder so that
/// they look like the pills in its preview. A burst pill gathers the names of several people who
/// did the same thing within the burst window and grows as more arrive.
/// </summary>
public static class BurstPillService
{
    private const string BurstIcon = "AccountMultiple";

    // Past this many names the pill shows a count, and its tooltip lists everyone.
    private const int ShownNames = 3;

    private sealed class Burst
    {
        public required List<string> Names { get; init; }
        public required string Verb { get; init; }
        public required string ColorHex { get; init; }
        public string Time { get; set; } = "";
    }

    // What each burst pill shows, so a name can be added later; held weakly, so a pill that left
    // the list is not kept alive.
    private static readonly ConditionalWeakTable<FrameworkElement, Burst> s_bursts = new();

    public static FrameworkElement CreateEventPill(string text, string iconKindName, string colorHex, string time, bool animate)
    {
        // CardBuilder writes "name verb"; with no name the whole text stands as the verb.
        var pill = CardBuilder.BuildEventPill(text, "", iconKindName, colorHex, time);
        pill.Tag = $"{time}  {text}";
        if (animate) SlideIn(pill);
        return pill;
    }

    public static FrameworkElement CreateBurstPill(List<string> names, string verb, string colorHex, string time, bool animate)
    {
        var burst = new Burst { Names = new List<string>(names), Verb = verb, ColorHex = colorHex };
        var pill = new Border();
        s_bursts.Add(pill, burst);
        Refill(pill, burst, time);
        if (animate) SlideIn(pill);
        return pill;
    }

    /// <summary>
    /// Adds a name to a pill made by CreateBurstPill and moves its time on; any other element is
    /// left as it is.
    /// </summary>
    public static void AddNameToBurst(FrameworkElement pill, string name, string time)
    {
        if (pill is not Border border || !s_bursts.TryGetValue(pill, out var burst)) return;
        burst.Names.Add(name);
        Refill(border, burst, time);
    }

    /// <summary>
    /// Takes a name out of a pill made by CreateBurstPill, which stays for the other names, and
    /// returns true; any other element is left as it is and gives false.
    /// </summary>
    public static bool RemoveNameFromBurst(FrameworkElement pill, string name)
    {
        if (pill is not Border border || !s_bursts.TryGetValue(pill, out var burst)) return false;
        burst.Names.Remove(name);
        Refill(border, burst, burst.Time);
        return true;
    }

    // The pill element stays the same object, because the list and the burst state hold it; only
    // its look is taken over from a freshly built pill.
    private static void Refill(Border pill, Burst burst, string time)
    {
        var shown = burst.Names.Count <= ShownNames
            ? string.Join(", ", burst.Names)
            : $"{string.Join(", ", burst.Names.Take(ShownNames))} and {burst.Names.Count - ShownNames} others";
        var fresh = CardBuilder.BuildEventPill(burst.Verb, shown, BurstIcon, burst.ColorHex, time);
        var row = fresh.Child;
        fresh.Child = null;
        pill.Child = row;
        pill.Background = fresh.Background;
        pill.CornerRadius = fresh.CornerRadius;
        pill.Padding = fresh.Padding;
        pill.Margin = fresh.Margin;
        pill.HorizontalAlignment = fresh.HorizontalAlignment;
        pill.ToolTip = burst.Names.Count > ShownNames ? string.Join(", ", burst.Names) : null;
        pill.Tag = $"{time}  {string.Join(", ", burst.Names)} {burst.Verb}";
        burst.Time = time;
    }

    // The same slide and fade as the accent and media cards, which use it too: from 16 px left and
    // transparent, started on the first Loaded so it runs once the element is on screen and does
    // not replay after a tab switch.
    internal static void SlideIn(FrameworkElement pill)
    {
        pill.Opacity = 0;
        pill.RenderTransform = new TranslateTransform(-16, 0);
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            pill.Loaded -= OnLoaded;
            var slide = new DoubleAnimation(-16, 0, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            (pill.RenderTransform as TranslateTransform)?.BeginAnimation(TranslateTransform.XProperty, slide);
            pill.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }
        pill.Loaded += OnLoaded;
    }
}
