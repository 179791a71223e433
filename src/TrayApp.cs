using System;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BatteryPulse {
    /// <summary>
    /// The running program: owns the tray icon and the popup, and moves the popup through
    /// PanelLayout's cycle from the icon and the popup's own buttons.
    /// </summary>
    internal sealed class TrayApp : ApplicationContext {
        private const string PersonalizeKey =
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private readonly NotifyIcon icon = new NotifyIcon();
        private readonly Dashboard dashboard = new Dashboard();
        // Well under the 70 s within which Trend joins neighbouring samples.
        private readonly Timer timer = new Timer { Interval = 5000 };
        private PanelMode mode = PanelMode.Hidden;
        private Point anchor;

        internal TrayApp() {
            dashboard.ToggleRequested += Step;
            dashboard.CloseRequested += Hide;
            dashboard.ExitRequested += Exit;
            dashboard.ThemeRequested += ApplyTheme;
            ApplyTheme("Системная");
            // One reading before the first popup, so that it opens filled.
            Read();
            timer.Tick += (sender, e) => Read();
            timer.Start();
            icon.Icon = SystemIcons.Information;
            icon.Text = "Battery Pulse";
            // MouseEventArgs carries no screen point, so the cursor's position is the anchor.
            icon.MouseClick += (sender, e) => { if (e.Button == MouseButtons.Left) Click(Control.MousePosition); };
            icon.Visible = true;
        }

        internal Dashboard Dashboard { get { return dashboard; } }
        internal NotifyIcon Icon { get { return icon; } }

        internal void Click(Point screenPoint) {
            anchor = screenPoint;
            Step();
        }

        private void Step() {
            mode = PanelLayout.Next(mode);
            if (mode == PanelMode.Hidden) {
                dashboard.Hide();
                return;
            }
            dashboard.Arrange(mode, anchor);
            dashboard.Show();
            dashboard.Activate();
        }

        private void Hide() {
            mode = PanelMode.Hidden;
            dashboard.Hide();
        }

        internal void Read() {
            PowerStatus status;
            PowerStatus.GetSystemPowerStatus(out status);
            dashboard.Set("charge", status.Charge);
            dashboard.Set("source", status.Source);
            dashboard.Set("time", status.Remaining);
            dashboard.Set("runtime", status.Remaining);
            dashboard.Set("fullRuntime", PowerStatus.Duration(status.FullSeconds));
            dashboard.Set("supply", status.AC == 1 ? "Сеть" : status.AC == 0 ? "Аккумулятор" : "—");
            dashboard.Set("charging", status.Flags == 255 ? "—" : (status.Flags & 8) != 0 ? "Да" : "Нет");
            dashboard.Sample(DateTime.UtcNow, status.Percent, null);
        }

        private void Exit() {
            timer.Dispose();
            // Hiding first keeps a dead icon from lingering in the tray until the mouse passes.
            icon.Visible = false;
            icon.Dispose();
            dashboard.Dispose();
            ExitThread();
        }

        private void ApplyTheme(string theme) {
            bool dark = theme == "Тёмная"
                || (theme == "Системная" && object.Equals(Registry.GetValue(PersonalizeKey, "AppsUseLightTheme", 1), 0));
            dashboard.Appearance(theme, dark);
        }
    }
}
