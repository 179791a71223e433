using System;
using System.IO;

namespace BatteryPulse {
    /// <summary>
    /// A sysfs tree of the test's own, which the stand-ins in stubs/ read through SYSFS_ROOT.
    /// </summary>
    internal sealed class SysfsTree : IDisposable {
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        internal SysfsTree() {
            Environment.SetEnvironmentVariable("SYSFS_ROOT", root);
        }

        /// <summary>
        /// Mains offline and a battery at 57 %, discharging at 9.5 W with 30 of 52 Wh left.
        /// </summary>
        internal static SysfsTree OnBattery() {
            return new SysfsTree().Supply("AC/type", "Mains", "AC/online", "0", "BAT0/type", "Battery",
                "BAT0/capacity", "57", "BAT0/status", "Discharging", "BAT0/power_now", "9500000",
                "BAT0/energy_now", "30000000", "BAT0/energy_full", "52000000");
        }

        /// <summary>
        /// Writes value to each path given relative to class/power_supply, such as "BAT0/status".
        /// </summary>
        internal SysfsTree Supply(params string[] pathsAndValues) {
            for (int i = 0; i < pathsAndValues.Length; i += 2) {
                string path = Path.Combine(root, "class/power_supply", pathsAndValues[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, pathsAndValues[i + 1] + "\n");
            }
            return this;
        }

        public void Dispose() {
            Environment.SetEnvironmentVariable("SYSFS_ROOT", null);
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }
    }
}
