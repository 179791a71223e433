using Xunit;

namespace BatteryPulse {
    public sealed class ReadingTests {
        [Fact]
        public void ChargeAndSourceFollowTheBattery() {
            using (var tree = new SysfsTree().Supply("AC/type", "Mains", "AC/online", "0",
                    "BAT0/type", "Battery", "BAT0/capacity", "57", "BAT0/status", "Discharging",
                    "BAT0/power_now", "9500000", "BAT0/energy_now", "30000000", "BAT0/energy_full", "52000000"))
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
