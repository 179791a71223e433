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
        private PanelMode mode = PanelMode.Hidden;
        private Point anchor;

        internal TrayApp() {
            dashboard.ToggleRequested += Step;
            dashboard.CloseRequested += Hide;
            dashboard.ExitRequested += Exit;
            dashboard.ThemeRequested += ApplyTheme;
            ApplyTheme("Системная");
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

        private void Exit() {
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
