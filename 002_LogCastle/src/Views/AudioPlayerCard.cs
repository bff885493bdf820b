/*
 * Builds a self-contained audio row: a card holding a play/pause icon button and a trimmed name
 * label, stacked above a hidden MediaElement that does the playback. The Click handler and the
 * MediaEnded handler share one captured isPlaying flag and the play icon, so each keeps icon and
 * flag in step with the player. The returned control carries "Audio: " plus the name in its Tag.
 */
using System.Windows;
using System.Windows.Controls;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views;

public static class AudioPlayerCard
{
    public static UserControl Create(string mediaUrl, string displayName)
    {
        var uc = new UserControl { Margin = new Thickness(0, 4, 0, 4) };

        var border = new Border
        {
            CornerRadius    = new CornerRadius(8),
            Padding         = new Thickness(10, 8, 10, 8),
        };
        border.SetResourceReference(Border.BackgroundProperty, "MaterialDesignCardBackground");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var playIcon = new PackIcon { Kind = PackIconKind.Play, Width = 20, Height = 20 };
        var playBtn = new Button { Width = 36, Height = 36, Padding = new Thickness(0) };
        // If the theme style is not found, the button keeps its default look.
        if (Application.Current.TryFindResource("MaterialDesignIconButton") is Style s)
            playBtn.Style = s;
        playBtn.Content = playIcon;
        Grid.SetColumn(playBtn, 0);

        var nameTxt = new TextBlock
        {
            Text              = displayName,
            FontSize          = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming      = TextTrimming.CharacterEllipsis,
            Margin            = new Thickness(8, 0, 8, 0),
        };
        nameTxt.SetResourceReference(TextBlock.ForegroundProperty, "MaterialDesignBody");
        Grid.SetColumn(nameTxt, 1);

        // Manual loaded and unloaded behaviour is what lets the Click handler drive the player
        // through Play and Pause; the element stays collapsed because only its sound is used.
        var player = new MediaElement
        {
            LoadedBehavior   = MediaState.Manual,
            UnloadedBehavior = MediaState.Manual,
            Volume           = 0.8,
            Visibility       = System.Windows.Visibility.Collapsed,
        };

        bool isPlaying = false;
        playBtn.Click += (_, _) =>
        {
            if (!isPlaying)
            {
                // If building the absolute Uri or starting playback throws, the flag and icon are
                // left as they were, so the next click simply tries again.
                try
                {
                    // The source is assigned on the first play only, so a resume after pause goes on
                    // from where it paused.
                    if (player.Source == null) player.Source = new Uri(mediaUrl, UriKind.Absolute);
                    player.Play();
                    playIcon.Kind = PackIconKind.Pause;
                    isPlaying = true;
                }
                catch { /* can't reach audio file */ }
            }
            else
            {
                player.Pause();
                playIcon.Kind = PackIconKind.Play;
                isPlaying = false;
            }
        };
        player.MediaEnded += (_, _) =>
        {
            // Stop rewinds to the start, so after the track ends the next click plays it from the
            // beginning with the Source already set.
            player.Stop();
            playIcon.Kind = PackIconKind.Play;
            isPlaying = false;
        };

        grid.Children.Add(playBtn);
        grid.Children.Add(nameTxt);
        border.Child = grid;

        var stack = new StackPanel();
        stack.Children.Add(border);
        stack.Children.Add(player);
        uc.Content = stack;
        uc.Tag = "Audio: " + displayName;
        return uc;
    }
}
