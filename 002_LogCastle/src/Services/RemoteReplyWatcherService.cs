using System.Collections.Concurrent;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using HtmlAgilityPack;
using LogCastle.ViewModels;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace LogCastle.Services;

/// <summary>
/// Immutable reply record: ChildHash is this reply's own fingerprint and ParentHash the fingerprint
/// of the entry it answers, so a reply links to its parent only through matching hashes.
/// </summary>
public sealed record RemoteReply(
    string ChildHash,
    string ParentHash,
    long AccountId,
    string PalaceName,
    long CreatedAt);

/// <summary>
/// Groups one badge's visuals with its animations; every member is required and init-only, so a
/// badge exists fully built and cannot be rewired later.
/// </summary>
public sealed class MirrorBadgeEntry
{
    public required Ellipse Dot { get; init; }
    public required Border Diamond { get; init; }
    public required ScaleTransform DiamondScale { get; init; }
    public required DropShadowEffect GlowEffect { get; init; }

    /// <summary>
    /// Each animation is held here rather than recreated per use.
    /// </summary>
    public required DoubleAnimation PopAnim { get; init; }
    public required DoubleAnimation GlowAnim { get; init; }
    public required DoubleAnimation ScalePulse { get; init; }
    public required DoubleAnimation DotFadeOut { get; init; }
    public required DoubleAnimation DotFadeIn { get; init; }
    public required TextBlock CountText { get; init; }
}
