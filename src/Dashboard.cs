/*
 * Builds a borderless, topmost popup window that shows battery readings, a 30-minute trend graph
 * and per-app CPU shares. It does not act on the user's choices itself; it raises events for mode,
 * theme, close and exit and leaves them to its subscriber. The constructor creates every control
 * once and records each one's design font size, and it registers value labels under string keys. A
 * caller then pushes text with Set, samples with Sample and app rows with ShowApps. Appearance
 * recolours the shared surfaces, while Arrange must run to assign fonts and place the controls,
 * because none get a font or position until it does.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BatteryPulse {
    internal sealed class Dashboard : Form {
        private readonly Label title, charge, source, themeLabel, graphTitle;
        private readonly Button toggle, exit, close;
        private string selectedTheme;
        /// <summary>
        /// Eight cards in a fixed order; the index is what PanelLayout.Cards uses to pick each
        /// card's slot, so reordering them moves cards on screen.
        /// </summary>
        private readonly TableLayoutPanel[] cards = new TableLayoutPanel[8];
        /// <summary>
        /// Four small metric tiles; each holds its caption as Controls[0] and its value as
        /// Controls[1], the order Arrange relies on when it sizes them.
        /// </summary>
        private readonly Panel[] metrics = new Panel[4];
        private readonly TableLayoutPanel graph;
        /// <summary>
        /// Panels that Appearance paints with the surface colour.
        /// </summary>
        private readonly List<Control> surfaces = new List<Control>();
        /// <summary>
        /// One key can map to several labels: "charge", "power", "health" and "cycles" each appear
        /// both in the header area and in a card, and Set updates all of them together.
        /// </summary>
        private readonly Dictionary<string, List<Label>> fields = new Dictionary<string, List<Label>>();
        /// <summary>
        /// Design font size in pixels per control, scaled by Arrange; only controls listed here get
        /// a font assigned.
        /// </summary>
        private readonly Dictionary<Control, float> sizes = new Dictionary<Control, float>();
        /// <summary>
        /// Fonts cached by scaled pixel size plus weight so controls of equal size share one Font;
        /// the cache owns them and Dispose releases them.
        /// </summary>
        private readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        private readonly Label[] appNames = new Label[6], appValues = new Label[6];
        private readonly Button[] themes = new Button[3];
        private readonly Trend trend = new Trend();
        /// <summary>
        /// Factor from design pixels to screen pixels, set by Arrange and read by Px and Box.
        /// </summary>
        private float zoom = 1;

        internal event Action ToggleRequested, CloseRequested, ExitRequested;
        internal event Action<string> ThemeRequested;

        internal Dashboard() {
            Text = "Battery Pulse";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            AutoScaleMode = AutoScaleMode.None;
            KeyPreview = true;
            DoubleBuffered = true;
            Padding = Padding.Empty;

            title = LabelFor("Battery Pulse", 16, true);
            charge = Field("charge", 30, true);
            source = Field("source", 13, false);
            themeLabel = LabelFor("Тема", 12, false);
            // Each handler only invokes its event if it has subscribers; the form itself does not
            // change mode, close or exit.
            toggle = ActionButton("Все показатели", () => { if (ToggleRequested != null) ToggleRequested(); });
            exit = ActionButton("Выйти", () => { if (ExitRequested != null) ExitRequested(); });
            close = ActionButton("×", () => { if (CloseRequested != null) CloseRequested(); });
            close.AccessibleName = "Закрыть";
            Controls.AddRange(new Control[] { title, charge, source, themeLabel, toggle, exit, close });
            string[] themeNames = { "Тёмная", "Светлая", "Системная" };
            for (int i = 0; i < themeNames.Length; i++) {
                string name = themeNames[i];
                // name is a fresh variable per iteration, so each lambda raises ThemeRequested
                // with its own caption; that caption is also what Appearance compares against
                // selectedTheme.
                themes[i] = ActionButton(name, () => {
                    if (ThemeRequested != null) ThemeRequested(name);
                });
                Controls.Add(themes[i]);
            }

            string[] metricNames = { "Осталось", "Расход сейчас", "Здоровье батареи", "Циклы зарядки" };
            string[] metricKeys = { "time", "power", "health", "cycles" };
            for (int i = 0; i < metrics.Length; i++) {
                Panel panel = new Panel();
                metrics[i] = panel;
                surfaces.Add(panel);
                // The first two tile captions are registered fields ("timeTitle", "powerTitle") so
                // a caller can retitle them through Set; the last two are fixed labels.
                Label name = i < 2 ? Field(metricKeys[i] + "Title", 12, false) : LabelFor(metricNames[i], 12, false);
                name.Text = metricNames[i];
                panel.Controls.Add(name);
                panel.Controls.Add(Field(metricKeys[i], 19, true));
                Controls.Add(panel);
            }

            cards[0] = Card("Время работы");
            Row(cards[0], "Прогноз Windows", "runtime");
            Row(cards[0], "При полном заряде", "fullRuntime");
            Row(cards[0], "До полной зарядки", "toFull");
            Note(cards[0], "Оценка зарядки по текущей мощности");

            graphTitle = LabelFor("Заряд · 30 мин", 15, true);
            // The graph card's heading is the graphTitle label itself, so Sample and
            // ClearPowerHistory retitle the card directly.
            cards[1] = graph = Card(graphTitle);
            graph.Controls.Add(trend, 0, 1);
            graph.SetColumnSpan(trend, 2);
            trend.Dock = DockStyle.Fill;
            // A single 100% row under the heading gives all remaining height to the Trend control.
            graph.RowCount = 2;
            graph.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // Trend has no Tag, so Arrange gives it a regular-weight font, which it uses for its
            // axis labels.
            sizes[trend] = 11;
            cards[2] = Card("Здоровье аккумулятора");
            Row(cards[2], "Здоровье", "health");
            Row(cards[2], "Циклы", "cycles");
            Row(cards[2], "Полная ёмкость", "full");
            Row(cards[2], "Проектная ёмкость", "design");

            cards[3] = Card("Источник питания");
            Row(cards[3], "Источник", "supply");
            Row(cards[3], "Зарядка", "charging");
            Row(cards[3], "Заряд", "charge");

            cards[4] = Card("Приложения · ЦП, %");
            for (int i = 0; i < appNames.Length; i++) {
                appNames[i] = LabelFor("", 13, false);
                appValues[i] = LabelFor("", 13, true);
                Pair(cards[4], appNames[i], appValues[i]);
            }
            // Placeholder until the first ShowApps call rewrites every row.
            appNames[0].Text = "Измеряю…";

            cards[5] = Card("Мощность батареи");
            Row(cards[5], "Мощность", "power");
            Row(cards[5], "Напряжение", "voltage");
            Row(cards[5], "Энергии осталось", "stored");

            cards[6] = Card("Энергосбережение");
            Row(cards[6], "Экономия заряда", "saver");
            Row(cards[6], "План питания", "plan");
            Row(cards[6], "Выключение дисплея", "display");
            Row(cards[6], "Переход в сон", "sleep");

            cards[7] = Card("Устройство");
            Row(cards[7], "Производитель", "vendor");
            Row(cards[7], "Модель ПК", "model");
            Row(cards[7], "Аккумулятор", "device");
            // Escape acts like the close button; KeyPreview lets the form see the key even while a
            // child control has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape && CloseRequested != null) CloseRequested(); };
        }

        /// <summary>
        /// Creates an unplaced label whose boldness is kept in Tag as a boxed bool and whose design
        /// size is stored in sizes; Arrange reads both to choose a font. UseMnemonic false keeps an
        /// ampersand in data text from becoming an accelerator.
        /// </summary>
        private Label LabelFor(string text, float size, bool bold) {
            var label = new Label {
                Text = text, AutoEllipsis = true, UseMnemonic = false,
                TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.None, Margin = Padding.Empty,
                Tag = bold
            };
            sizes[label] = size;
            return label;
        }

        /// <summary>
        /// Creates a value label that starts as a dash and appends it to the labels already
        /// registered under key.
        /// </summary>
        private Label Field(string key, float size, bool bold) {
            Label label = LabelFor("—", size, bold);
            if (!fields.ContainsKey(key)) fields[key] = new List<Label>();
            fields[key].Add(label);
            return label;
        }

        /// <summary>
        /// The key must have been registered through Field, or the dictionary indexer throws
        /// KeyNotFoundException. Text is assigned only when it differs, so an unchanged reading
        /// causes no repaint.
        /// </summary>
        internal void Set(string key, string text) {
            foreach (Label label in fields[key]) if (label.Text != text) label.Text = text;
        }

        /// <summary>
        /// Once the trend holds at least two power samples, the graph switches from charge
        /// percentage to watts and the heading and accessible name follow.
        /// </summary>
        internal void Sample(DateTime now, byte percent, double? watts) {
            trend.Add(now, percent, watts);
            graphTitle.Text = trend.HasPower ? "Мощность · 30 мин" : "Заряд · 30 мин";
            trend.AccessibleName = graphTitle.Text;
        }

        internal void ClearPowerHistory() {
            trend.ResetPower();
            graphTitle.Text = "Заряд · 30 мин";
        }

        /// <summary>
        /// Fills the six fixed rows in list order, and entries beyond six are dropped. An empty
        /// list leaves "Нет данных" in the first row and the rest blank. Values keep one optional
        /// decimal, so 12.34 shows as "12.3" and 5.0 as "5".
        /// </summary>
        internal void ShowApps(List<KeyValuePair<string, double>> apps) {
            for (int i = 0; i < appNames.Length; i++) {
                appNames[i].Text = i < apps.Count ? apps[i].Key : i == 0 ? "Нет данных" : "";
                appValues[i].Text = i < apps.Count ? apps[i].Value.ToString("0.#") : "";
            }
        }

        private TableLayoutPanel Card(string heading) {
            return Card(LabelFor(heading, 15, true));
        }

        /// <summary>
        /// Builds a two-column table (55% caption, 45% value) whose row 0 is an absolute-height
        /// heading spanning both columns. Arrange later rescales that first row style, so it must
        /// stay first. The card is added both to the form and to surfaces.
        /// </summary>
        private TableLayoutPanel Card(Label heading) {
            var panel = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            heading.Dock = DockStyle.Fill;
            panel.Controls.Add(heading, 0, 0);
            panel.SetColumnSpan(heading, 2);
            Controls.Add(panel);
            surfaces.Add(panel);
            return panel;
        }

        private void Row(TableLayoutPanel table, string caption, string key) {
            Pair(table, LabelFor(caption, 13, false), Field(key, 14, true));
        }

        /// <summary>
        /// Appends one caption/value row. Every data row gets the same 1% style, so rows split the
        /// height left after the heading equally, whatever their count.
        /// </summary>
        private void Pair(TableLayoutPanel table, Label left, Label right) {
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 1));
            left.Dock = right.Dock = DockStyle.Fill;
            right.TextAlign = ContentAlignment.MiddleRight;
            table.Controls.Add(left, 0, row);
            table.Controls.Add(right, 1, row);
        }

        /// <summary>
        /// Adds one full-width text row below the existing rows, sized like a data row.
        /// </summary>
        private void Note(TableLayoutPanel table, string note) {
            var label = LabelFor(note, 11, false);
            label.Dock = DockStyle.Fill;
            int row = table.RowCount++;
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 1));
            table.Controls.Add(label, 0, row);
            table.SetColumnSpan(label, 2);
        }

        /// <summary>
        /// Flat, borderless button that forwards clicks to handler; it has design size 13 and no
        /// Tag, so Arrange gives it a regular font.
        /// </summary>
        private Button ActionButton(string caption, Action handler) {
            var button = new Button { Text = caption, FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false, Margin = Padding.Empty, Padding = Padding.Empty };
            button.FlatAppearance.BorderSize = 0;
            button.Click += (sender, e) => handler();
            sizes[button] = 13;
            return button;
        }

        /// <summary>
        /// theme is stored and matched against button captions, so only a value equal to one of the
        /// three theme captions highlights a button. The selected theme button and the toggle get
        /// the accent fill, with black text on dark and white on light. The trend takes the accent
        /// as ForeColor, which it uses for grid, line and labels.
        /// </summary>
        internal void Appearance(string theme, bool dark) {
            selectedTheme = theme;
            Color window = dark ? Color.FromArgb(30, 31, 32) : Color.FromArgb(247, 248, 249);
            Color text = dark ? Color.WhiteSmoke : Color.FromArgb(26, 30, 31);
            Color surface = dark ? Color.FromArgb(43, 45, 46) : Color.White;
            Color accent = dark ? Color.FromArgb(130, 234, 185) : Color.FromArgb(21, 101, 74);
            BackColor = window; ForeColor = text;
            foreach (var panel in surfaces) panel.BackColor = surface;
            foreach (var button in themes) {
                bool selected = button.Text == selectedTheme;
                button.BackColor = selected ? accent : surface;
                button.ForeColor = selected ? (dark ? Color.Black : Color.White) : text;
            }
            exit.BackColor = close.BackColor = surface;
            toggle.BackColor = accent;
            toggle.ForeColor = dark ? Color.Black : Color.White;
            trend.ForeColor = accent;
        }

        /// <summary>
        /// Rounds design pixels to screen pixels at the current zoom; Math.Round sends .5 to the
        /// even neighbour.
        /// </summary>
        private int Px(float n) { return (int)Math.Round(n * zoom); }
        /// <summary>
        /// Scales the left/top and right/bottom edges separately, so boxes that touch in design
        /// units still touch after rounding.
        /// </summary>
        private Rectangle Box(float x, float y, float width, float height) {
            return Rectangle.FromLTRB(Px(x), Px(y), Px(x + width), Px(y + height));
        }

        /// <summary>
        /// Picks the design canvas for the mode and screen shape, then derives zoom from it. It
        /// sizes the window and places it near anchor, assigns fonts, and lays out every control in
        /// design pixels converted through Box. It must run after construction and whenever the
        /// mode or screen changes.
        /// </summary>
        internal void Arrange(PanelMode mode, Point anchor) {
            Rectangle work = Screen.FromPoint(anchor).WorkingArea;
            float dpi;
            using (Graphics graphics = CreateGraphics()) dpi = graphics.DpiX / 96f;
            bool expanded = mode == PanelMode.Expanded;
            // The wide layout needs at least 970 logical pixels, or at least 740 on a screen more
            // than 1.08 times as wide as it is tall.
            bool wide = work.Width / dpi >= 970 || (work.Width / dpi >= 740 && work.Width > work.Height * 1.08);
            int baseWidth = expanded ? (wide ? 1050 : 710) : 390;
            int baseHeight = expanded ? (wide ? 665 : 820) : 405;
            // Zoom is the DPI factor unless the canvas plus a 12-pixel margin would not fit. For
            // example, at dpi 1.5 on a 1920×1040 working area in expanded mode the layout is wide
            // (1280 logical). The fits are 1908/1050 ≈ 1.82 and 1028/665 ≈ 1.55, so zoom is 1.5
            // and the client width is 1575.
            zoom = Math.Min(dpi, Math.Min((work.Width - 12f) / baseWidth, (work.Height - 12f) / baseHeight));
            SuspendLayout();
            ClientSize = new Size(Px(baseWidth), Px(baseHeight));
            Location = PanelLayout.PopupOrigin(work, Size, anchor, Px(6));
            foreach (var pair in sizes) {
                bool bold = object.Equals(pair.Key.Tag, true);
                // Scaled sizes are floored at 6 px, and the key uses round-trip formatting so two
                // different scaled sizes never share a key.
                float pixels = Math.Max(6, pair.Value * zoom);
                string key = pixels.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + (bold ? "b" : "r");
                if (!fonts.ContainsKey(key)) fonts[key] = new Font("Segoe UI", pixels, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                pair.Key.Font = fonts[key];
            }
            title.Bounds = Box(14, 7, 170, 28);
            close.Bounds = Box(baseWidth - 42, 6, 28, 28);
            charge.Bounds = Box(14, 39, 99, 40);
            source.Bounds = expanded ? Box(14, 81, 151, 35) : Box(112, 42, baseWidth - 126, 36);

            // Expanded mode puts the four tiles in one row from x 174, right of the charge and
            // source labels. Summary mode uses two columns from x 14 below them, wrapping every 57
            // design pixels. With baseWidth 390, each summary tile is (390 − 28 − 7) / 2 = 177.5
            // design pixels wide.
            int left = expanded ? 174 : 14, columns = expanded ? 4 : 2;
            float width = (baseWidth - 14 - left - 7 * (columns - 1)) / (float)columns;
            for (int i = 0; i < metrics.Length; i++) {
                var cell = metrics[i];
                cell.Bounds = Box(left + (i % columns) * (width + 7), (expanded ? 47 : 85) + (i / columns) * 57,
                    width, expanded ? 62 : 51);
                cell.Controls[0].Bounds = Box(8, 3, width - 16, 20);
                cell.Controls[1].Bounds = Box(8, 23, width - 16, expanded ? 34 : 25);
            }
            // Slots are computed even in summary mode, where only the graph card is shown, in a
            // fixed box under the tiles.
            Rectangle[] slots = PanelLayout.Cards(Box(14, 123, baseWidth - 28, baseHeight - 177), wide, Px(9));
            for (int i = 0; i < cards.Length; i++) {
                var card = cards[i];
                card.SuspendLayout();
                card.Visible = expanded || card == graph;
                card.Bounds = expanded ? slots[i] : Box(14, 202, baseWidth - 28, 102);
                card.Padding = new Padding(Px(10), Px(6), Px(10), Px(6));
                // The heading row is rescaled here because Card gave it a fixed pixel height.
                card.RowStyles[0].Height = Px(25);
                card.ResumeLayout();
            }
            toggle.Text = expanded ? "Свернуть" : "Все показатели";
            toggle.Bounds = expanded ? Box(baseWidth - 156, 6, 108, 28) : Box(14, 313, baseWidth - 28, 39);
            themeLabel.Bounds = Box(14, baseHeight - 41, 42, 29);
            int buttonLeft = 60;
            foreach (var button in themes) {
                // The system-theme caption is longer, so its button is wider; the buttons start at
                // x 60 and sit 3 design pixels apart.
                int widthInDesignPixels = button.Text == "Системная" ? 90 : 74;
                button.Bounds = Box(buttonLeft, baseHeight - 42, widthInDesignPixels, 30);
                buttonLeft += widthInDesignPixels + 3;
            }
            exit.Visible = expanded;
            exit.Bounds = Box(baseWidth - 85, baseHeight - 42, 71, 30);
            // ResumeLayout(true) lays out the children once, after all bounds have changed.
            ResumeLayout(true);
        }

        /// <summary>
        /// Fonts are disposed only on explicit disposal, after the base call has disposed the
        /// controls using them. They are shared through the cache, so they are released here once
        /// rather than per control.
        /// </summary>
        protected override void Dispose(bool disposing) {
            base.Dispose(disposing);
            if (!disposing) return;
            foreach (Font font in fonts.Values) font.Dispose();
            fonts.Clear();
        }
    }
}
