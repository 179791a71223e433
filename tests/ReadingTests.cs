using System;
using System.Diagnostics;
using System.Windows.Forms;
using Xunit;

namespace BatteryPulse {
    public sealed class ReadingTests {
        [Fact]
        public void ChargeAndSourceFollowTheBattery() {
            using (var tree = SysfsTree.OnBattery())
            using (var app = new TrayApp()) {
                Assert.Equal("57%", TrayAppTests.Text(app.Dashboard, "charge"));
                Assert.Equal("Работа от аккумулятора", TrayAppTests.Text(app.Dashboard, "source"));
                Assert.Equal("3 ч 9 мин", TrayAppTests.Text(app.Dashboard, "time"));
                Assert.Equal("3 ч 9 мин", TrayAppTests.Text(app.Dashboard, "runtime"));
                Assert.Equal("5 ч 28 мин", TrayAppTests.Text(app.Dashboard, "fullRuntime"));
                Assert.Equal("Аккумулятор", TrayAppTests.Text(app.Dashboard, "supply"));
                Assert.Equal("Нет", TrayAppTests.Text(app.Dashboard, "charging"));
                tree.Supply("AC/online", "1", "BAT0/status", "Charging");
                app.Read();
                Assert.Equal("Заряжается", TrayAppTests.Text(app.Dashboard, "source"));
                Assert.Equal("Сеть", TrayAppTests.Text(app.Dashboard, "supply"));
                Assert.Equal("Да", TrayAppTests.Text(app.Dashboard, "charging"));
                Assert.Equal("—", TrayAppTests.Text(app.Dashboard, "runtime"));
            }
        }

        [Fact]
        public void BatteryAndDeviceDetailsFollowWmiAndChargingRenamesTheTiles() {
            using (var tree = SysfsTree.OnBattery().Supply("BAT0/voltage_now", "11400000",
                    "BAT0/energy_full_design", "60000000", "BAT0/model_name", "Cell 7",
                    "../dmi/id/sys_vendor", "Maker", "../dmi/id/product_name", "Book 13"))
            using (var app = new TrayApp()) {
                app.Read();
                Assert.Equal(9.5.ToString("0.0") + " Вт", TrayAppTests.Text(app.Dashboard, "power"));
                Assert.Equal(11.4.ToString("0.0") + " В", TrayAppTests.Text(app.Dashboard, "voltage"));
                Assert.Equal(60.ToString("0.0") + " Вт·ч", TrayAppTests.Text(app.Dashboard, "design"));
                Assert.Equal("87%", TrayAppTests.Text(app.Dashboard, "health"));
                Assert.Equal("Cell 7", TrayAppTests.Text(app.Dashboard, "device"));
                Assert.Equal("Maker", TrayAppTests.Text(app.Dashboard, "vendor"));
                Assert.Equal("Book 13", TrayAppTests.Text(app.Dashboard, "model"));
                // WMI's missing cycle count leaves its field alone unfilled.
                Assert.Equal("—", TrayAppTests.Text(app.Dashboard, "cycles"));
                Assert.Equal("Расход сейчас", TrayAppTests.Text(app.Dashboard, "powerTitle"));
                Assert.Equal("Мощность · 30 мин", TrayAppTests.Private<Label>(app.Dashboard, "graphTitle").Text);
                tree.Supply("AC/online", "1", "BAT0/status", "Charging", "BAT0/power_now", "20000000");
                app.Read();
                Assert.Equal("До полной", TrayAppTests.Text(app.Dashboard, "timeTitle"));
                Assert.Equal("1 ч 6 мин", TrayAppTests.Text(app.Dashboard, "time"));
                Assert.Equal("1 ч 6 мин", TrayAppTests.Text(app.Dashboard, "toFull"));
                Assert.Equal("Мощность зарядки", TrayAppTests.Text(app.Dashboard, "powerTitle"));
                // Charging cleared the discharge samples, so one power sample is left: charge shows.
                Assert.Equal("Заряд · 30 мин", TrayAppTests.Private<Label>(app.Dashboard, "graphTitle").Text);
            }
        }

        [Fact]
        public void PowerSavingCardFollowsTheSchemeAndSaver() {
            string[] names = { "POWER_PLAN", "POWER_VIDEOIDLE", "POWER_STANDBYIDLE", "POWER_SAVER" };
            string[] values = { "Сбалансированная", "5400", "0", "1" };
            for (int i = 0; i < names.Length; i++) Environment.SetEnvironmentVariable(names[i], values[i]);
            try {
                using (SysfsTree.OnBattery())
                using (var app = new TrayApp()) {
                    Assert.Equal("Вкл", TrayAppTests.Text(app.Dashboard, "saver"));
                    Assert.Equal("Сбалансированная", TrayAppTests.Text(app.Dashboard, "plan"));
                    Assert.Equal("1 ч 30 мин", TrayAppTests.Text(app.Dashboard, "display"));
                    Assert.Equal("Никогда", TrayAppTests.Text(app.Dashboard, "sleep"));
                    // A call that fails leaves its field "—" and the others filled.
                    Environment.SetEnvironmentVariable("POWER_PLAN", null);
                    app.Read();
                    Assert.Equal("—", TrayAppTests.Text(app.Dashboard, "plan"));
                    Assert.Equal("Никогда", TrayAppTests.Text(app.Dashboard, "sleep"));
                }
            } finally {
                foreach (string name in names) Environment.SetEnvironmentVariable(name, null);
            }
        }

        [Fact]
        public void AppsCardShowsCpuSharesFromTheSecondReading() {
            using (SysfsTree.OnBattery())
            using (var app = new TrayApp()) {
                Label[] names = TrayAppTests.Private<Label[]>(app.Dashboard, "appNames"),
                    values = TrayAppTests.Private<Label[]>(app.Dashboard, "appValues");
                Assert.Equal("Измеряю…", names[0].Text);
                var busy = Stopwatch.StartNew();
                while (busy.ElapsedMilliseconds < 500) {
                }
                app.Read();
                int row = Array.FindIndex(names, name => name.Text == Process.GetCurrentProcess().ProcessName);
                Assert.True(double.Parse(values[row].Text) > 0);
            }
        }

        [Fact]
        public void PowerStatusBranches() {
            var absent = new PowerStatus { AC = 1, Flags = 128, Percent = 255 };
            Assert.Equal("—", absent.Charge);
            Assert.Equal("Аккумулятор не найден", absent.Source);
            // Unknown flags test no bit, so 128 in 255 does not mean absent.
            var unknown = new PowerStatus { AC = 0, Flags = 255, Percent = 40, Seconds = 5400 };
            Assert.Equal("40%", unknown.Charge);
            Assert.Equal("Работа от аккумулятора", unknown.Source);
            Assert.Equal("1 ч 30 мин", unknown.Remaining);
            var charging = new PowerStatus { AC = 1, Flags = 8, Percent = 80, Seconds = 300 };
            Assert.Equal("Заряжается", charging.Source);
            Assert.Equal("—", charging.Remaining);
            var acUnknown = new PowerStatus { AC = 255, Flags = 0, Percent = 80, Seconds = 300 };
            Assert.Equal("Источник неизвестен", acUnknown.Source);
            Assert.Equal("—", acUnknown.Remaining);
            Assert.Equal("5 мин", PowerStatus.Duration(300));
            Assert.Equal("—", PowerStatus.Duration(-1));
        }
    }
}
