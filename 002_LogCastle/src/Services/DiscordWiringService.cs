using System.Windows;
using System.Windows.Controls;
using LogCastle.Views;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Services;

/// <summary>
/// Builds the left drawer's Discord expander: the webhook URL, kept in the settings, and channel
/// chips, saved named webhooks. A chip, or the post button for the plain URL, sends the selected
/// tab's DMs.
/// </summary>
public sealed class DiscordWiringService
{
    private readonly AppState _state;
    private readonly SettingsService _settings;
    private readonly DiscordService _discord;
    private readonly WrapPanel _chips = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _status = new() { Opacity = 0.7, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
    private MainWindow? _window;

    public DiscordWiringService(AppState state, SettingsService settings, DiscordService discord)
    {
        _state = state;
        _settings = settings;
        _discord = discord;
    }

    public void WireExpander(MainWindow window)
    {
        if (window.FindName("DiscordExpander") is not Expander expander) return;
        _window = window;
        var cfg = _settings.Config;

        var urlBox = new TextBox { Text = cfg.DiscordWebhookUrl };
        HintAssist.SetHint(urlBox, "Webhook URL");
        urlBox.LostFocus += (_, _) =>
        {
            if (cfg.DiscordWebhookUrl == urlBox.Text.Trim()) return;
            cfg.DiscordWebhookUrl = urlBox.Text.Trim();
            _settings.Save();
        };

        var post = new Button { Content = "Post DMs of this tab", Margin = new Thickness(0, 6, 0, 0) };
        post.Click += (_, _) => Post(urlBox.Text.Trim(), "the webhook");

        var nameBox = new TextBox { Margin = new Thickness(0, 10, 0, 0) };
        HintAssist.SetHint(nameBox, "Channel name");
        var save = new Button { Content = "Save URL as channel", Margin = new Thickness(0, 6, 0, 0) };
        save.Click += (_, _) =>
        {
            var name = nameBox.Text.Trim();
            var url = urlBox.Text.Trim();
            if (name.Length == 0 || url.Length == 0) return;
            cfg.DiscordChannels.RemoveAll(c => c.Name == name);
            cfg.DiscordChannels.Add(new DiscordChannel { Name = name, Url = url });
            _settings.Save();
            nameBox.Clear();
            BuildChips();
        };

        var panel = new StackPanel { Margin = new Thickness(4) };
        panel.Children.Add(urlBox);
        panel.Children.Add(post);
        panel.Children.Add(nameBox);
        panel.Children.Add(save);
        panel.Children.Add(_chips);
        panel.Children.Add(_status);
        expander.Content = panel;
        BuildChips();
    }

    private void BuildChips()
    {
        _chips.Children.Clear();
        foreach (var channel in _settings.Config.DiscordChannels)
        {
            var chip = new Button { Content = channel.Name, ToolTip = channel.Url, Margin = new Thickness(0, 0, 4, 4) };
            chip.Click += (_, _) => Post(channel.Url, channel.Name);
            var remove = new MenuItem { Header = "Remove channel" };
            remove.Click += (_, _) =>
            {
                // A settings reload replaces the channel objects, so the channel is found by name.
                _settings.Config.DiscordChannels.RemoveAll(c => c.Name == channel.Name);
                _settings.Save();
                BuildChips();
            };
            chip.ContextMenu = new ContextMenu { Items = { remove } };
            _chips.Children.Add(chip);
        }
    }

    private async void Post(string webhookUrl, string target)
    {
        var uid = _window?.GetTabManager()?.SelectedUid;
        if (uid is null || !_state.CurrentTabs.ContainsKey(uid))
        {
            _status.Text = "Open a server tab first.";
            return;
        }
        _status.Text = "Posting…";
        try
        {
            _status.Text = await _discord.PostWhispersAsync(uid, webhookUrl)
                ? $"DMs posted to {target}."
                : $"Nothing posted to {target}: no DMs, or the webhook refused them.";
        }
        // An async void handler must not throw: a bad URL, a network error or an unreadable log ends
        // up as the status line.
        catch (Exception e)
        {
            _status.Text = $"Posting to {target} failed: {e.Message}";
        }
    }
}
