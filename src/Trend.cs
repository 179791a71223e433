/*
 * Control that keeps the last 30 minutes of charge and power samples and paints them as a line
 * graph. Add prunes old samples, appends the new ones and requests a repaint. OnPaint graphs power
 * once two power samples exist, and charge percentage otherwise. It draws grid, line and labels
 * all in ForeColor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BatteryPulse {
    internal sealed class Trend : Control {
        private readonly List<KeyValuePair<DateTime, double>> charge = new List<KeyValuePair<DateTime, double>>();
        private readonly List<KeyValuePair<DateTime, double>> power = new List<KeyValuePair<DateTime, double>>();
        /// <summary>
        /// Two points are needed before power is graphed; with only one, the charge series stays in
        /// use.
        /// </summary>
        internal bool HasPower { get { return power.Count >= 2; } }

        public Trend() {
            DoubleBuffered = true;
            AccessibleRole = AccessibleRole.Graphic;
        }

        internal void Add(DateTime time, byte percent, double? watts) {
            // Pruning is measured from the incoming sample's time, so anything more than 30
            // minutes older than it is dropped before appending.
            charge.RemoveAll(pair => pair.Key < time.AddMinutes(-30));
            power.RemoveAll(pair => pair.Key < time.AddMinutes(-30));
            // Percent above 100 counts as unknown and is skipped, and a null wattage adds nothing
            // to the power series.
            if (percent <= 100) charge.Add(new KeyValuePair<DateTime, double>(time, percent));
            if (watts.HasValue) power.Add(new KeyValuePair<DateTime, double>(time, watts.Value));
            Invalidate();
        }

        internal void ResetPower() {
            power.Clear();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var values = HasPower ? power : charge;
            // A 3-pixel inset and a bottom strip of Font.Height + 8 for the labels are reserved; a
            // control too small for any plot draws nothing.
            int width = ClientSize.Width - 6, height = ClientSize.Height - Font.Height - 8;
            if (width < 1 || height < 1) return;
            Graphics graphics = e.Graphics;
            // Three faint grid lines at top, middle and bottom, drawn in ForeColor at alpha 42.
            using (var grid = new Pen(Color.FromArgb(42, ForeColor)))
                for (int line = 0; line < 3; line++) graphics.DrawLine(grid, 3, 3 + height * line / 2, 3 + width,
                        3 + height * line / 2);
            if (values.Count == 0) {
                TextRenderer.DrawText(graphics, "Собираю данные…", Font, ClientRectangle, ForeColor);
                return;
            }
            // Charge uses a fixed 0–100 scale. Power scales to its largest sample but to at least
            // 1 W, so an all-zero series never divides by zero.
            double maximum = HasPower ? 1.0 : 100.0;
            if (HasPower) foreach (var value in values) maximum = System.Math.Max(maximum, value.Value);

            DateTime now = DateTime.UtcNow;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(ForeColor, System.Math.Max(1.5f, height / 60f))) {
                PointF? previous = null;
                DateTime previousTime = default(DateTime);
                foreach (var sample in values) {
                    // x is the sample's age against DateTime.UtcNow: age 0 maps to 3 + width and
                    // age 30 minutes to 3.
                    var point = new PointF(3f + width * (float)(1 - (now - sample.Key).TotalMinutes / 30.0),
                        3f + height * (float)(1 - sample.Value / maximum));
                    // Samples more than 70 seconds apart are not joined, and the later one gets a
                    // small dot instead, so gaps in sampling stay visible.
                    if (previous.HasValue && (sample.Key - previousTime).TotalSeconds <= 70)
                        graphics.DrawLine(pen, previous.Value, point);
                    else graphics.DrawEllipse(pen, point.X - 1, point.Y - 1, 2, 2);
                    previous = point;
                    previousTime = sample.Key;
                }
            }
            TextRenderer.DrawText(graphics, "−30 мин", Font, new Point(0, height + 5), ForeColor);
            // The newest value is printed at the right: watts with one decimal, or a whole
            // percentage.
            string latest = values[values.Count - 1].Value.ToString(HasPower ? "0.0" : "0")
                + (HasPower ? " Вт" : "%");
            TextRenderer.DrawText(graphics, latest, Font, new Rectangle(0, height + 5, width, Font.Height + 2),
                ForeColor, TextFormatFlags.Right);
        }
    }
}
