using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

// Stand-in for the WMI classes of System.Management, for Battery Pulse built off Windows, with only
// the members that the program calls. It answers the battery classes of root\WMI and
// Win32_ComputerSystem from Linux's sysfs under $SYSFS_ROOT (default /sys).
namespace System.Management {
    public sealed class ManagementObjectSearcher : IDisposable {
        private readonly string query;

        public ManagementObjectSearcher(string scope, string query) {
            this.query = query;
        }

        /// <summary>
        /// Takes "SELECT * FROM Class"; a class that this stand-in does not know throws, as WMI
        /// does for an invalid class, and the battery classes have no instance without a battery.
        /// </summary>
        public ManagementObjectCollection Get() {
            string root = Environment.GetEnvironmentVariable("SYSFS_ROOT") ?? "/sys";
            string wmiClass = query.Split(' ').Last();
            var items = new List<ManagementBaseObject>();
            var values = new Dictionary<string, object>();
            if (wmiClass == "Win32_ComputerSystem") {
                values["Manufacturer"] = Read(Path.Combine(root, "class/dmi/id"), "sys_vendor");
                values["Model"] = Read(Path.Combine(root, "class/dmi/id"), "product_name");
                items.Add(new ManagementBaseObject(values));
                return new ManagementObjectCollection(items);
            }
            string supplies = Path.Combine(root, "class/power_supply");
            string battery = !Directory.Exists(supplies) ? null : Directory.GetDirectories(supplies)
                .OrderBy(path => path, StringComparer.Ordinal)
                .FirstOrDefault(path => Read(path, "type") == "Battery");
            if (wmiClass == "BatteryStatus") {
                string status = Read(battery, "status");
                object power = Milli(battery, "power_now");
                values["ChargeRate"] = status == "Charging" ? power : 0u;
                values["DischargeRate"] = status == "Discharging" ? power : 0u;
                values["Voltage"] = Milli(battery, "voltage_now");
                values["RemainingCapacity"] = Milli(battery, "energy_now");
                values["Charging"] = status == "Charging";
            } else if (wmiClass == "BatteryFullChargedCapacity") {
                values["FullChargedCapacity"] = Milli(battery, "energy_full");
            } else if (wmiClass == "BatteryStaticData") {
                values["DesignedCapacity"] = Milli(battery, "energy_full_design");
                values["DeviceName"] = Read(battery, "model_name");
            } else if (wmiClass == "BatteryCycleCount") {
                string count = Read(battery, "cycle_count");
                values["CycleCount"] = count == null ? null : (object)uint.Parse(count);
            } else {
                throw new ManagementException("Invalid class");
            }
            if (battery != null) items.Add(new ManagementBaseObject(values));
            return new ManagementObjectCollection(items);
        }

        private static string Read(string folder, string name) {
            string path = folder == null ? null : Path.Combine(folder, name);
            return path != null && File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }

        /// <summary>
        /// sysfs counts in micro-units (µW, µV, µWh) where WMI counts in milli-units.
        /// </summary>
        private static object Milli(string folder, string name) {
            string text = Read(folder, name);
            return text == null ? null : (object)(uint)(long.Parse(text) / 1000);
        }

        public void Dispose() {
        }
    }

    public sealed class ManagementObjectCollection : IEnumerable, IDisposable {
        private readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(List<ManagementBaseObject> items) {
            this.items = items;
        }

        public IEnumerator GetEnumerator() {
            return items.GetEnumerator();
        }

        public void Dispose() {
        }
    }

    public class ManagementBaseObject {
        private readonly Dictionary<string, object> values;

        internal ManagementBaseObject(Dictionary<string, object> values) {
            this.values = values;
        }

        /// <summary>
        /// A value that sysfs lacks is null; a property that the class lacks throws, as in WMI.
        /// </summary>
        public object this[string propertyName] {
            get {
                if (!values.ContainsKey(propertyName)) throw new ManagementException("Not found");
                return values[propertyName];
            }
        }
    }

    public class ManagementException : Exception {
        public ManagementException(string message) : base(message) {
        }
    }
}
