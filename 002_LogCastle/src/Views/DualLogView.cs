/*
 * Shows or hides a second, lower log pane and fills it with text read from another window. Both
 * methods find their parts by name and do nothing if one is missing; PopulateFromHandle only
 * replaces text, so the pane is seen only after Toggle shows it.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using LogCastle.Helpers;

namespace LogCastle.Views;

public static class DualLogView
{
    public static void Toggle(UserControl uc, bool show)
    {
        var split   = uc.FindName("grdSplit") as GridSplitter;
        var rtbDual = uc.FindName("rtbDual")  as RichTextBox;
        var rowDef0 = uc.FindName("rowDef0")  as RowDefinition;
        var rowDef1 = uc.FindName("rowDef1")  as RowDefinition;
        var rowDef2 = uc.FindName("rowDef2")  as RowDefinition;
        if (split == null || rtbDual == null || rowDef0 == null || rowDef1 == null || rowDef2 == null) return;

        if (show)
        {
            rtbDual.Visibility  = System.Windows.Visibility.Visible;
            split.Visibility    = System.Windows.Visibility.Visible;
            // Rows 0 and 2 both take one star, so the panes split the height evenly around a
            // 3-pixel splitter row.
            rowDef0.Height      = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
            rowDef1.Height      = new System.Windows.GridLength(3, System.Windows.GridUnitType.Pixel);
            rowDef2.Height      = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star);
        }
        else
        {
            // Hiding also clears the text, so a reopened pane is empty until PopulateFromHandle
            // runs again.
            rtbDual.Document.Blocks.Clear();
            rtbDual.Visibility = System.Windows.Visibility.Collapsed;
            split.Visibility   = System.Windows.Visibility.Collapsed;
            // Row 0 keeps its star height, so with rows 1 and 2 at zero it takes the full height.
            rowDef1.Height     = new System.Windows.GridLength(0);
            rowDef2.Height     = new System.Windows.GridLength(0);
        }
    }

    public static void PopulateFromHandle(UserControl uc, IntPtr windowHandle)
    {
        var rtbDual = uc.FindName("rtbDual") as RichTextBox;
        if (rtbDual == null) return;

        string text = Win32Interop.GetTextFromHandle(windowHandle);
        rtbDual.Document.Blocks.Clear();
        rtbDual.Document.Blocks.Add(new Paragraph(new Run(text)));
        rtbDual.ScrollToEnd();
    }
}
