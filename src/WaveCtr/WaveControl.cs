/*
 * Turns ring-buffered sample lines into a picture. DrawLines picks the shown lines, finds one
 * shared min and max over the window, and draws each line as a polyline on a white background with
 * its name and the first and last sample times. It then hands the visual to GDIDraw.Render; the
 * result appears on screen only after a separate mGDIDraw.RefreshBitMap call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WaveCtr
{
    /// <summary>
    /// Draws the waveform into the bitmap that mGDIDraw holds.
    /// </summary>
    public class WaveControl
    {
        public GDIDraw mGDIDraw;

        public WaveControl(Image image)
        {
            mGDIDraw = new GDIDraw(image);
        }

        /// <summary>
        /// Draws each shown line over the count samples from first on (ring buffer indexes wrap),
        /// all on one vertical scale fitted to their min..max, with its name, and the first and
        /// last sample's time.
        /// </summary>
        public void DrawLines(string[] names, bool[] isShow, int[][] data, uint[] time, int first, int count, int width, int height)
        {
            List<int> lines = new List<int>();
            int min = int.MaxValue;
            int max = int.MinValue;
            for (int i = 0; names != null && i < names.Length; i++)
            {
                if (isShow[i] == false)
                    continue;
                lines.Add(i);
                for (int k = 0; k < count; k++)
                {
                    // The modulo wraps into the ring buffer: with 100 slots, first 90 and k 15,
                    // the sample read is index 5.
                    min = Math.Min(min, data[i][(first + k) % data[i].Length]);
                    max = Math.Max(max, data[i][(first + k) % data[i].Length]);
                }
            }

            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, width, height));
                // With no samples or no shown line, only the white background is drawn, so the
                // untouched int.MaxValue and int.MinValue bounds are never used.
                if (count > 0 && lines.Count > 0)
                {
                    // Spreads the samples over width-1 pixels: width 101 and count 51 give 2
                    // pixels per sample; Math.Max avoids a zero divisor when count is 1.
                    double xScale = (width - 1) / Math.Max(1.0, count - 1);
                    // The double cast keeps max-min from overflowing int. When all values are
                    // equal, Math.Max keeps the scale finite. For height 201, min -50 and max 50,
                    // yScale is 2.
                    double yScale = (height - 1) / Math.Max(1.0, (double)max - min);
                    for (int n = 0; n < lines.Count; n++)
                    {
                        int i = lines[n];
                        Brush brush = new SolidColorBrush(LineColor(i));
                        StreamGeometry geometry = new StreamGeometry();
                        using (StreamGeometryContext ctx = geometry.Open())
                        {
                            // Measuring down from max puts the largest value at y 0 and the
                            // smallest at height-1, since WPF's y axis grows downward.
                            ctx.BeginFigure(new Point(0, (max - data[i][first % data[i].Length]) * yScale), false, false);
                            for (int k = 1; k < count; k++)
                                ctx.LineTo(new Point(k * xScale, (max - data[i][(first + k) % data[i].Length]) * yScale), true, false);
                        }
                        dc.DrawGeometry(null, new Pen(brush, 1), geometry);
                        // Names stack 16 pixels apart in the order of the shown lines, each in its
                        // line's colour.
                        dc.DrawText(Text(names[i], brush), new Point(4, 4 + n * 16));
                    }
                    dc.DrawText(Text(TimeText(time[first % time.Length]), Brushes.Black), new Point(4, height - 20));
                    FormattedText last = Text(TimeText(time[(first + count - 1) % time.Length]), Brushes.Black);
                    // The last time is right-aligned by measuring its formatted width.
                    dc.DrawText(last, new Point(width - last.Width - 4, height - 20));
                }
            }
            mGDIDraw.Render(visual, width, height);
        }

        private static FormattedText Text(string text, Brush brush)
        {
            return new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12, brush, 1.0);
        }

        // GPS time in Unix seconds, as UTC.
        private static string TimeText(uint unixTime)
        {
            // Any uint lies within FromUnixTimeSeconds' range, so the conversion cannot throw
            // here.
            return DateTimeOffset.FromUnixTimeSeconds(unixTime).UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss");
        }

        // A colour of its own for each line: hues a golden angle apart.
        private static Color LineColor(int line)
        {
            double h = line * 137.508 % 360 / 60;
            byte x = (byte)(200 * (1 - Math.Abs(h % 2 - 1)));
            switch ((int)h)
            {
                case 0: return Color.FromRgb(200, x, 0);
                case 1: return Color.FromRgb(x, 200, 0);
                case 2: return Color.FromRgb(0, 200, x);
                case 3: return Color.FromRgb(0, x, 200);
                case 4: return Color.FromRgb(x, 0, 200);
                default: return Color.FromRgb(200, 0, x);
            }
        }
    }
}
