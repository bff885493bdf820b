using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;

namespace LogCastle.Controls;

/// <summary>
/// Translates what the user is about to write: the text goes through the translation service
/// into the chosen language, is shown, and is put on the clipboard to paste into the chat client.
/// The switch is translation's master switch, shared with the tabs' language buttons.
/// </summary>
public sealed class TranslationComposer : UserControl
{
    private readonly CheckBox _switch;
    private readonly StackPanel _body = new() { Margin = new Thickness(0, 6, 0, 0) };
    private readonly ComboBox _language = new() { Width = 70, Margin = new Thickness(0, 0, 6, 0) };
    private readonly TextBox _input = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 48 };
    private readonly TextBox _output = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly TextBlock _status = new() { Opacity = 0.7, Margin = new Thickness(0, 2, 0, 0) };
    private bool _enabled;

    public event EventHandler? EnabledChanged;

    public TranslationComposer()
    {
        _switch = new CheckBox { Content = "Translate" };
        _switch.Click += (_, _) => SetEnabled(_switch.IsChecked == true);

        _language.ItemsSource = App.Translation.Languages;
        // English is the language incoming whispers are translated into, so the other side of a
        // conversation is most likely one of the others.
        _language.SelectedItem = App.Translation.Languages.First(l => l != "en");
        var translate = new Button { Content = "Translate & copy" };
        translate.Click += async (_, _) => await TranslateAsync();
        var actions = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        actions.Children.Add(_language);
        actions.Children.Add(translate);

        _body.Children.Add(_input);
        _body.Children.Add(actions);
        _body.Children.Add(_output);
        _body.Children.Add(_status);

        var root = new StackPanel();
        root.Children.Add(_switch);
        root.Children.Add(_body);
        Content = root;

        _enabled = App.Settings.Config.TranslationEnabled;
        ShowState();
    }

    /// <summary>
    /// Switches translation on or off and saves it; EnabledChanged fires only on a real change, so
    /// the tabs' buttons that call this do not loop back.
    /// </summary>
    public void SetEnabled(bool enabled)
    {
        bool changed = _enabled != enabled;
        _enabled = enabled;
        ShowState();
        if (!changed) return;
        App.Settings.Config.TranslationEnabled = enabled;
        App.Settings.Save();
        EnabledChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ShowState()
    {
        _switch.IsChecked = _enabled;
        _body.Visibility = _enabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private async Task TranslateAsync()
    {
        if (string.IsNullOrWhiteSpace(_input.Text) || _language.SelectedItem is not string target) return;
        _output.Text = await App.Translation.TranslateAsync(_input.Text, target);
        // Another program may hold the clipboard open for a moment; the text stays shown to copy.
        try
        {
            Clipboard.SetText(_output.Text);
            _status.Text = "Copied to the clipboard.";
        }
        catch (COMException)
        {
            _status.Text = "The clipboard is busy; copy the text above.";
        }
    }
}
