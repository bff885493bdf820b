/*
 * Builds and shows, entirely in code, a modal dialog for choosing the font family, size, weight
 * and style of one of three panels, with a live preview. Show reads the current values from the
 * settings config, filling in defaults, then builds the controls and connects their change events
 * to a local UpdatePreview function. On Apply it writes the four values back to the matching
 * config properties, saves them and asks the main window to reapply that panel's font. Window
 * pinning is suspended while the modal loop runs and resumed in a finally block. The return value
 * is true only when Apply was clicked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;
using LogCastle.Services;

namespace LogCastle.Views;

/// <summary>
/// Compact font selection dialog with live preview.
/// Used for Chat, Whisper, and Admin panels.
/// </summary>
public static class FontOptionsDialog
{
    /// <summary>
    /// Picks which group of config properties the dialog reads and writes. Any value other than
    /// Whisper or Admin falls into the Chat branches through the default cases.
    /// </summary>
    public enum FontTarget { Chat, Whisper, Admin }

    /// <summary>
    /// Blocks until the dialog closes. Resource lookups go through Application.Current, so a WPF
    /// application must be running.
    /// </summary>
    public static bool Show(Window owner, SettingsService settings, FontTarget target)
    {
        // === Current values ===
        var config = settings.Config;
        string currentFamily;
        int initSize;
        string currentWeight;
        string currentStyle;
        // Each branch applies the same defaults: an empty family becomes "Roboto", a size of 0 or
        // less becomes 15, an empty weight becomes "Regular" and an empty style becomes "Normal".
        // Stored sizes are rounded to whole points, so 14.6 becomes 15, and 14.5 becomes 14
        // because Math.Round rounds midpoints to even by default.
        switch (target)
        {
            case FontTarget.Whisper:
                currentFamily = !string.IsNullOrEmpty(config.WhisperFontFamily)
                    ? config.WhisperFontFamily : "Roboto";
                initSize = config.WhisperFontSize > 0 ? (int)Math.Round(config.WhisperFontSize) : 15;
                currentWeight = !string.IsNullOrEmpty(config.WhisperFontWeight)
                    ? config.WhisperFontWeight : "Regular";
                currentStyle = !string.IsNullOrEmpty(config.WhisperFontStyle)
                    ? config.WhisperFontStyle : "Normal";
                break;
            case FontTarget.Admin:
                currentFamily = !string.IsNullOrEmpty(config.AdminFontFamily)
                    ? config.AdminFontFamily : "Roboto";
                initSize = config.AdminFontSize > 0 ? (int)Math.Round(config.AdminFontSize) : 15;
                currentWeight = !string.IsNullOrEmpty(config.AdminFontWeight)
                    ? config.AdminFontWeight : "Regular";
                currentStyle = !string.IsNullOrEmpty(config.AdminFontStyle)
                    ? config.AdminFontStyle : "Normal";
                break;
            default:
                currentFamily = !string.IsNullOrEmpty(config.ChatFontFamily)
                    ? config.ChatFontFamily : "Roboto";
                initSize = config.ChatFontSize > 0 ? (int)Math.Round(config.ChatFontSize) : 15;
                currentWeight = !string.IsNullOrEmpty(config.ChatFontWeight)
                    ? config.ChatFontWeight : "Regular";
                currentStyle = !string.IsNullOrEmpty(config.ChatFontStyle)
                    ? config.ChatFontStyle : "Normal";
                break;
        }
        // AllWeights has no "Normal" entry, so a stored "Normal" is mapped to "Regular" to let the
        // weight list find and select that item.
        if (currentWeight == "Normal") currentWeight = "Regular";
        var title = target == FontTarget.Whisper ? "Whisper"
                  : target == FontTarget.Admin   ? "Admin"
                                                 : "Chat";

        // === Window ===
        var win = new Window
        {
            Title = $"Font Options — {title}",
            Width = 500,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = owner,
        };
        // TryFindResource returns null when the Material Design theme does not define the key. In
        // that case the window simply keeps its default style, and the other style lookups in this
        // file work the same way.
        if (Application.Current.TryFindResource("MaterialDesignWindow") is Style winStyle)
            win.Style = winStyle;
        win.SetResourceReference(Control.BackgroundProperty, "MaterialDesignPaper");
        win.SetResourceReference(TextElement.ForegroundProperty, "MaterialDesignBody");
        // Copying the owner's icon is wrapped in an empty catch, so any failure just leaves the
        // dialog without an icon.
        try { win.Icon = owner.Icon; } catch { }

        // === Root grid: toolbar | content | footer ===
        var outerGrid = new Grid();
        // The toolbar row has a fixed height of 50 and the footer row sizes to its buttons.
        // Because the window uses SizeToContent.Height, the star row in the middle takes the
        // height of its content rather than stretching.
        outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
        outerGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        outerGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // === Toolbar ===
        var toolbar = new Border
        {
            Padding = new Thickness(16, 0, 16, 0),
        };
        toolbar.SetResourceReference(Border.BackgroundProperty, "MaterialDesignToolBarBackground");

        var toolbarContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        toolbarContent.Children.Add(new PackIcon
        {
            Kind = PackIconKind.FormatLetterCase,
            Width = 20, Height = 20,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        });
        var toolbarText = new TextBlock { Text = $"Font Options — {title}", VerticalAlignment = VerticalAlignment.Center };
        if (Application.Current.TryFindResource("MaterialDesignSubtitle1TextBlock") is Style subtitle1Style)
            toolbarText.Style = subtitle1Style;
        toolbarContent.Children.Add(toolbarText);
        toolbar.Child = toolbarContent;
        Grid.SetRow(toolbar, 0);

        // === Content ===
        var content = new StackPanel
        {
            Margin = new Thickness(20, 18, 20, 12),
        };

        // --- Row 1: Font Family | Size ---
        var row1 = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        row1.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(120) });

        // Family box
        var familyPanel = new StackPanel();
        var familyLabel = CreateOverline("FONT FAMILY");
        var cmbFamily = new ComboBox { IsEditable = true };
        cmbFamily.IsTextSearchEnabled = true;
        cmbFamily.StaysOpenOnEdit = true;
        cmbFamily.MaxDropDownHeight = 220;
        ApplyOutlinedComboStyle(cmbFamily);
        MaterialDesignThemes.Wpf.HintAssist.SetHint(cmbFamily, "Search family...");

        // Only families whose Source contains no '#' and has no character above 126 are listed.
        // For example, a family name containing an accented letter is left out.
        var sysFamilies = new List<string>();
        foreach (var ff in Fonts.SystemFontFamilies)
        {
            var src = ff.Source;
            if (src.Contains('#')) continue;
            bool asciiOnly = true;
            foreach (var c2 in src) { if (c2 > 126) { asciiOnly = false; break; } }
            if (asciiOnly) sysFamilies.Add(src);
        }
        // The list is sorted case-insensitively, so "arial" and "Arial" sort next to each other.
        sysFamilies.Sort(StringComparer.OrdinalIgnoreCase);
        ComboBoxItem? selectedFamilyItem = null;
        foreach (var fn in sysFamilies)
        {
            var item = new ComboBoxItem { Content = fn };
            // Each item is drawn in its own typeface so the drop-down doubles as a sample. If the
            // family cannot be created, the item keeps the default font.
            try { item.FontFamily = new FontFamily(fn); } catch { }
            cmbFamily.Items.Add(item);
            // The match is exact and case-sensitive. If no item matches, for example because the
            // stored family was filtered out above, the name is put into the editable text
            // instead. That way it is still shown and is saved back unchanged on Apply.
            if (fn == currentFamily) selectedFamilyItem = item;
        }
        if (selectedFamilyItem != null)
            cmbFamily.SelectedItem = selectedFamilyItem;
        else
            cmbFamily.Text = currentFamily;

        familyPanel.Children.Add(familyLabel);
        familyPanel.Children.Add(cmbFamily);
        Grid.SetColumn(familyPanel, 0);

        // Size box
        var sizePanel = new StackPanel();
        var sizeLabel = CreateOverline("SIZE (PT)");
        var cmbSize = new ComboBox { IsEditable = true, MaxDropDownHeight = 180 };
        ApplyOutlinedComboStyle(cmbSize);
        // The size is set as text rather than as a selected item, so a stored size missing from
        // FontSizes, such as 19, still appears in the box.
        foreach (var s in FontSizes) cmbSize.Items.Add(s);
        cmbSize.Text = initSize.ToString();

        sizePanel.Children.Add(sizeLabel);
        sizePanel.Children.Add(cmbSize);
        Grid.SetColumn(sizePanel, 2);

        row1.Children.Add(familyPanel);
        row1.Children.Add(sizePanel);

        // --- Row 2: Weight | Style ---
        var row2 = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        row2.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Weight box
        var weightPanel = new StackPanel();
        var weightLabel = CreateOverline("WEIGHT");
        var cmbWeight = new ComboBox { MaxDropDownHeight = 260 };
        ApplyOutlinedComboStyle(cmbWeight);
        ComboBoxItem? selectedWeightItem = null;
        foreach (var w in AllWeights)
        {
            var item = new ComboBoxItem { Content = w };
            try { item.FontWeight = ParseWeight(w); } catch { }
            cmbWeight.Items.Add(item);
            if (w == currentWeight) selectedWeightItem = item;
        }
        // Index 3 in AllWeights is "Regular", which is the fallback used when the stored weight
        // matches no entry.
        if (selectedWeightItem != null)
            cmbWeight.SelectedItem = selectedWeightItem;
        else
            cmbWeight.SelectedIndex = 3;

        weightPanel.Children.Add(weightLabel);
        weightPanel.Children.Add(cmbWeight);
        Grid.SetColumn(weightPanel, 0);

        // Style box
        var stylePanel = new StackPanel();
        var styleLabel = CreateOverline("STYLE");
        var cmbStyle = new ComboBox { MaxDropDownHeight = 120 };
        ApplyOutlinedComboStyle(cmbStyle);
        ComboBoxItem? selectedStyleItem = null;
        foreach (var st in AllStyles)
        {
            var item = new ComboBoxItem { Content = st };
            try { item.FontStyle = ParseFontStyle(st); } catch { }
            cmbStyle.Items.Add(item);
            if (st == currentStyle) selectedStyleItem = item;
        }
        // Index 0 in AllStyles is "Normal", which is the fallback used when the stored style
        // matches no entry.
        if (selectedStyleItem != null)
            cmbStyle.SelectedItem = selectedStyleItem;
        else
            cmbStyle.SelectedIndex = 0;

        stylePanel.Children.Add(styleLabel);
        stylePanel.Children.Add(cmbStyle);
        Grid.SetColumn(stylePanel, 2);

        row2.Children.Add(weightPanel);
        row2.Children.Add(stylePanel);

        // --- Preview ---
        var previewPanel = new StackPanel();
        var previewLabel = CreateOverline("PREVIEW");
        var previewBorder = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(14, 12, 14, 12),
        };
        previewBorder.SetResourceReference(Border.BorderBrushProperty, "MaterialDesignDivider");
        previewBorder.SetResourceReference(Border.BackgroundProperty, "MaterialDesignCardBackground");

        // The preview starts from the values resolved above, so before any edit it shows exactly
        // what is stored, or the defaults.
        var txtPreview = new TextBlock
        {
            Text = "The quick brown fox jumps over the lazy dog",
            TextWrapping = TextWrapping.Wrap,
            FontSize = initSize,
            FontFamily = new FontFamily(currentFamily),
        };
        txtPreview.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        try { txtPreview.FontWeight = ParseWeight(currentWeight); } catch { }
        try { txtPreview.FontStyle = ParseFontStyle(currentStyle); } catch { }
        previewBorder.Child = txtPreview;

        previewPanel.Children.Add(previewLabel);
        previewPanel.Children.Add(previewBorder);

        content.Children.Add(row1);
        content.Children.Add(row2);
        content.Children.Add(previewPanel);
        Grid.SetRow(content, 1);

        // === Live preview events ===
        void UpdatePreview()
        {
            try
            {
                var fam = cmbFamily.Text;
                if (!string.IsNullOrEmpty(fam))
                    txtPreview.FontFamily = new FontFamily(fam);

                if (double.TryParse(cmbSize.Text, out var size) && size > 0)
                    txtPreview.FontSize = size;

                var weightItem = cmbWeight.SelectedItem as ComboBoxItem;
                if (weightItem?.Content is string w && ParseWeight(w) is FontWeight fw)
                    txtPreview.FontWeight = fw;

                var styleItem = cmbStyle.SelectedItem as ComboBoxItem;
                if (styleItem?.Content is string s && ParseFontStyle(s) is FontStyle fs)
                    txtPreview.FontStyle = fs;
            }
            catch { }
        }

        // The editable family and size boxes also update on KeyUp, so typing is previewed
        // immediately. The weight and style boxes are not editable, so SelectionChanged alone
        // covers them.
        cmbFamily.SelectionChanged += (_, _) => UpdatePreview();
        cmbFamily.KeyUp += (_, _) => UpdatePreview();
        cmbSize.SelectionChanged += (_, _) => UpdatePreview();
        cmbSize.KeyUp += (_, _) => UpdatePreview();
        cmbWeight.SelectionChanged += (_, _) => UpdatePreview();
        cmbStyle.SelectionChanged += (_, _) => UpdatePreview();

        // === Footer ===
        var footer = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(16, 10, 16, 10),
        };
        footer.SetResourceReference(Border.BorderBrushProperty, "MaterialDesignDivider");

        // With LastChildFill off, the right-hand panel docks to the right edge instead of
        // stretching across the remaining space, and Reset stays on the left.
        var footerPanel = new DockPanel { LastChildFill = false };

        var resetButton = new Button { Content = "RESET TO DEFAULTS" };
        if (Application.Current.TryFindResource("MaterialDesignFlatButton") is Style flatStyle1)
            resetButton.Style = flatStyle1;
        DockPanel.SetDock(resetButton, Dock.Left);

        var rightPanel = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(rightPanel, Dock.Right);

        // IsCancel makes the Esc key activate Cancel, and IsDefault on Apply makes Enter activate
        // Apply.
        var cancelButton = new Button { Content = "CANCEL", IsCancel = true, Margin = new Thickness(0, 0, 8, 0) };
        if (Application.Current.TryFindResource("MaterialDesignFlatButton") is Style flatStyle2)
            cancelButton.Style = flatStyle2;
        var applyButton = new Button { Content = "APPLY", IsDefault = true };
        if (Application.Current.TryFindResource("MaterialDesignRaisedButton") is Style raisedStyle)
            applyButton.Style = raisedStyle;

        rightPanel.Children.Add(cancelButton);
        rightPanel.Children.Add(applyButton);
        footerPanel.Children.Add(resetButton);
        footerPanel.Children.Add(rightPanel);
        footer.Child = footerPanel;
        Grid.SetRow(footer, 2);

        // === Events ===
        resetButton.Click += (_, _) =>
        {
            // Reset changes only the controls: family "Roboto", size 17, weight "Regular" and
            // style "Normal". Nothing is written to settings until Apply is clicked. If Roboto is
            // not installed, the name is typed into the box instead.
            var defaultItem = cmbFamily.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Content as string) == "Roboto");
            if (defaultItem != null) cmbFamily.SelectedItem = defaultItem; else cmbFamily.Text = "Roboto";
            cmbSize.Text = "17";
            var regWeight = cmbWeight.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Content as string) == "Regular");
            if (regWeight != null) cmbWeight.SelectedItem = regWeight;
            var normStyle = cmbStyle.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (i.Content as string) == "Normal");
            if (normStyle != null) cmbStyle.SelectedItem = normStyle;
            UpdatePreview();
        };

        var applied = false;
        applyButton.Click += (_, _) =>
        {
            // The family is saved as raw text, so a cleared box stores an empty string, which the
            // next Show turns back into "Roboto". An unparsable or non-positive size keeps the
            // size the dialog opened with. For example, typing "x" over 15 saves 15.
            var family = cmbFamily.Text;
            double size = initSize;
            if (double.TryParse(cmbSize.Text, out var s) && s > 0) size = s;
            var weight = (cmbWeight.SelectedItem as ComboBoxItem)?.Content as string ?? "Regular";
            var style = (cmbStyle.SelectedItem as ComboBoxItem)?.Content as string ?? "Normal";

            switch (target)
            {
                case FontTarget.Whisper:
                    settings.Config.WhisperFontFamily = family;
                    settings.Config.WhisperFontSize = size;
                    settings.Config.WhisperFontWeight = weight;
                    settings.Config.WhisperFontStyle = style;
                    break;
                case FontTarget.Admin:
                    settings.Config.AdminFontFamily = family;
                    settings.Config.AdminFontSize = size;
                    settings.Config.AdminFontWeight = weight;
                    settings.Config.AdminFontStyle = style;
                    break;
                default:
                    settings.Config.ChatFontFamily = family;
                    settings.Config.ChatFontSize = size;
                    settings.Config.ChatFontWeight = weight;
                    settings.Config.ChatFontStyle = style;
                    break;
            }
            // Settings are saved before the live reapply, and errors from the reapply are
            // swallowed. The saved values therefore persist and the dialog still closes with a
            // result of true even if the main window fails to update.
            settings.Save();

            // If the main window is not a MainWindow, the new values are saved but not applied to
            // the open panels.
            if (Application.Current.MainWindow is MainWindow mw)
            {
                try
                {
                    switch (target)
                    {
                        case FontTarget.Whisper: mw.ApplyWhisperFontSettings(); break;
                        case FontTarget.Admin:   mw.ApplyAdminFontSettings(); break;
                        default:                 mw.ApplyChatFontSettings(); break;
                    }
                }
                catch { }
            }

            applied = true;
            // The flag is set before Close so that Show's return sees it after ShowDialog ends.
            win.Close();
        };

        // Cancel closes the window without touching settings, so applied stays false.
        cancelButton.Click += (_, _) => win.Close();

        // === Assemble ===
        outerGrid.Children.Add(toolbar);
        outerGrid.Children.Add(content);
        outerGrid.Children.Add(footer);
        win.Content = outerGrid;

        // Initial preview; window pinning is suspended while the dialog is open.
        UpdatePreview();
        // The finally block resumes pinning even if ShowDialog throws. When there is no
        // MainWindow, the null-conditional calls skip both steps.
        var pinService = (Application.Current.MainWindow as MainWindow)?.GetPinService();
        pinService?.SuspendPin();
        try { win.ShowDialog(); }
        finally { pinService?.ResumePin(); }
        // This is false when the dialog is closed by Cancel, by Esc or by the title bar, because
        // only the Apply handler sets applied.
        return applied;
    }

    // === Helpers ===
    static TextBlock CreateOverline(string text)
    {
        // The bottom margin of 5 separates each caption from the combo box placed under it in the
        // same StackPanel.
        var tb = new TextBlock { Text = text, Margin = new Thickness(0, 0, 0, 5) };
        if (Application.Current.TryFindResource("MaterialDesignOverlineTextBlock") is Style s)
            tb.Style = s;
        return tb;
    }

    static void ApplyOutlinedComboStyle(ComboBox cmb)
    {
        // If the outlined style is not found, the combo box keeps the default WPF look, and hints
        // set through HintAssist may not be shown.
        if (Application.Current.TryFindResource("MaterialDesignOutlinedComboBox") is Style style)
            cmb.Style = style;
    }

    /// <summary>
    /// Unknown names map to Regular, so a stored value such as "Heavy" is previewed as Regular. It
    /// is still saved as-is only if it was the selected item's text, which cannot happen because
    /// the weight list is fixed.
    /// </summary>
    static FontWeight ParseWeight(string name) => name switch
    {
        "Thin"       => FontWeights.Thin,
        "ExtraLight" => FontWeights.ExtraLight,
        "Light"      => FontWeights.Light,
        "Regular"    => FontWeights.Regular,
        "Medium"     => FontWeights.Medium,
        "SemiBold"   => FontWeights.SemiBold,
        "Bold"       => FontWeights.Bold,
        "ExtraBold"  => FontWeights.ExtraBold,
        "Black"      => FontWeights.Black,
        _            => FontWeights.Regular
    };

    /// <summary>
    /// Unknown names fall through to Normal, the same fallback the style box uses at index 0.
    /// </summary>
    static FontStyle ParseFontStyle(string name) => name switch
    {
        "Italic"  => FontStyles.Italic,
        "Oblique" => FontStyles.Oblique,
        _         => FontStyles.Normal
    };

    /// <summary>
    /// These values only fill the drop-down. The size box is editable, so any positive number typed
    /// in is accepted by both the preview and Apply.
    /// </summary>
    static readonly double[] FontSizes = { 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 20, 22, 24, 26, 28, 32, 36, 48, 72 };
    /// <summary>
    /// The order matters: the fallback selection in Show depends on "Regular" sitting at index 3.
    /// Every name here has a matching arm in ParseWeight.
    /// </summary>
    static readonly string[] AllWeights = { "Thin", "ExtraLight", "Light", "Regular", "Medium", "SemiBold", "Bold", "ExtraBold", "Black" };
    /// <summary>
    /// "Normal" must stay first because index 0 is the fallback selection in Show.
    /// </summary>
    static readonly string[] AllStyles = { "Normal", "Italic", "Oblique" };
}
