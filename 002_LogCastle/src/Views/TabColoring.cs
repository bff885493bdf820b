/*
 * Sets the colour zone mode of the tabLog0 tab control from a mode name matched
 * case-insensitively; unknown names or a missing tab change nothing.
 */
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views;

public static class TabColoring
{
    public static void Apply(UserControl uc, string modeName)
    {
        if (uc.FindName("tabLog0") is not TabControl tabLog0)
            return;

        if (Enum.TryParse<ColorZoneMode>(modeName, ignoreCase: true, out var mode))
            ColorZoneAssist.SetMode(tabLog0, mode);
    }
}
