using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ColorConfigure.Controls
{
    /// <summary>
    /// Turns one piece of chat text into styled runs: a grey timestamp, a bold name, or a body
    /// coloured solid, along the rainbow stops, or with a radial gradient of them.
    /// </summary>
    public static class ChatMessageBuilder
    {
        private static readonly Color TimestampGrey = Color.FromRgb(0xA0, 0xA0, 0xA0);

        public static IEnumerable<Inline> Build(
            string text, string? foregroundHex, string? backgroundHex, bool bold, bool isTimestamp,
            bool italic, bool radial, bool rainbow, IList<Color>? gradientStops, string? fontFamily,
            double? fontSize)
        {
            var inlines = new List<Inline>();
            if (string.IsNullOrEmpty(text)) return inlines;

            Color? foreground = ParseColor(foregroundHex) ?? (isTimestamp ? TimestampGrey : null);
            Color? background = ParseColor(backgroundHex);

            // Unset or unparsable stops arrive as transparent and would paint invisible letters,
            // so only the visible stops take part in the gradient.
            var stops = (gradientStops ?? Array.Empty<Color>()).Where(c => c.A != 0).ToList();

            if (rainbow && stops.Count > 0)
            {
                // Text elements keep surrogate pairs and combining marks in one run, so an emoji is
                // never split into two halves with different colours.
                var parts = new List<string>();
                var e = StringInfo.GetTextElementEnumerator(text);
                while (e.MoveNext()) parts.Add(e.GetTextElement());

                for (int i = 0; i < parts.Count; i++)
                {
                    double t = parts.Count == 1 ? 0 : (double)i / (parts.Count - 1);
                    inlines.Add(MakeRun(parts[i], new SolidColorBrush(ColorAt(stops, t)), background, bold, italic, fontFamily, fontSize));
                }
                return inlines;
            }

            Brush? brush = foreground is Color fg ? new SolidColorBrush(fg) : null;
            if (radial && stops.Count > 0)
            {
                var radialBrush = new RadialGradientBrush();
                for (int i = 0; i < stops.Count; i++)
                    radialBrush.GradientStops.Add(new GradientStop(stops[i], stops.Count == 1 ? 0 : (double)i / (stops.Count - 1)));
                brush = radialBrush;
            }

            inlines.Add(MakeRun(text, brush, background, bold, italic, fontFamily, fontSize));
            return inlines;
        }

        /// <summary>
        /// Parses a hex value or a colour name such as "Green"; null, blank or unknown text gives
        /// null so that the run keeps the inherited colour.
        /// </summary>
        internal static Color? ParseColor(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            try { return (Color)ColorConverter.ConvertFromString(text)!; }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Blends between the two stops that surround position t (0..1), with the stops spread
        /// evenly along the text.
        /// </summary>
        private static Color ColorAt(IReadOnlyList<Color> stops, double t)
        {
            if (stops.Count == 1) return stops[0];
            double pos = t * (stops.Count - 1);
            int i = Math.Min((int)pos, stops.Count - 2);
            double f = pos - i;
            Color a = stops[i], b = stops[i + 1];
            return Color.FromArgb(
                (byte)Math.Round(a.A + (b.A - a.A) * f),
                (byte)Math.Round(a.R + (b.R - a.R) * f),
                (byte)Math.Round(a.G + (b.G - a.G) * f),
                (byte)Math.Round(a.B + (b.B - a.B) * f));
        }

        private static Run MakeRun(string text, Brush? foreground, Color? background, bool bold, bool italic,
            string? fontFamily, double? fontSize)
        {
            var run = new Run(text);
            if (foreground != null) run.Foreground = foreground;
            if (background is Color bg) run.Background = new SolidColorBrush(bg);
            if (bold) run.FontWeight = FontWeights.Bold;
            if (italic) run.FontStyle = FontStyles.Italic;
            if (!string.IsNullOrWhiteSpace(fontFamily)) run.FontFamily = new FontFamily(fontFamily);
            if (fontSize is double size) run.FontSize = size;
            return run;
        }
    }
}
