using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Management;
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
        // Null until the first reading, so that only a real change clears the power history.
        private bool? wasCharging;
        // CPU time per process id at the previous reading, and when that was.
        private Dictionary<int, TimeSpan> cpuTimes = new Dictionary<int, TimeSpan>();
        private DateTime measuredAt;

        internal TrayApp() {
            dashboard.ToggleRequested += Step;
            dashboard.CloseRequested += Hide;
            dashboard.ExitRequested += Exit;
            dashboard.ThemeRequested += ApplyTheme;
            ApplyTheme("Системная");
            // The computer does not change while the program runs, so it is asked once.
            ManagementBaseObject computer = First(@"root\cimv2", "Win32_ComputerSystem");
            dashboard.Set("vendor", Text(computer, "Manufacturer"));
            dashboard.Set("model", Text(computer, "Model"));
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
            dashboard.Set("runtime", status.Remaining);
            dashboard.Set("fullRuntime", PowerStatus.Duration(status.FullSeconds));
            dashboard.Set("supply", status.AC == 1 ? "Сеть" : status.AC == 0 ? "Аккумулятор" : "—");
            dashboard.Set("charging", status.Flags == 255 ? "—" : (status.Flags & 8) != 0 ? "Да" : "Нет");
            dashboard.Set("saver", status.Saver == 1 ? "Вкл" : "Выкл");
            PowerScheme.Show(dashboard, status.AC == 1);

            ManagementBaseObject battery = First(@"root\WMI", "BatteryStatus");
            ManagementBaseObject staticData = First(@"root\WMI", "BatteryStaticData");
            double? full = Number(First(@"root\WMI", "BatteryFullChargedCapacity"), "FullChargedCapacity");
            double? design = Number(staticData, "DesignedCapacity"), remaining = Number(battery, "RemainingCapacity");
            bool charging = battery != null && object.Equals(battery["Charging"], true);
            // Rates, capacities and voltage come in milli-units: mW, mWh, mV.
            double? rate = Number(battery, charging ? "ChargeRate" : "DischargeRate") / 1000;
            dashboard.Set("power", Format(rate, " Вт"));
            dashboard.Set("voltage", Format(Number(battery, "Voltage") / 1000, " В"));
            dashboard.Set("stored", Format(remaining / 1000, " Вт·ч"));
            dashboard.Set("full", Format(full / 1000, " Вт·ч"));
            dashboard.Set("design", Format(design / 1000, " Вт·ч"));
            dashboard.Set("health", full.HasValue && design > 0 ? (full.Value / design.Value).ToString("0%") : "—");
            dashboard.Set("cycles", Text(First(@"root\WMI", "BatteryCycleCount"), "CycleCount"));
            dashboard.Set("device", Text(staticData, "DeviceName"));
            string toFull = charging && rate > 0 && full.HasValue && remaining.HasValue
                ? PowerStatus.Duration((int)((full.Value - remaining.Value) * 3.6 / rate.Value)) : "—";
            dashboard.Set("toFull", toFull);
            dashboard.Set("timeTitle", charging ? "До полной" : "Осталось");
            dashboard.Set("time", charging ? toFull : status.Remaining);
            dashboard.Set("powerTitle", charging ? "Мощность зарядки" : "Расход сейчас");
            // The power series must never join charge and discharge.
            if (wasCharging.HasValue && wasCharging.Value != charging) dashboard.ClearPowerHistory();
            wasCharging = charging;
            dashboard.Sample(DateTime.UtcNow, status.Percent, rate);
            MeasureApps();
        }

        /// <summary>
        /// Each app's share of all cores' time since the previous reading; the first reading has
        /// nothing to compare with and leaves "Измеряю…".
        /// </summary>
        private void MeasureApps() {
            DateTime now = DateTime.UtcNow;
            double available = (now - measuredAt).TotalMilliseconds * Environment.ProcessorCount;
            var times = new Dictionary<int, TimeSpan>();
            var apps = new Dictionary<string, TimeSpan>();
            foreach (Process process in Process.GetProcesses()) {
                using (process) {
                    try {
                        TimeSpan time = process.TotalProcessorTime, before, sum;
                        times[process.Id] = time;
                        // A process that started since the previous reading used all its time in it.
                        cpuTimes.TryGetValue(process.Id, out before);
                        apps.TryGetValue(process.ProcessName, out sum);
                        apps[process.ProcessName] = sum + time - before;
                    } catch (Win32Exception) {
                        // Refused its times.
                    } catch (InvalidOperationException) {
                        // Gone.
                    }
                }
            }
            if (measuredAt != default(DateTime)) {
                dashboard.ShowApps(apps.Where(app => app.Value > TimeSpan.Zero).OrderByDescending(app => app.Value)
                    .Select(app => new KeyValuePair<string, double>(app.Key, app.Value.TotalMilliseconds * 100 / available))
                    .ToList());
            }
            cpuTimes = times;
            measuredAt = now;
        }

        /// <summary>
        /// The first instance of a WMI class, or null when WMI lacks the class or has no instance.
        /// </summary>
        private static ManagementBaseObject First(string scope, string wmiClass) {
            try {
                using (var searcher = new ManagementObjectSearcher(scope, "SELECT * FROM " + wmiClass))
                using (ManagementObjectCollection items = searcher.Get())
                    foreach (ManagementBaseObject item in items) return item;
            } catch (ManagementException) {
            }
            return null;
        }

        private static double? Number(ManagementBaseObject item, string property) {
            object value = item == null ? null : item[property];
            return value == null ? (double?)null : Convert.ToDouble(value);
        }

        private static string Text(ManagementBaseObject item, string property) {
            object value = item == null ? null : item[property];
            return value == null ? "—" : value.ToString().Trim();
        }

        private static string Format(double? value, string unit) {
            return value.HasValue ? value.Value.ToString("0.0") + unit : "—";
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
