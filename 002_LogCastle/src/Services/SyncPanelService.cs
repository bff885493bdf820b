using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LogCastle.Views;

namespace LogCastle.Services;

/// <summary>
/// Builds the left drawer's Sync expander: the account (create it, pair the chat client's name on
/// the current server), the profile colour that marks verified names, and the sync flags.
/// </summary>
public sealed class SyncPanelService
{
    private readonly MainWindow _window;
    private readonly Action<string, object?> _snackbar;
    private readonly Action<string, Action<string>> _colorPicker;
    private readonly SettingsService _settings = App.Settings;
    private readonly AppState _state = App.State;
    private readonly TextBlock _account = new() { TextWrapping = TextWrapping.Wrap };
    private readonly Button _create = new() { Content = "Create sync account", Margin = new Thickness(0, 6, 0, 0) };
    private readonly Border _swatch = new() { Width = 16, Height = 16, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 8, 0) };

    public SyncPanelService(MainWindow window, Action<string, object?> snackbar, Action<string, Action<string>> colorPicker)
    {
        _window = window;
        _snackbar = snackbar;
        _colorPicker = colorPicker;
    }

    public void Wire()
    {
        if (_window.FindName("SyncExpander") is not Expander expander) return;
        var cfg = _settings.Config;

        _create.Click += async (_, _) => await CreateAccountAsync();
        var pair = new Button { Content = "Pair with current server", Margin = new Thickness(0, 6, 0, 0) };
        pair.Click += async (_, _) => await PairCurrentServerAsync();

        var colorRow = new StackPanel { Orientation = Orientation.Horizontal };
        colorRow.Children.Add(_swatch);
        colorRow.Children.Add(new TextBlock { Text = "Profile colour…", VerticalAlignment = VerticalAlignment.Center });
        var color = new Button { Content = colorRow, Margin = new Thickness(0, 10, 0, 0), HorizontalContentAlignment = HorizontalAlignment.Left };
        color.Click += (_, _) => _colorPicker(cfg.SyncProfileColor, hex =>
        {
            cfg.SyncProfileColor = hex;
            _settings.Save();
            ShowSwatch();
            App.Sync?.SetProfileColorAsync(hex);
        });

        var panel = new StackPanel { Margin = new Thickness(4) };
        panel.Children.Add(_account);
        panel.Children.Add(_create);
        panel.Children.Add(pair);
        panel.Children.Add(color);
        panel.Children.Add(Flag("Sync reactions and replies", cfg.SyncEnabled, v => cfg.SyncEnabled = v));
        panel.Children.Add(Flag("Show reactions", cfg.ReactionsEnabled, v => cfg.ReactionsEnabled = v));
        panel.Children.Add(Flag("Collapse long reply threads", cfg.ThreadCollapseEnabled, v => cfg.ThreadCollapseEnabled = v));
        expander.Content = panel;

        // The saved profile colour is handed to the server again at start; the call also fills the
        // sync state with what the server kept from earlier runs.
        if (App.Identity?.HasIdentity == true) App.Sync?.SetProfileColorAsync(cfg.SyncProfileColor);
        ShowAccount();
        ShowSwatch();
    }

    private CheckBox Flag(string label, bool value, Action<bool> set)
    {
        var box = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 8, 0, 0) };
        box.Click += (_, _) =>
        {
            set(box.IsChecked == true);
            _settings.Save();
        };
        return box;
    }

    private async Task CreateAccountAsync()
    {
        if (App.Sync is null || App.Identity is null || App.Identity.HasIdentity) return;
        App.Identity.SetAccount(await App.Sync.CreateAccountAsync());
        await App.Sync.SetProfileColorAsync(_settings.Config.SyncProfileColor);
        ShowAccount();
        _snackbar("Sync account created", null);
    }

    /// <summary>
    /// Pairs the name read from the chat client with the selected tab's server, as the window pin
    /// service does by itself when the name changes.
    /// </summary>
    private async Task PairCurrentServerAsync()
    {
        if (App.Sync is null || App.Identity?.HasIdentity != true)
        {
            _snackbar("Create a sync account first", null);
            return;
        }
        var uid = _window.GetTabManager()?.SelectedUid;
        if (uid is null || !_state.CurrentTabs.TryGetValue(uid, out var tab))
        {
            _snackbar("Open a server tab first", null);
            return;
        }
        var palaceName = _state.Username;
        if (string.IsNullOrEmpty(palaceName))
        {
            _snackbar("Sign in to the chat client first", null);
            return;
        }
        var result = await App.Sync.PairAsync(tab.Header, palaceName);
        _snackbar(result.Ok ? $"Paired {palaceName} on {tab.Header}"
            : result.Code == "claimed" ? $"{palaceName} is already claimed on {tab.Header}"
            : $"Pairing failed ({result.Code})", null);
    }

    private void ShowAccount()
    {
        bool has = App.Identity?.HasIdentity == true;
        _account.Text = has ? $"Sync account {App.Identity!.AccountId}" : "No sync account yet.";
        _create.Visibility = has ? Visibility.Collapsed : Visibility.Visible;
    }

    private void ShowSwatch()
    {
        try { _swatch.Background = (Brush)new BrushConverter().ConvertFromString(_settings.Config.SyncProfileColor)!; }
        catch (FormatException) { _swatch.Background = Brushes.Transparent; }
    }
}
