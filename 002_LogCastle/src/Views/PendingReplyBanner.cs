using System.Windows;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace LogCastle.Views;

/// <summary>
/// Banner for a pending reply; starts collapsed.
/// </summary>
public sealed class PendingReplyBanner : WpfUserControl
{
    public PendingReplyBanner()
    {
        // Collapsed so the banner takes no layout space until something shows it.
        Visibility = Visibility.Collapsed;
    }

    public void Bind(string serverName)
    {
    }
}
