/*
 * Restyles an avatar Border from a color hex string and the configured avatar style. The style
 * name from settings is parsed with a Flat fallback, AvatarBrushFactory builds the appearance, and
 * its fill, shape, stroke and text color are copied onto the border and its child.
 */
using System;
using LogCastle.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace LogCastle.Views
{
    public static class CardTemplateHelper
    {
        private static readonly System.Windows.Media.Brush DefaultAvatarForeground = System.Windows.Media.Brushes.White;
        public static void ApplyAvatarAppearance(Border border, string nameColorHex)
        {
            border.Tag       = nameColorHex;
            // A missing settings or config object passes null here, which ParseAvatarStyle maps to
            // Flat.
            AvatarStyle style = ParseAvatarStyle(App.Settings?.Config?.AvatarStyle);
            AvatarAppearance ap = AvatarBrushFactory.Build(nameColorHex, style);
            border.Background  = ap.Fill;
            border.CornerRadius = ap.CornerRadius;
            border.Clip         = ap.Clip;
            if (ap.Stroke != null)
            {
                border.BorderBrush     = ap.Stroke;
                border.BorderThickness = new System.Windows.Thickness(ap.StrokeThickness);
            }
            else
            {
                // Cleared explicitly so a border restyled after a stroked style doesn't keep the
                // old outline.
                border.BorderBrush     = null;
                border.BorderThickness = new System.Windows.Thickness(0);
            }
            ApplyForegroundToChild(border.Child, ap.ForegroundBrush);
        }
        private static void ApplyForegroundToChild(System.Windows.UIElement child, Brush foreground)
        {
            // Only a TextBlock or PackIcon child is recolored; any other child, or none, is left
            // unchanged.
            if (child is TextBlock tb) { tb.Foreground = foreground; return; }
            if (child is PackIcon icon) { icon.Foreground = foreground; return; }
        }
        private static AvatarStyle ParseAvatarStyle(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return AvatarStyle.Flat;
            // Matching ignores case, and unknown names also fall back to Flat.
            return Enum.TryParse<AvatarStyle>(name, ignoreCase: true, out var s) ? s : AvatarStyle.Flat;
        }

    }
}
