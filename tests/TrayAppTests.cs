using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// WinForms and the environment that the stand-ins read are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BatteryPulse {
    public sealed class TrayAppTests {
        /// <summary>
        /// A private field of the Dashboard, so that tests read what its labels show.
        /// </summary>
        internal static T Private<T>(Dashboard dashboard, string field) {
            return (T)typeof(Dashboard).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dashboard);
        }

        internal static string Text(Dashboard dashboard, string key) {
            return Private<Dictionary<string, List<Label>>>(dashboard, "fields")[key][0].Text;
        }

        private static Button ButtonOf(Dashboard dashboard, string caption) {
            return dashboard.Controls.OfType<Button>().First(button => button.Text == caption);
        }

        [Fact]
        public void StartsWithOnlyTheTrayIcon() {
            using (var app = new TrayApp()) {
                Assert.True(app.Icon.Visible);
                Assert.False(app.Dashboard.Visible);
            }
        }

        [Fact]
        public void TrayClicksCycleThePopupBesideTheAnchor() {
            using (var app = new TrayApp()) {
                Rectangle work = Screen.PrimaryScreen.WorkingArea;
                var anchor = new Point(work.Right - 10, work.Bottom - 5);
                app.Click(anchor);
                Assert.True(app.Dashboard.Visible);
                Assert.Equal(anchor.Y - 6, app.Dashboard.Bounds.Bottom);
                int summaryWidth = app.Dashboard.Width;
                app.Click(anchor);
                Assert.True(app.Dashboard.Visible);
                Assert.True(app.Dashboard.Width > summaryWidth);
                Assert.Equal(work.Right, app.Dashboard.Bounds.Right);
                app.Click(anchor);
                Assert.False(app.Dashboard.Visible);
            }
        }

        [Fact]
        public void ButtonsToggleCloseAndExit() {
            using (var app = new TrayApp()) {
                Rectangle work = Screen.PrimaryScreen.WorkingArea;
                app.Click(new Point(work.Right - 10, work.Bottom - 5));
                ButtonOf(app.Dashboard, "Все показатели").PerformClick();
                Assert.Equal("Свернуть", ButtonOf(app.Dashboard, "Свернуть").Text);
                ButtonOf(app.Dashboard, "×").PerformClick();
                Assert.False(app.Dashboard.Visible);
                // After a close the cycle starts again at the summary; "Выйти" shows when expanded.
                app.Click(new Point(work.Right - 10, work.Bottom - 5));
                ButtonOf(app.Dashboard, "Все показатели").PerformClick();
                ButtonOf(app.Dashboard, "Выйти").PerformClick();
                Assert.False(app.Icon.Visible);
                Assert.True(app.Dashboard.IsDisposed);
            }
        }

        [Fact]
        public void ThemeButtonRecoloursAndIsHighlighted() {
            using (var app = new TrayApp()) {
                app.Click(Point.Empty);
                Button dark = ButtonOf(app.Dashboard, "Тёмная");
                dark.PerformClick();
                Assert.Equal(Color.FromArgb(30, 31, 32), app.Dashboard.BackColor);
                Assert.Equal(Color.FromArgb(130, 234, 185), dark.BackColor);
                ButtonOf(app.Dashboard, "Светлая").PerformClick();
                Assert.Equal(Color.FromArgb(247, 248, 249), app.Dashboard.BackColor);
                Assert.NotEqual(Color.FromArgb(21, 101, 74), dark.BackColor);
            }
        }
    }
}
