using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace LogCastle.Views;

/// <summary>
/// Banner for a pending reply; starts collapsed. Above a tab's chat list it names the message
/// that the user's next line on the tab's server will answer, with a button that cancels it.
/// </summary>
public sealed class PendingReplyBanner : WpfUserControl
{
    private readonly TextBlock _text;
    private string _serverName = "";
    private string _shownHash = "";
    private IDisposable? _refreshTick;

    public PendingReplyBanner()
    {
        // Collapsed so the banner takes no layout space until something shows it.
        Visibility = Visibility.Collapsed;

        _text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _text.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        var cancel = new Button
        {
            Content = new PackIcon { Kind = PackIconKind.Close, Width = 14, Height = 14 },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2),
            ToolTip = App.Loc.Get("CancelReply", "Cancel the reply"),
        };
        cancel.SetResourceReference(ForegroundProperty, "MaterialDesignBody");
        cancel.Click += (_, _) =>
        {
            App.State.PendingReplies.TryRemove(_serverName, out _);
            Refresh();
        };

        var row = new DockPanel();
        DockPanel.SetDock(cancel, Dock.Right);
        row.Children.Add(cancel);
        row.Children.Add(new PackIcon
        {
            Kind = PackIconKind.Reply,
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        row.Children.Add(_text);
        var border = new Border { Padding = new Thickness(10, 4, 6, 4), Child = row };
        border.SetResourceReference(Border.BackgroundProperty, "MaterialDesignCardBackground");
        Content = border;

        // The Reply button and the linking of the reply change the pending state elsewhere, so
        // the banner looks again on a short tick while it is on screen.
        Loaded += (_, _) =>
        {
            _refreshTick ??= App.State.Ticks.Register(TimeSpan.FromMilliseconds(250), Refresh, "PendingReplyBanner.Refresh");
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            _refreshTick?.Dispose();
            _refreshTick = null;
        };
    }

    public void Bind(string serverName)
    {
        _serverName = serverName;
        Refresh();
    }

    private void Refresh()
    {
        var hash = App.State.PendingReplies.TryGetValue(_serverName, out var pending) ? pending : "";
        if (hash == _shownHash) return;
        _shownHash = hash;
        if (hash == "")
        {
            Visibility = Visibility.Collapsed;
            return;
        }
        // The parent's name and the start of its text, on one line.
        _text.Text = App.State.MessagesByHash.TryGetValue(hash, out var parent)
            ? $"{App.Loc.Get("ReplyingTo", "Replying to")} {parent.UserName}: {parent.Body.Replace('\n', ' ')}"
            : App.Loc.Get("ReplyingToEarlier", "Replying to an earlier message");
        Visibility = Visibility.Visible;
    }
}
