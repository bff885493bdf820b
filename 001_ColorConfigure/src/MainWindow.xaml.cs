/*
 * Drives a WPF colour-settings window from one ConfigService instance. OnLoaded wires every
 * control, reads the stored options and seeds three tabs: a message-type editor whose picker
 * previews cards through RenderModernPreview, a background editor with two layers (a colour or
 * gradient brush in gridColor and an image brush in gridBG), and a six-stop rainbow gradient
 * editor. Pickers and hex boxes change only what is on screen; values reach _config.SetColorOption
 * only through the three save buttons and the defaults button. One _mouseButtonDown flag, set by a
 * mouse-down on any picker, gates all drag handling, so the tabs share it. _gradStopColors is the
 * gradient tab's working copy, and the swatches, bar and preview are redrawn from it.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Windows.Input;
using System.Collections.Generic;
using System.IO;
using ColorConfigure.Controls;
using ColorConfigure.Services;
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;
using System.Windows.Controls.Primitives;
using System.Globalization;
using System.Linq;

namespace ColorConfigure
{
    /// <summary>
    /// Colour settings window: message-type colours, chat background and the
    /// six-stop rainbow text gradient, each with a live preview.
    /// </summary>
    public partial class MainWindow : Window
    {
        // ---- Services & state --------------------------------------------
        private readonly ConfigService _config = new();
        /// <summary>
        /// Set by the PreviewMouseDown of all three pickers and cleared on mouse-up. While it is
        /// true, mouse-move over a picker is treated as a drag and pushes live colours.
        /// BrushTypePicker_SelectionChanged also ignores changes while it is set.
        /// </summary>
        private bool _mouseButtonDown;
        /// <summary>
        /// Name of the background text box that last took focus. ColorPickerBG_PreviewMouseMove
        /// switches on it to decide which box and which preview layer a drag writes to. It starts
        /// on the solid-colour box, so a drag made before any box has focus edits txtColorBG.
        /// </summary>
        private string _lastFocused = "txtColorBG";
        /// <summary>
        /// Image layer for the background tab, built by BtnSelectImage_Click or SeedBackgroundTab.
        /// It is assigned to gridBG again whenever an image mode is applied, so stretch and opacity
        /// set on gridBG's brush stay on this same object. Null means no image is loaded; image
        /// modes then leave gridBG as it was.
        /// </summary>
        private ImageBrush? _imageBrush;

        /// <summary>
        /// Stop number, from 1 to 6, that the gradient picker and hex box are editing. The drag,
        /// mouse-up and key handlers write into _gradStopColors under this key.
        /// </summary>
        private int _activeGradStop = 1;
        /// <summary>
        /// Working hex value for each stop, keyed 1 to 6. A value is null or empty when the config
        /// has no entry, and every reader skips it or substitutes a colour rather than failing.
        /// </summary>
        private readonly Dictionary<int, string> _gradStopColors = new();

        /// <summary>
        /// Re-entrancy guard. UnselectAll on the other lists raises their SelectionChanged, which
        /// calls the shared handler again; while this is true, that handler returns at once.
        /// </summary>
        private bool _suppressListSync;

        /// <summary>
        /// Accepts 6 to 8 hex digits with an optional leading '#'. This is looser than
        /// ColorConverter: a seven-digit value, or one without '#', passes here, then fails
        /// conversion and is dropped by the caller's catch.
        /// </summary>
        private static readonly Regex HexRegex      = new(@"^#?([0-9A-Fa-f]{6,8})$", RegexOptions.Compiled);
        /// <summary>
        /// Exactly six hex digits with an optional '#'. The gradient hex box uses it, so a typed
        /// stop never carries an alpha channel.
        /// </summary>
        private static readonly Regex SixHexRegex   = new(@"^#?([0-9A-Fa-f]{6})$",  RegexOptions.Compiled);

        /// <summary>
        /// File path of the current background image, or the sentinel "None". BtnSaveBG_Click
        /// writes it as ImagePath only for image brush types.
        /// </summary>
        private string _imagePathBG = "None";

        // ---- Init / Load --------------------------------------------------

        public MainWindow()
        {
            // Named elements exist only after this call; event wiring and seeding wait for
            // OnLoaded.
            InitializeComponent();

            // OnLoaded wires the handlers and seeds all three tabs from _config once the window
            // has loaded.
            Loaded += OnLoaded;
            // OnClosed forces a garbage collection after the window closes.
            Closed += OnClosed;
        }

        /// <summary>
        /// Order matters here. Handlers are attached first. The gradient stops are then read from
        /// _config, so UpdateGradSwatches, UpdateGradBar and LoadGradStop(1) have data.
        /// SeedBackgroundTab runs last, with the background handlers already live.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The three message-type lists share one handler so that only one
            // item is selected across all of them.
            lstLog.SelectionChanged     += OnMessageTypeListSelectionChanged;
            lstWhisper.SelectionChanged += OnMessageTypeListSelectionChanged;
            lstAdmin.SelectionChanged   += OnMessageTypeListSelectionChanged;

            // ---- Picker wiring -------------------------------------------
            colorPicker.PreviewMouseDown += (_, _) => _mouseButtonDown = true;
            // A mouse-down only sets the flag; mouse-up clears it and commits the final colour to
            // the current swatch and hex box.
            colorPicker.PreviewMouseUp   += ColorPicker_PreviewMouseUp;
            colorPicker.PreviewMouseMove += ColorPicker_PreviewMouseMove;

            // Typing a hex value drives the picker the other way, from text to colour.
            txtColorHex.KeyUp            += TxtColorHex_KeyUp;

            colorPickerBG.PreviewMouseDown += (_, _) => _mouseButtonDown = true;
            // The background picker's mouse-up only clears the flag. The text boxes keep whatever
            // the last mouse-move wrote; there is no final write on release.
            colorPickerBG.PreviewMouseUp   += (_, _) => _mouseButtonDown = false;
            colorPickerBG.PreviewMouseMove += ColorPickerBG_PreviewMouseMove;

            // On focus, each background box becomes the drag target, sets the picker's caption and
            // loads its own hex into the picker, so a drag starts from that box's colour.
            txtColorBG.GotFocus        += (_, _) => HandleBgFocus("txtColorBG",        "SOLID COLOR",       txtColorBG.Text);
            txtGradientColor1.GotFocus += (_, _) => HandleBgFocus("txtGradientColor1", "LINEAR COLOR 1",   txtGradientColor1.Text);
            txtGradientColor2.GotFocus += (_, _) => HandleBgFocus("txtGradientColor2", "LINEAR COLOR 2",   txtGradientColor2.Text);
            txtRadialColor1.GotFocus   += (_, _) => HandleBgFocus("txtRadialColor1",   "RADIAL COLOR 1",   txtRadialColor1.Text);
            txtRadialColor2.GotFocus   += (_, _) => HandleBgFocus("txtRadialColor2",   "RADIAL COLOR 2",   txtRadialColor2.Text);

            // These three handlers also run during SeedBackgroundTab below, because it changes
            // their controls.
            brushTypePicker.SelectionChanged      += BrushTypePicker_SelectionChanged;
            imageStretchPicker.SelectionChanged  += ImageStretchPicker_SelectionChanged;
            transparencySlider.ValueChanged      += TransparencySlider_ValueChanged;

            // Mouse-up on the gradient picker clears the flag, then commits the stop and redraws
            // exactly as one drag step does.
            colorPickerGrad.PreviewMouseDown += (_, _) => _mouseButtonDown = true;
            colorPickerGrad.PreviewMouseUp   += ColorPickerGrad_PreviewMouseUp;
            colorPickerGrad.PreviewMouseMove += ColorPickerGrad_PreviewMouseMove;
            txtGradHex.KeyUp                 += TxtGradHex_KeyUp;

            // Colours the navigation dots from the cached options before any editing begins.
            UpdateDots();

            // Stops 1 to 6 map to the options RainbowGradient1 to RainbowGradient6. A missing
            // option leaves a null entry, which the swatch and bar code skip and the preview
            // renders as transparent.
            for (int i = 1; i <= 6; i++)
            {
                _config.Colors.TryGetValue($"RainbowGradient{i}", out var gv);
                _gradStopColors[i] = gv;
            }

            UpdateGradSwatches();
            UpdateGradBar();
            // Stop 1 is the first edit target. If its hex is empty or invalid, the picker keeps
            // its default colour.
            LoadGradStop(1);
            RenderGradientPreview();

            // Initialise message preview pane so it isn't blank on startup
            MainMessage0a.Document.Blocks.Clear();
            // Placeholder text shown until a message type is picked; HandleListSelection replaces
            // it through RenderModernPreview.
            var initP = new Paragraph { Margin = new Thickness(10, 10, 10, 0) };
            var initRun = new Run("Select a message type from the list to preview its colour.")
            {
                Foreground = (Brush)new BrushConverter().ConvertFromString("#888888")!,
                FontFamily = new System.Windows.Media.FontFamily("Roboto"),
                FontSize = 13
            };
            initP.Inlines.Add(initRun);
            MainMessage0a.Document.Blocks.Add(initP);

            // Seeding changes brushTypePicker, the slider and the stretch picker, and their
            // handlers are already attached above, so they also run during seeding.
            SeedBackgroundTab();
            // The background preview card is built only here, with fixed colours. Later background
            // edits change the grid and box backgrounds, not this card.
            RenderBgPreview();
        }

        // ---- Tab swap -----------------------------------------------------

        private void MainTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignore selection changes that bubbled up from children (e.g.
            // ComboBoxes or ListBoxes) — only act on the outer shell's own
            // SelectionChanged event.
            if (e.Source != mainTabs) return;

            // Shows only the selected tab's save button: index 0 is message colours, 1 is
            // background and 2 is gradient. A SelectedIndex of -1 hides all three.
            int idx = mainTabs.SelectedIndex;
            btnSaveLog.Visibility      = idx == 0 ? Visibility.Visible : Visibility.Collapsed;
            btnSaveBG.Visibility       = idx == 1 ? Visibility.Visible : Visibility.Collapsed;
            btnSaveGradient.Visibility = idx == 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- Single-selection sync across the three message-type lists ----

        /// <summary>
        /// Shared selection-changed handler for the three message-type lists.
        /// Clears the selection in the two other lists, then loads the
        /// selected item's colour into the editor.
        /// </summary>
        private void OnMessageTypeListSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns at once when the call comes from the UnselectAll calls below.
            if (_suppressListSync) return;
            if (sender is not ListBox src) return;

            // The finally block clears the guard even if an UnselectAll throws, so later
            // selections are still handled.
            _suppressListSync = true;
            try
            {
                // Clearing the other two lists keeps at most one selection across all three. The
                // save and drag handlers rely on this when they scan the lists for the first
                // selected item.
                if (src != lstLog     && lstLog.SelectedItem != null)     lstLog.UnselectAll();
                if (src != lstWhisper && lstWhisper.SelectedItem != null) lstWhisper.UnselectAll();
                if (src != lstAdmin   && lstAdmin.SelectedItem != null)   lstAdmin.UnselectAll();
            }
            finally
            {
                _suppressListSync = false;
            }

            // The sender's SelectedItem is the item the user just chose.
            if (src.SelectedItem is ListBoxItem sel && sel.Tag is string key)
                HandleListSelection(key);
        }

        /// <summary>
        /// Loads one message type's stored colour into the editor and writes nothing back. With a
        /// saved hex, the picker, current swatch and hex box take that colour. With none, they keep
        /// what the previous selection left, and the preview pane is not redrawn.
        /// </summary>
        private void HandleListSelection(string paramKey)
        {
            if (string.IsNullOrEmpty(paramKey)) return;

            lblPickerTitle.Text = "EDITING: " + paramKey.ToUpper();

            _config.Colors.TryGetValue(paramKey, out string? saved);

            if (!string.IsNullOrEmpty(saved))
            {
                // Read-only path: load the saved hex into the picker but do NOT
                // call _config.SetColorOption — that's only valid after the
                // user has actually made a change.
                try
                {
                    // The colour and the brush are converted separately from the same string; if
                    // either fails, the rest of this block is skipped.
                    var col = (Color)ColorConverter.ConvertFromString(saved)!;
                    colorPicker.Color           = col;
                    swatchCurrent.Background    = (Brush)new BrushConverter().ConvertFromString(saved)!;
                    txtColorHex.Text            = saved;
                }
                catch { /* bad hex stored in cache, ignore quietly */ }
            }

            // The saved swatch copies the current swatch. When nothing is saved for this type, it
            // therefore shows the colour left by the previous selection, while the saved hex box
            // is blanked.
            swatchSaved.Background = swatchCurrent.Background;
            txtSavedHex.Text       = saved ?? string.Empty;

            // Only paint the preview when there's a stored colour for this
            // type — otherwise we'd be fabricating a colour the file doesn't
            // actually contain.
            if (!string.IsNullOrEmpty(saved) && PreviewData.Entries.ContainsKey(paramKey))
            {
                // This repeats the parse above, so a stored value that failed there also fails
                // here, and the preview pane keeps its previous card.
                try
                {
                    var col = (Color)ColorConverter.ConvertFromString(saved)!;
                    RenderModernPreview(paramKey, col, MainMessage0a);
                }
                catch
                {
                    // Invalid stored hex — preview pane keeps its last content.
                }
            }
        }

        // ---- Color & save tab — picker handlers ---------------------------

        private void ColorPicker_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Ends the drag for every picker, because the flag is shared. It updates the swatch
            // and hex box but neither redraws the preview nor saves.
            _mouseButtonDown = false;
            // FormatHex keeps only RGB, so a picker colour with A=0x80, R=255, G=16, B=0 becomes
            // "#FF1000".
            string hex = FormatHex(colorPicker.Color);
            swatchCurrent.Background = (Brush)new BrushConverter().ConvertFromString(hex)!;
            txtColorHex.Text         = hex;
        }

        private void ColorPicker_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Plain hovering does nothing; only movement with the button held counts as a drag.
            if (!_mouseButtonDown) return;
            string hex = FormatHex(colorPicker.Color);
            swatchCurrent.Background = (Brush)new BrushConverter().ConvertFromString(hex)!;
            txtColorHex.Text         = hex;

            // Find the list that holds the selection; its item's Tag is the colour key.
            ListBoxItem? selected = null;
            // Same scan as BtnSaveLog_Click: the first list with a selected ListBoxItem supplies
            // the key, and OnMessageTypeListSelectionChanged keeps that to one list at most.
            foreach (var lb in new ListBox[] { lstLog, lstWhisper, lstAdmin })
            {
                if (lb.SelectedItem is ListBoxItem lbi) { selected = lbi; break; }
            }
            var paramKey = selected?.Tag as string;
            // With no selection, the swatch and hex box still follow the drag, but there is no
            // preview to draw.
            if (paramKey is null) return;

            // Live preview only. Persistence is deferred to BtnSaveLog_Click so
            // mouse-move events don't write the config on every move.
            if (PreviewData.Entries.ContainsKey(paramKey))
                RenderModernPreview(paramKey, colorPicker.Color, MainMessage0a);
        }

        private void TxtColorHex_KeyUp(object sender, KeyEventArgs e)
        {
            // Runs on every key release. Partial input fails the pattern and changes nothing, so
            // the picker moves only once a complete value is typed. Alpha digits in an eight-digit
            // value do reach the picker, but FormatHex drops them when the colour is saved.
            string input = txtColorHex.Text.Trim();
            if (!HexRegex.IsMatch(input)) return;

            try
            {
                var col = (Color)ColorConverter.ConvertFromString(input)!;
                colorPicker.Color        = col;
                swatchCurrent.Background = (Brush)new BrushConverter().ConvertFromString(input)!;
            }
            catch { /* invalid hex, ignore */ }
        }

        /// <summary>
        /// Persists the picker's colour as six-digit #RRGGBB under the selected item's Tag. It then
        /// mirrors the colour in the saved swatch, the saved hex box and, if such a Border exists,
        /// the nav dot named "dot" plus the key.
        /// </summary>
        private void BtnSaveLog_Click(object sender, RoutedEventArgs e)
        {
            // Reached only via btnSaveLog.Visibility = Visible (set on tab 0).
            ListBoxItem? selected = null;
            foreach (var lb in new ListBox[] { lstLog, lstWhisper, lstAdmin })
            {
                if (lb.SelectedItem is ListBoxItem lbi) { selected = lbi; break; }
            }
            var paramKey = selected?.Tag as string;
            if (paramKey is null) return;

            // The picker is read instead of txtColorHex, so text that never parsed is not saved.
            string hex = FormatHex(colorPicker.Color);
            _config.SetColorOption(paramKey, hex);

            swatchSaved.Background = (Brush)new BrushConverter().ConvertFromString(hex)!;
            txtSavedHex.Text       = hex;

            // Update the matching dot if it exists
            if (FindName("dot" + paramKey) is Border dotBorder)
            {
                try { dotBorder.Background = (Brush)new BrushConverter().ConvertFromString(hex)!; }
                catch { /* invalid hex; dot keeps its previous colour */ }
            }
        }

        // ---- Background tab — handlers ------------------------------------

        private void HandleBgFocus(string which, string label, string? seedHex)
        {
            // The focus target is recorded even when seedHex is blank or invalid. The picker then
            // keeps its previous colour, and a drag writes that colour into this box.
            _lastFocused = which;
            lblBgPickerTarget.Text = label;
            try
            {
                if (!string.IsNullOrWhiteSpace(seedHex))
                    colorPickerBG.Color = (Color)ColorConverter.ConvertFromString(seedHex)!;
            }
            catch { /* bad hex in tab; keep previous picker colour */ }
        }

        /// <summary>
        /// Live drag handler for the background tab. It first mirrors the picker into the focused
        /// box's text and background, then repaints the colour layer only when the selected mode
        /// uses that box.
        /// </summary>
        private void ColorPickerBG_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_mouseButtonDown) return;

            string hex = FormatHex(colorPickerBG.Color);
            var col     = colorPickerBG.Color;

            // Write the live hex into whichever text box owns focus, AND mirror
            // it into that txt's own Background — so the user sees their pick
            // on the matching swatch while dragging inside the picker.
            switch (_lastFocused)
            {
                case "txtColorBG":
                    txtColorBG.Text       = hex;
                    txtColorBG.Background = new SolidColorBrush(col);
                    break;
                case "txtGradientColor1":
                    txtGradientColor1.Text       = hex;
                    txtGradientColor1.Background = new SolidColorBrush(col);
                    break;
                case "txtGradientColor2":
                    txtGradientColor2.Text       = hex;
                    txtGradientColor2.Background = new SolidColorBrush(col);
                    break;
                case "txtRadialColor1":
                    txtRadialColor1.Text       = hex;
                    txtRadialColor1.Background = new SolidColorBrush(col);
                    break;
                case "txtRadialColor2":
                    txtRadialColor2.Text       = hex;
                    txtRadialColor2.Background = new SolidColorBrush(col);
                    break;
            }

            // Live-update the preview on whichever gradient target is active.
            string mode = (brushTypePicker.SelectedItem as ComboBoxItem)?.Content as string ?? string.Empty;

            // Painting depends on both the focused box and the current mode. A drag on a box the
            // mode does not use still edits the box but leaves the layers alone; for example, with
            // "Radial Gradient" selected, dragging while txtGradientColor1 has focus changes only
            // that box.
            switch (_lastFocused)
            {
                case "txtColorBG":
                    if (mode == "Color" || mode == "Image Brush w/Color")
                    {
                        gridColor.Background    = new SolidColorBrush(col);
                        MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
                    }
                    break;
                case "txtGradientColor1":
                case "txtGradientColor2":
                    if (mode == "Linear Gradient" || mode == "Image Brush w/Linear")
                    {
                        // Both boxes are parsed again from their text, so the gradient paints only
                        // when the other box already holds a valid colour.
                        try
                        {
                            var c1  = (Color)ColorConverter.ConvertFromString(txtGradientColor1.Text)!;
                            var c2  = (Color)ColorConverter.ConvertFromString(txtGradientColor2.Text)!;
                            var br  = new LinearGradientBrush();
                            br.GradientStops.Add(new GradientStop(c1, 0));
                            br.GradientStops.Add(new GradientStop(c2, 1));
                            gridColor.Background     = br;
                            MainMessageBG.Background  = new SolidColorBrush(Colors.Transparent);
                        }
                        catch { /* other gradient box holds no valid hex — skip paint */ }
                    }
                    break;
                case "txtRadialColor1":
                case "txtRadialColor2":
                    if (mode == "Radial Gradient" || mode == "Image Brush w/Radial")
                    {
                        try
                        {
                            var c1 = (Color)ColorConverter.ConvertFromString(txtRadialColor1.Text)!;
                            var c2 = (Color)ColorConverter.ConvertFromString(txtRadialColor2.Text)!;
                            var br = new RadialGradientBrush();
                            br.GradientStops.Add(new GradientStop(c1, 0));
                            br.GradientStops.Add(new GradientStop(c2, 1));
                            gridColor.Background     = br;
                            MainMessageBG.Background  = new SolidColorBrush(Colors.Transparent);
                        }
                        catch { /* other gradient box holds no valid hex — skip paint */ }
                    }
                    break;
            }
        }

        /// <summary>
        /// Repaints the preview layers for the chosen mode from the text boxes and _imageBrush;
        /// nothing is saved. Solid and gradient modes write gridColor. Image modes put _imageBrush
        /// into gridBG when one is loaded. Non-image modes clear gridBG.
        /// </summary>
        private void BrushTypePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A change that arrives during a drag is dropped, not queued, so the layers stay as
            // they were until the next selection change.
            if (_mouseButtonDown) return;

            // The mode is the combo item's Content text, compared below with exact labels. An item
            // whose Content is not a string gives "", which matches no case.
            string mode = (brushTypePicker.SelectedItem as ComboBoxItem)?.Content as string ?? string.Empty;

            try
            {
                // Solid modes use txtColorBG's colour when it holds a valid one, else the picker's;
                // the picker holds whichever background box had focus last.
                var col = ConvertHtmlColorToBrush(txtColorBG.Text)?.Color ?? colorPickerBG.Color;
                // Gradient cases parse their two text boxes before assigning anything. An invalid
                // box throws into the outer catch, so no layer changes for that selection.
                switch (mode)
                {
                    case "None":
                        gridColor.Background     = null;
                        gridBG.Background        = null;
                        MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
                        break;

                    case "Color":
                        gridColor.Background     = new SolidColorBrush(col);
                        gridBG.Background        = null;
                        MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
                        break;

                    case "Linear Gradient":
                        var lc1 = (Color)ColorConverter.ConvertFromString(txtGradientColor1.Text)!;
                        var lc2 = (Color)ColorConverter.ConvertFromString(txtGradientColor2.Text)!;
                        var lb  = new LinearGradientBrush();
                        lb.GradientStops.Add(new GradientStop(lc1, 0));
                        lb.GradientStops.Add(new GradientStop(lc2, 1));
                        gridColor.Background     = lb;
                        gridBG.Background        = null;
                        MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
                        break;

                    case "Radial Gradient":
                        var rc1 = (Color)ColorConverter.ConvertFromString(txtRadialColor1.Text)!;
                        var rc2 = (Color)ColorConverter.ConvertFromString(txtRadialColor2.Text)!;
                        var rb  = new RadialGradientBrush();
                        rb.GradientStops.Add(new GradientStop(rc1, 0));
                        rb.GradientStops.Add(new GradientStop(rc2, 1));
                        gridColor.Background     = rb;
                        gridBG.Background        = null;
                        MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
                        break;

                    // With no image loaded, this mode leaves the layers as they were instead of
                    // clearing them.
                    case "Image Brush":
                        // Image-only: image sits in gridBG, colour layer is empty.
                        if (_imageBrush != null)
                        {
                            gridBG.Background        = _imageBrush;
                            gridColor.Background     = null;
                            MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
                        }
                        break;

                    case "Image Brush w/Color":
                        // Image in gridBG + solid colour in gridColor.
                        gridColor.Background     = new SolidColorBrush(col);
                        if (_imageBrush != null)
                        {
                            gridBG.Background        = _imageBrush;
                            MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
                        }
                        break;

                    case "Image Brush w/Linear":
                        // Parsing comes first, so invalid gradient text leaves both layers
                        // untouched, including the image.
                        var iLC1 = (Color)ColorConverter.ConvertFromString(txtGradientColor1.Text)!;
                        var iLC2 = (Color)ColorConverter.ConvertFromString(txtGradientColor2.Text)!;
                        var iLB  = new LinearGradientBrush();
                        iLB.GradientStops.Add(new GradientStop(iLC1, 0));
                        iLB.GradientStops.Add(new GradientStop(iLC2, 1));
                        gridColor.Background     = iLB;
                        if (_imageBrush != null)
                        {
                            gridBG.Background        = _imageBrush;
                            MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
                        }
                        break;

                    case "Image Brush w/Radial":
                        var iRC1 = (Color)ColorConverter.ConvertFromString(txtRadialColor1.Text)!;
                        var iRC2 = (Color)ColorConverter.ConvertFromString(txtRadialColor2.Text)!;
                        var iRB  = new RadialGradientBrush();
                        iRB.GradientStops.Add(new GradientStop(iRC1, 0));
                        iRB.GradientStops.Add(new GradientStop(iRC2, 1));
                        gridColor.Background     = iRB;
                        if (_imageBrush != null)
                        {
                            gridBG.Background        = _imageBrush;
                            MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
                        }
                        break;
                }
            }
            catch { /* invalid hex in a gradient box — skip apply */ }
        }

        private void ImageStretchPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only an ImageBrush currently in gridBG is changed. For example, the label
            // "UniformToFill" parses to Stretch.UniformToFill, while a label that names no Stretch
            // member is ignored. Because _imageBrush is that same object in image modes, the
            // stretch stays with it.
            if (gridBG.Background is ImageBrush ib)
            {
                string label   = (imageStretchPicker.SelectedItem as ComboBoxItem)?.Content as string;
                if (!string.IsNullOrEmpty(label) && Enum.TryParse(label, out Stretch stretch))
                    ib.Stretch = stretch;
            }
        }

        private void TransparencySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The slider value is treated as a 0 to 1 fraction and shown as a whole percentage:
            // 0.35 displays "35%", rounded by N0 with invariant separators.
            transparencyText.Text = string.Format(CultureInfo.InvariantCulture, "{0:N0}%", transparencySlider.Value * 100);
            // Opacity is set on the brush object itself. The same ImageBrush is kept in
            // _imageBrush, so its opacity carries over when the image mode is applied again.
            if (gridBG.Background != null)
                gridBG.Background.Opacity = transparencySlider.Value;
        }

        /// <summary>
        /// Loads a JPG or PNG into a new ImageBrush, applies the current stretch label and slider
        /// opacity, and installs it in gridBG and as _imageBrush, replacing any previous image. The
        /// assignments follow the construction steps, so an exception there leaves _imageBrush,
        /// _imagePathBG and the layers unchanged.
        /// </summary>
        private void BtnSelectImage_Click(object sender, RoutedEventArgs e)
        {
            var open = new OpenFileDialog
            {
                InitialDirectory = @"C:\",
                Filter          = "Image Files(*.jpg; *.jpeg; *.png)|*.jpg;*.jpeg;*.png"
            };
            // Cancel or close returns false rather than true, and the method exits with no change.
            if (open.ShowDialog() != true) return;

            try
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = new Uri(open.FileName);
                bitmap.EndInit();

                var brush = new ImageBrush { ImageSource = bitmap };

                string label = (imageStretchPicker.SelectedItem as ComboBoxItem)?.Content as string;
                if (!string.IsNullOrEmpty(label) && Enum.TryParse(label, out Stretch stretch))
                    brush.Stretch = stretch;

                // The image goes into gridBG whatever mode the combo shows; gridColor is not
                // touched.
                _imageBrush                  = brush;
                gridBG.Background            = brush;
                _imagePathBG                 = open.FileName;
                MainMessageBG.Background      = new SolidColorBrush(Colors.Transparent);

                if (gridBG.Background != null)
                    gridBG.Background.Opacity = transparencySlider.Value;
            }
            catch { /* un-decodable file (corrupt, wrong format) — keep prior background */ }
        }

        private void BtnClearImage_Click(object sender, RoutedEventArgs e)
        {
            // Clear the image layer and forget the stored image; the colour
            // layer (gridColor) is left as it is.
            MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
            gridBG.Background        = null;
            // Resetting to the sentinel makes BtnSaveBG_Click store ImagePath as "None", even for
            // image brush types.
            _imagePathBG             = "None";
            _imageBrush               = null;
        }

        /// <summary>
        /// Collects every background field and persists all of them, whatever mode is selected.
        /// Colours are written with Color.ToString, which gives eight-digit #AARRGGBB, unlike the
        /// six-digit FormatHex used elsewhere; opaque red, for example, becomes "#FFFF0000".
        /// </summary>
        private void BtnSaveBG_Click(object sender, RoutedEventArgs e)
        {
            // Without a selected item, the mode label falls back to "None".
            string mode = (brushTypePicker.SelectedItem as ComboBoxItem)?.Content as string ?? "None";
            // The solid colour comes from txtColorBG when its text parses, and otherwise from the
            // background picker.
            string solidHex = (ConvertHtmlColorToBrush(txtColorBG.Text)?.Color ?? colorPickerBG.Color).ToString();
            string imgPath  = _imagePathBG;
            double opacity  = transparencySlider.Value;
            string stretch  = (imageStretchPicker.SelectedItem as ComboBoxItem)?.Content as string ?? "Fill";

            string linearHex1, linearHex2;
            // An invalid gradient box saves the solid colour in its place, so the save does not
            // fail.
            try { linearHex1 = ((Color)ColorConverter.ConvertFromString(txtGradientColor1.Text)!).ToString(); }
            catch { linearHex1 = solidHex; }
            try { linearHex2 = ((Color)ColorConverter.ConvertFromString(txtGradientColor2.Text)!).ToString(); }
            catch { linearHex2 = solidHex; }

            string radialHex1, radialHex2;
            try { radialHex1 = ((Color)ColorConverter.ConvertFromString(txtRadialColor1.Text)!).ToString(); }
            catch { radialHex1 = solidHex; }
            try { radialHex2 = ((Color)ColorConverter.ConvertFromString(txtRadialColor2.Text)!).ToString(); }
            catch { radialHex2 = solidHex; }

            _config.SetColorOption("BgColor",            solidHex);
            _config.SetColorOption("ImageStretch",       stretch);
            // Invariant culture keeps the decimal point, so 0.5 is stored as "0.5" in any locale,
            // matching the invariant parse in SeedBackgroundTab.
            _config.SetColorOption("Opacity",            opacity.ToString(CultureInfo.InvariantCulture));
            _config.SetColorOption("BgLinearGradient1",  linearHex1);
            _config.SetColorOption("BgLinearGradient2",  linearHex2);
            _config.SetColorOption("BgRadialGradient1",  radialHex1);
            _config.SetColorOption("BgRadialGradient2",  radialHex2);

            // BrushTypeMap turns the combo label into the stored brush name; a label missing from
            // the map stores "None".
            string brushType = Defaults.BrushTypeMap.TryGetValue(mode, out var m) ? m : "None";
            _config.SetColorOption("BrushType", brushType);

            // Ordinal "Image" test: the path is kept only for stored names that contain "Image",
            // and every other type stores "None".
            _config.SetColorOption("ImagePath", brushType.Contains("Image", StringComparison.Ordinal) ? imgPath : "None");
        }

        /// <summary>
        /// Rebuilds the background tab from stored options in a fixed order. The combo, slider and
        /// stretch come first, and their handlers run as a side effect. Then come the five text
        /// boxes, then the image. Last, both layers are cleared and repainted by a switch on the
        /// stored brush name, which overrides whatever the handlers painted.
        /// </summary>
        private void SeedBackgroundTab()
        {
            _config.Colors.TryGetValue("BrushType",     out var savedBrushType);
            _config.Colors.TryGetValue("Opacity",       out var savedOpacity);
            _config.Colors.TryGetValue("ImageStretch",  out var savedStretch);

            // An opacity of 0 also means "not stored": the slider and the final layer opacity are
            // set only when the parsed value is above zero.
            double opacity = 0;
            // Only digits and '.' are kept before the invariant parse. For example, "0.75" parses
            // to 0.75, while a value with no digits fails and opacity stays 0.
            if (!string.IsNullOrWhiteSpace(savedOpacity)
                && double.TryParse(
                    new string(savedOpacity.Where(c => char.IsDigit(c) || c == '.').ToArray()),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var val))
            {
                opacity = val;
            }

            // BrushTypeLabels turns the stored name back into a combo label. Setting SelectedValue
            // here runs BrushTypePicker_SelectionChanged, and the code below then overwrites its
            // layers.
            if (!string.IsNullOrEmpty(savedBrushType) && Defaults.BrushTypeLabels.TryGetValue(savedBrushType, out var labelMatch))
                brushTypePicker.SelectedValue = labelMatch;

            if (opacity > 0) transparencySlider.Value = opacity;

            // Restore the last-saved stretch selection before the image brush
            // is applied below.
            if (!string.IsNullOrEmpty(savedStretch))
                imageStretchPicker.SelectedValue = savedStretch;

            _config.Colors.TryGetValue("BgColor",            out var bgHex);
            // Touch colorPickerBG.Color only if bgHex parses as a valid colour.
            try
            {
                if (!string.IsNullOrWhiteSpace(bgHex))
                    colorPickerBG.Color = (Color)ColorConverter.ConvertFromString(bgHex)!;
            }
            catch { /* bad hex in config; keep picker default and let user re-pick */ }
            // The text is copied raw even when invalid, so the user can see and correct it; only
            // the box background depends on the value parsing.
            txtColorBG.Text = bgHex ?? string.Empty;
            SafeSetBackground(txtColorBG, bgHex);

            _config.Colors.TryGetValue("BgLinearGradient1", out var aHex);
            _config.Colors.TryGetValue("BgLinearGradient2", out var bHex);
            txtGradientColor1.Text = aHex ?? string.Empty;
            txtGradientColor2.Text = bHex ?? string.Empty;
            SafeSetBackground(txtGradientColor1, aHex);
            SafeSetBackground(txtGradientColor2, bHex);

            _config.Colors.TryGetValue("BgRadialGradient1", out var rHex1);
            _config.Colors.TryGetValue("BgRadialGradient2", out var rHex2);
            txtRadialColor1.Text = rHex1 ?? string.Empty;
            txtRadialColor2.Text = rHex2 ?? string.Empty;
            SafeSetBackground(txtRadialColor1, rHex1);
            SafeSetBackground(txtRadialColor2, rHex2);

            _config.Colors.TryGetValue("ImagePath", out var picPath);
            _imagePathBG = "None";
            if (!string.IsNullOrEmpty(picPath) && picPath != "None")
            {
                try
                {
                    // A path that starts with a drive letter and backslash, or with two
                    // backslashes, is used as is. Anything else is taken as relative to the config
                    // folder; for example, "bg.png" becomes that folder plus "bg.png".
                    if (!Regex.IsMatch(picPath, @"^[a-zA-Z]:\\|^\\\\"))
                        picPath = Path.Combine(_config.ConfigFolder, picPath);

                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // UriKind.Absolute throws on a path that is still not absolute, and the catch
                    // turns that into no image.
                    bi.UriSource = new Uri(picPath, UriKind.Absolute);
                    bi.EndInit();
                    _imageBrush   = new ImageBrush(bi);
                    // _imagePathBG is set only after the brush is built, so a failed load keeps
                    // the "None" sentinel.
                    _imagePathBG = picPath;
                }
                catch { _imageBrush = null; /* file path in config missing or unreadable */ }
            }
            else
            {
                _imageBrush = null;
            }

            // All three surfaces are reset before the switch. A stored type with missing or
            // invalid colours then shows an empty layer instead of what the combo handler painted.
            MainMessageBG.Background = new SolidColorBrush(Colors.Transparent);
            gridColor.Background     = null;
            gridBG.Background        = null;

            // Switches on the stored name, not the combo label; an unknown or null name leaves
            // both layers empty.
            switch (savedBrushType)
            {
                case "Color":
                    gridBG.Background = ConvertHtmlColorToBrush(bgHex);
                    break;

                case "Linear":
                    var lC1 = ConvertHtmlColorToBrush(aHex);
                    var lC2 = ConvertHtmlColorToBrush(bHex);
                    // The gradient is drawn only if both stored stops parse; otherwise gridBG
                    // stays null.
                    if (lC1 != null && lC2 != null)
                    {
                        var lb = new LinearGradientBrush();
                        lb.GradientStops.Add(new GradientStop(lC1.Color, 0));
                        lb.GradientStops.Add(new GradientStop(lC2.Color, 1));
                        gridBG.Background = lb;
                    }
                    break;

                case "Radial":
                    var rC1 = ConvertHtmlColorToBrush(rHex1);
                    var rC2 = ConvertHtmlColorToBrush(rHex2);
                    if (rC1 != null && rC2 != null)
                    {
                        var rb = new RadialGradientBrush();
                        rb.GradientStops.Add(new GradientStop(rC1.Color, 0));
                        rb.GradientStops.Add(new GradientStop(rC2.Color, 1));
                        gridBG.Background = rb;
                    }
                    break;

                case "ImageOnly":
                case "ImageColor":
                case "ImageLinear":
                case "ImageRadial":
                    // Image always goes to gridBG — colour mods go to gridColor.
                    if (_imageBrush != null)
                    {
                        gridBG.Background = _imageBrush;
                        // Stretch is reapplied from the raw stored value, because _imageBrush was
                        // built without it.
                        if (!string.IsNullOrEmpty(savedStretch) && Enum.TryParse(savedStretch, out Stretch storedStretch))
                            try { ((ImageBrush)gridBG.Background!).Stretch = storedStretch; } catch { }
                    }
                    if (savedBrushType == "ImageColor")
                    {
                        gridColor.Background = ConvertHtmlColorToBrush(bgHex);
                    }
                    else if (savedBrushType == "ImageLinear")
                    {
                        var lc1 = ConvertHtmlColorToBrush(aHex);
                        var lc2 = ConvertHtmlColorToBrush(bHex);
                        if (lc1 != null && lc2 != null)
                        {
                            var lb = new LinearGradientBrush();
                            lb.GradientStops.Add(new GradientStop(lc1.Color, 0));
                            lb.GradientStops.Add(new GradientStop(lc2.Color, 1));
                            gridColor.Background = lb;
                        }
                    }
                    else if (savedBrushType == "ImageRadial")
                    {
                        var rc1 = ConvertHtmlColorToBrush(rHex1);
                        var rc2 = ConvertHtmlColorToBrush(rHex2);
                        if (rc1 != null && rc2 != null)
                        {
                            var rb = new RadialGradientBrush();
                            rb.GradientStops.Add(new GradientStop(rc1.Color, 0));
                            rb.GradientStops.Add(new GradientStop(rc2.Color, 1));
                            gridColor.Background = rb;
                        }
                    }
                    break;
            }

            // Applies to whichever brush ended up in gridBG, image or colour. With opacity 0, the
            // brush keeps its default opacity of 1.
            if (gridBG.Background != null && opacity > 0)
                gridBG.Background.Opacity = opacity;
        }

        // ---- Gradient tab -------------------------------------------------

        private void BtnGradStop_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string tag && int.TryParse(tag, out int stopNum))
                LoadGradStop(stopNum);
        }

        /// <summary>
        /// Switches the edit target and loads that stop's stored hex into the picker and hex box.
        /// With an empty or invalid stop, both keep the previous stop's colour, and a drag or typed
        /// value then replaces it.
        /// </summary>
        private void LoadGradStop(int stopNum)
        {
            _activeGradStop = stopNum;
            lblGradStop.Text = $"EDITING: STOP {stopNum}";

            _gradStopColors.TryGetValue(stopNum, out string? current);
            if (!string.IsNullOrEmpty(current))
            {
                try
                {
                    colorPickerGrad.Color = (Color)ColorConverter.ConvertFromString(current)!;
                    txtGradHex.Text       = current;
                }
                catch { /* stop has invalid hex in config; keep picker default */ }
            }
        }

        private void ColorPickerGrad_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            _mouseButtonDown = false;
            string hex = FormatHex(colorPickerGrad.Color);
            // The stop is written as six-digit hex, then the swatches, bar and preview are redrawn
            // from _gradStopColors.
            _gradStopColors[_activeGradStop] = hex;
            txtGradHex.Text = hex;
            UpdateGradSwatches();
            UpdateGradBar();
            RenderGradientPreview();
        }

        private void ColorPickerGrad_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (!_mouseButtonDown) return;
            string hex = FormatHex(colorPickerGrad.Color);
            _gradStopColors[_activeGradStop] = hex;
            txtGradHex.Text = hex;
            UpdateGradSwatches();
            UpdateGradBar();
            RenderGradientPreview();
        }

        private void TxtGradHex_KeyUp(object sender, KeyEventArgs e)
        {
            string input = txtGradHex.Text.Trim();
            // The six-digit pattern means partial input such as "#FF80" changes nothing, and alpha
            // cannot be entered here.
            if (!SixHexRegex.IsMatch(input)) return;

            try
            {
                // The pattern lets the '#' be left out, but the converter needs it.
                string hex = "#" + input.TrimStart('#');
                var col = (Color)ColorConverter.ConvertFromString(hex)!;
                colorPickerGrad.Color          = col;
                // Stored with '#' added, so every stop value has the same form; the hex box itself
                // is not rewritten.
                _gradStopColors[_activeGradStop] = hex;
                UpdateGradSwatches();
                UpdateGradBar();
                RenderGradientPreview();
            }
            catch { /* invalid hex */ }
        }

        /// <summary>
        /// Writes all six stops, not only the edited one; a missing stop is written as an empty
        /// string.
        /// </summary>
        private void BtnSaveGradient_Click(object sender, RoutedEventArgs e)
        {
            // Reached only via btnSaveGradient.Visibility = Visible (set on tab 2).
            for (int i = 1; i <= 6; i++)
            {
                _gradStopColors.TryGetValue(i, out string? stopColor);
                _config.SetColorOption($"RainbowGradient{i}", stopColor ?? string.Empty);
            }
        }

        /// <summary>
        /// Rebuilds the horizontal bar brush from scratch. Stop i sits at offset (i-1)/5, so stops
        /// 1 to 6 fall at 0, 0.2, 0.4, 0.6, 0.8 and 1.0. Empty or invalid stops are skipped and the
        /// brush blends across the gap; without stop 3, it runs from stop 2 at 0.2 straight to stop
        /// 4 at 0.6.
        /// </summary>
        private void UpdateGradBar()
        {
            var gb = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint   = new Point(1, 0)
            };
            for (int i = 1; i <= 6; i++)
            {
                _gradStopColors.TryGetValue(i, out string? hex);
                if (string.IsNullOrEmpty(hex)) continue;
                try
                {
                    var c = (Color)ColorConverter.ConvertFromString(hex)!;
                    gb.GradientStops.Add(new GradientStop(c, (i - 1) / 5.0));
                }
                catch { /* stop slot has invalid hex; skip without breaking the gradient */ }
            }
            gradBarPreview.Background = gb;
        }

        /// <summary>
        /// Colours the buttons btnGrad1 to btnGrad6 from the stops. A missing button or an empty
        /// stop is skipped, and that button keeps its earlier background.
        /// </summary>
        private void UpdateGradSwatches()
        {
            for (int i = 1; i <= 6; i++)
            {
                if (FindName($"btnGrad{i}") is Button btn)
                {
                    _gradStopColors.TryGetValue(i, out string? hex);
                    if (!string.IsNullOrEmpty(hex))
                    {
                        try { btn.Background = (Brush)new BrushConverter().ConvertFromString(hex)!; }
                        catch { /* invalid hex; button keeps its previous background */ }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the six configured rainbow-gradient stop colours in stop-1..stop-6 order.
        /// Empty or unparsable slots return <see cref="Colors.Transparent"/>.
        /// </summary>
        private IList<Color> GetRainbowStopColors()
        {
            var colors = new List<Color>();
            for (int i = 1; i <= 6; i++)
            {
                _gradStopColors.TryGetValue(i, out string? hex);
                if (string.IsNullOrEmpty(hex))
                {
                    colors.Add(Colors.Transparent);
                    continue;
                }
                try { colors.Add((Color)ColorConverter.ConvertFromString(hex)!); }
                catch { colors.Add(Colors.Transparent); /* invalid hex; contribute nothing */ }
            }
            // Always holds six entries, so index i-1 matches stop i even when slots are empty.
            return colors;
        }

        private void RenderGradientPreview()
        {
            // Clears and rebuilds the gradient preview on every call: timestamp and name runs, a
            // line break, then a body run coloured by the six stops.
            MainMessage0grad.Document.Blocks.Clear();
            var p = new Paragraph();

            foreach (var inline in ChatMessageBuilder.Build("[10:40 PM]", "#A0A0A0", null, false, true, false, false, false, null, null, null))  p.Inlines.Add(inline);
            foreach (var inline in ChatMessageBuilder.Build(" dC",       "Green", null, true, false, false, false, false, null, null, null))  p.Inlines.Add(inline);
            p.Inlines.Add(new LineBreak());
            // Rainbow gradient drives the body colour; no solid ForegroundColor layered on top.
            foreach (var inline in ChatMessageBuilder.Build(
                "Preview message text appears here.", null, null, false, false, false, false, true, GetRainbowStopColors(), null, null))
                p.Inlines.Add(inline);

            MainMessage0grad.Document.Blocks.Add(p);
        }

        // ---- Background tab — chat preview (always chat-card style) -------

        private void RenderBgPreview()
        {
            // Replaces any existing blocks with one chat card, wrapped in a BlockUIContainer with
            // zero margin and padding.
            MainMessageBG.Document.Blocks.Clear();

            var chatCard = CardBuilder.BuildChatCard(
                name:                  "dC",
                time:                  "10:40 PM",
                message:               "Preview message text appears here. This is how a message can appear.",
                nameColor:             "#008000",
                messageColor:          "#FFFFFF",
                nameSignatureGreen:    false,
                signatureVerifiedHex:  "#A0A0A0");

            var bucBG = new BlockUIContainer(chatCard);
            bucBG.Margin  = new Thickness(0);
            bucBG.Padding = new Thickness(0);
            MainMessageBG.Document.Blocks.Add(bucBG);
        }

        // ---- Preview routing ---------------------------------------------

        /// <summary>
        /// Renders the per-parameter preview into rtb, routing by PreviewData.
        ///
        /// Routing tree (one branch per Type):
        ///   Chat     → CardBuilder.BuildChatCard (xamlKey "Time" also colours the timestamp)
        ///   Whisper  → CardBuilder.BuildWhisperCard
        ///   Pill     → CardBuilder.BuildEventPill
        ///   Accent   → CardBuilder.BuildAccentCard
        /// Other types leave the preview empty.
        /// </summary>
        private static void RenderModernPreview(string paramKey, Color liveColor, RichTextBox rtb)
        {
            // Cleared first, so an unknown key or an unhandled card type leaves the pane empty.
            rtb.Document.Blocks.Clear();

            if (!PreviewData.Entries.TryGetValue(paramKey, out var entry)) return;

            // Cards take hex strings, so alpha is dropped; a half-transparent red is passed as
            // "#FF0000".
            string liveHex = FormatHex(liveColor);

            FrameworkElement? ui = null;
            switch (entry.Type)
            {
                case PreviewData.CardType.Chat:
                    // Only the Time key sets the signature flag and also gives the signature the
                    // live colour.
                    if (paramKey == "Time")
                        ui = CardBuilder.BuildChatCard(
                            name: "dC", time: "10:40 PM",
                            message: "Preview message text appears here.",
                            nameColor: "#008000", messageColor: liveHex,
                            nameSignatureGreen: true, signatureVerifiedHex: liveHex);
                    else
                        ui = CardBuilder.BuildChatCard(
                            name: "dC", time: "10:40 PM",
                            message: "Preview message text appears here.",
                            nameColor: "#008000", messageColor: liveHex,
                            nameSignatureGreen: false, signatureVerifiedHex: "#A0A0A0");
                    break;

                case PreviewData.CardType.Whisper:
                    // The whisper card uses the live colour for two colour arguments and takes its
                    // text and header from the entry.
                    ui                  = CardBuilder.BuildWhisperCard("dC", "10:40 PM", entry.BodyText, liveHex, liveHex, entry.HeaderOrIconKind);
                    break;

                case PreviewData.CardType.Pill:
                    // The pill gets no live colour; its look comes entirely from the entry.
                    ui = CardBuilder.BuildEventPill(entry.HeaderOrIconKind, entry.BodyText, entry.IconKindOrPillColor, "10:40 PM");
                    break;

                case PreviewData.CardType.Accent:
                    ui                  = CardBuilder.BuildAccentCard(entry.HeaderOrIconKind, entry.BodyText, "10:40 PM", liveHex, entry.IconKindOrPillColor, "");
                    break;
            }

            if (ui != null)
            {
                var buc = new BlockUIContainer(ui);
                buc.Margin  = new Thickness(0);
                buc.Padding = new Thickness(0);
                rtb.Document.Blocks.Add(buc);
            }
        }

        // ---- Nav dots refresh ---------------------------------------------

        private void UpdateDots()
        {
            // Dot name → option key, see Defaults.DotMap.
            foreach (var pair in Defaults.DotMap)
            {
                string dotName = pair.Key;
                string optKey  = pair.Value;

                // A dot is coloured only if the element exists, is a Border and its option has a
                // non-empty hex; otherwise it keeps its current background.
                if (FindName(dotName) is Border dot
                    && _config.Colors.TryGetValue(optKey, out var hex)
                    && !string.IsNullOrEmpty(hex))
                {
                    try { dot.Background = (Brush)new BrushConverter().ConvertFromString(hex)!; }
                    catch { /* invalid hex in cache; dot keeps its previous colour */ }
                }
            }
        }

        // ---- Revert / defaults --------------------------------------------

        private void BtnDefault_Click(object sender, RoutedEventArgs e)
        {
            // A failure while writing the defaults must not crash the window;
            // the UI is left as it was and the user can retry.
            try
            {
                // Defaults are written in bulk and the cache is refreshed before _config.Colors is
                // read again, so the redraw below sees the new values.
                _config.SetColorOptionsBulk(Defaults.DefaultColorOptions);
                _config.RefreshCache();

                UpdateDots();

                // Only the dots and the gradient tab are reloaded here; the message editor and
                // background tab keep their current on-screen values.
                for (int i = 1; i <= 6; i++)
                {
                    _config.Colors.TryGetValue($"RainbowGradient{i}", out string? gv);
                    _gradStopColors[i] = gv;
                }
                UpdateGradSwatches();
                UpdateGradBar();
                RenderGradientPreview();
            }
            catch (Exception ex)
            {
                // The failure is reported only on the standard error stream; no dialog is shown.
                System.Console.Error.WriteLine("Default reset failed: " + ex.Message);
            }
        }

        // ---- Application shutdown -----------------------------------------

        private void OnClosed(object? sender, EventArgs e)
        {
            // Forces a full collection, then blocks until the finalizers it queued have run.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        // ---- Helpers ------------------------------------------------------

        private static string FormatHex(Color c)
            => string.Format(CultureInfo.InvariantCulture, "#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);

        /// <summary>
        /// Returns null for blank or unparsable text instead of throwing, so callers can fall back
        /// with ??. "#FF0000" gives a red brush, and named colours such as "Red" also parse.
        /// </summary>
        private static SolidColorBrush? ConvertHtmlColorToBrush(string? htmlColor)
        {
            if (string.IsNullOrWhiteSpace(htmlColor)) return null;
            try { return new SolidColorBrush((Color)ColorConverter.ConvertFromString(htmlColor)!); }
            catch { return null; } // unrecognized/invalid color string
        }

        /// <summary>
        /// Applies a solid-colour brush to a Control's Background if htmlColor parses
        /// to a valid brush; otherwise leaves the Background untouched. Used by
        /// SeedBackgroundTab so a single malformed cached value can't poison the
        /// entire UI.
        /// </summary>
        private static void SafeSetBackground(Control target, string? htmlColor)
        {
            var brush = ConvertHtmlColorToBrush(htmlColor);
            if (brush != null) target.Background = brush;
        }
    }
}
