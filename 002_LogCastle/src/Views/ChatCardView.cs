using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LogCastle.ViewModels;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views;

/// <summary>
/// The chat list's item view for a <see cref="ChatCardData"/>: the card from
/// ChatRenderer.CreateChatCardControl, with the name hosted in a VerifiedNameHost, the reply quote
/// above the header and the reactions row and reply badge under the body. The card is rebuilt when
/// a recycled container gets another item.
/// </summary>
public sealed class ChatCardView : ContentControl
{
    private ChatCardData? _data;
    private ChatCardParts? _parts;

    public ChatCardView()
    {
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        DataContextChanged += (_, _) => Bind(DataContext as ChatCardData);
        // The handler is held only while the card is on screen, so a card scrolled out of a
        // virtualised list is not kept alive by its data.
        Loaded += (_, _) => Subscribe();
        Unloaded += (_, _) => { if (_data != null) _data.PropertyChanged -= OnDataChanged; };
    }

    private void Bind(ChatCardData? data)
    {
        if (_data != null) _data.PropertyChanged -= OnDataChanged;
        _data = data;
        _parts = null;
        Content = null;
        if (data == null) return;

        var parts = ChatRenderer.CreateChatCardControl(data.IsGrouped, data.NameColor, data.AnimateIn, false);
        // The fade belongs to the card's first appearance only.
        data.AnimateIn = false;

        parts.AvatarChar.Text = data.UserName.Length > 0 ? data.UserName[..1].ToUpperInvariant() : "";
        parts.HoverTime.Text = data.TimeShort;
        parts.ChatNameBlock.Text = data.UserName;
        // The header has no spacing of its own, so the space keeps the time off the name.
        parts.ChatTimeBlock.Text = " " + data.TimeStripped;
        // The time is in ColorConfigure's "Time" colour, at full strength as its preview shows it.
        parts.ChatTimeBlock.Foreground = ChatRenderer.BrushFromHex(App.Settings.GetColor("Time"));
        parts.ChatTimeBlock.Opacity = 1;
        parts.Control.Tag = data.CopyText;

        // The name moves into a VerifiedNameHost in its own slot, which adds the verified mark
        // when this name is paired on this server.
        parts.HeaderPanel.Children.Remove(parts.ChatNameBlock);
        parts.HeaderPanel.Children.Insert(0, new VerifiedNameHost(data.ServerName, data.UserName, parts.ChatNameBlock));

        var quote = new ReplyQuoteControl();
        quote.Bind(data.MessageHash, data.ServerName, data.UserName);
        parts.ContentPanel.Children.Insert(0, quote);

        var reactions = new ReactionsRowControl();
        reactions.Bind(data.MessageHash, data.ServerName);
        parts.ContentPanel.Children.Add(reactions);

        // The react button opens the picker; the chosen emoji goes to the sync server as a reaction.
        var cfg = App.Settings.Config;
        var react = new Button
        {
            Content = new PackIcon { Kind = PackIconKind.EmoticonHappyOutline, Width = 14, Height = 14 },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 0, 2, 0),
            Margin = new Thickness(6, 0, 0, 0),
            ToolTip = App.Loc.Get("React", "React"),
            Visibility = cfg.SyncEnabled && cfg.ReactionsEnabled ? Visibility.Visible : Visibility.Collapsed,
        };
        react.Click += (_, _) => ReactionPickerPopup.Show(react, emoji => _ = reactions.SendReactionAsync(emoji));

        // The reply button marks this message as the one that the user's next line on this server
        // answers; the tab's PendingReplyBanner shows it until then.
        var reply = new Button
        {
            Content = new PackIcon { Kind = PackIconKind.Reply, Width = 14, Height = 14 },
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(2, 0, 2, 0),
            ToolTip = App.Loc.Get("Reply", "Reply"),
            Visibility = react.Visibility,
        };
        reply.Click += (_, _) => App.State.PendingReplies[data.ServerName] = data.MessageHash;

        // The buttons take a column of their own at the card's right, so grouped cards, whose
        // header is hidden, show them too.
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        foreach (var button in new[] { react, reply })
        {
            button.SetResourceReference(ForegroundProperty, "MaterialDesignBody");
            actions.Children.Add(button);
        }
        var outer = (Grid)parts.ContentPanel.Parent;
        outer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(actions, 2);
        outer.Children.Add(actions);

        var badge = new ReplyBadgeControl();
        badge.Bind(data.MessageHash);
        parts.ContentPanel.Children.Add(badge);

        foreach (var d in data.Inlines)
            if (ChatCardViewInlineBuilder.BuildInline(d) is { } inline) parts.MsgBodyPara.Inlines.Add(inline);

        _parts = parts;
        ApplyFont(data);
        Visibility = data.ThreadVisibility;
        Content = parts.Control;
        if (IsLoaded) Subscribe();
    }

    private void Subscribe()
    {
        if (_data == null) return;
        // Removing first keeps a repeated Loaded from adding the handler twice.
        _data.PropertyChanged -= OnDataChanged;
        _data.PropertyChanged += OnDataChanged;
        Visibility = _data.ThreadVisibility;
        ApplyFont(_data);
    }

    private void OnDataChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender != _data || _data == null) return;
        if (e.PropertyName == nameof(ChatCardData.ThreadVisibility)) Visibility = _data.ThreadVisibility;
        else if (e.PropertyName != nameof(ChatCardData.AnimateIn)) ApplyFont(_data);
    }

    private void ApplyFont(ChatCardData data)
    {
        if (_parts == null) return;
        var body = _parts.MsgBody;
        body.FontFamily = new FontFamily(data.FontFamily);
        body.FontSize = data.FontSize;
        body.FontWeight = ChatRenderer.ParseFontWeight(data.FontWeight);
        body.FontStyle = ChatRenderer.ParseFontStyle(data.FontStyle);
    }
}
