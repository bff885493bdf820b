using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using LogCastle.Helpers;

namespace LogCastle.Views;

/// <summary>
/// The content of one server tab: the chat, whisper and admin panes, the tab's own buttons and the
/// second log pane. ChatRenderer and the services find its parts by name.
/// </summary>
public partial class ServerTabView : UserControl
{
    public ServerTabView()
    {
        InitializeComponent();
        foreach (var (list, viewerName, banner) in new[]
                 {
                     (icChat0a, "svChat0a", scrollBannerChat0a),
                     (icWhisper0b, "svWhisper0b", scrollBannerWhisper0b),
                     (icAdmin0c, "svAdmin0c", scrollBannerAdmin0c),
                 })
        {
            // ChatRenderer adds to the bound collection, which holds both data items and ready cards.
            list.ItemsSource = new ObservableCollection<object>();
            // The template is applied now, so the viewer can be named before the pane is first shown.
            list.ApplyTemplate();
            var viewer = (ScrollViewer)list.Template.FindName("PART_Scroll", list);
            RegisterName(viewerName, viewer);
            // Reaching the bottom by hand has read the new messages, so the banner goes.
            viewer.ScrollChanged += (_, _) =>
            {
                if (ScrollHelper.IsAtBottom(viewer, 4)) banner.Visibility = Visibility.Collapsed;
            };
        }
        tabLog0.SelectionChanged += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, tabLog0) && tabLog0.SelectedItem == tabWhisper0b)
                ChatRenderer.ClearBadge(this, "badgeWhisper0b");
        };
    }

    private void OnScrollBannerClick(object sender, RoutedEventArgs e)
    {
        var banner = (Button)sender;
        ScrollHelper.GetPaneScrollViewer(this, (string)banner.Tag)?.ScrollToBottom();
        banner.Visibility = Visibility.Collapsed;
    }

    private void OnFontButtonClick(object sender, RoutedEventArgs e)
    {
        var target = Enum.Parse<FontOptionsDialog.FontTarget>((string)((Button)sender).Tag);
        if (Window.GetWindow(this) is { } owner) FontOptionsDialog.Show(owner, App.Settings, target);
    }
}
