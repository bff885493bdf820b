using System.Windows.Controls;

namespace LogCastle.Views;

public static partial class ChatRenderer
{
    /// <summary>
    /// Raised after an entry joined translation's skip lists from a card, so the drawer's chips
    /// show it.
    /// </summary>
    public static event Action? WhitelistChanged;

    /// <summary>Raised to open the drawer section where the skip lists are edited.</summary>
    public static event Action? ManageWhitelistRequested;

    /// <summary>
    /// The context menu of a translated whisper's translation icon: stop translating the sender or
    /// this exact message, or open the skip lists.
    /// </summary>
    public static ContextMenu BuildTranslationMenu(string originalBody, string userName)
    {
        var user = userName.TrimEnd(':').Trim();
        var menu = new ContextMenu();
        menu.Items.Add(SkipItem($"Never translate {user}", WhitelistScope.User, user));
        menu.Items.Add(SkipItem("Never translate this message", WhitelistScope.Phrase, originalBody.Trim()));
        var manage = new MenuItem { Header = "Manage skip list…" };
        manage.Click += (_, _) => ManageWhitelistRequested?.Invoke();
        menu.Items.Add(manage);
        return menu;
    }

    private static MenuItem SkipItem(string header, WhitelistScope scope, string value)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => AddToWhitelist(scope, value);
        return item;
    }

    private static void AddToWhitelist(WhitelistScope scope, string value)
    {
        var cfg = App.Settings.Config;
        var list = scope switch
        {
            WhitelistScope.Word => cfg.TranslationSkipWords,
            WhitelistScope.Phrase => cfg.TranslationSkipPhrases,
            _ => cfg.TranslationSkipUsers,
        };
        if (value.Length == 0 || list.Contains(value, StringComparer.OrdinalIgnoreCase)) return;
        list.Add(value);
        App.Settings.Save();
        App.Translation.ReloadWhitelist();
        WhitelistChanged?.Invoke();
    }
}
