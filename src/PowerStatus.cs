/*
 * Reads the Windows power status through GetSystemPowerStatus and turns it into display strings
 * for charge, power source and remaining time. The field order mirrors SYSTEM_POWER_STATUS,
 * because the call fills the struct by position.
 */
using System;
using System.Runtime.InteropServices;

namespace BatteryPulse {
    internal struct PowerStatus {
        public byte AC, Flags, Percent, Saver;
        public int Seconds, FullSeconds;

        [DllImport("kernel32.dll")]
        public static extern bool GetSystemPowerStatus(out PowerStatus status);

        /// <summary>
        /// A flag value of 255 means the status is unknown, so bit tests are skipped for it; bit
        /// 128 marks no system battery and bit 8 marks charging.
        /// </summary>
        public bool Absent { get { return Flags != 255 && (Flags & 128) != 0; } }
        /// <summary>
        /// Percent above 100, including the API's 255 for unknown, shows as a dash.
        /// </summary>
        public string Charge { get { return Absent || Percent > 100 ? "—" : Percent + "%"; } }
        public string Source {
            get {
                if (Absent) return "Аккумулятор не найден";
                if (Flags != 255 && (Flags & 8) != 0) return "Заряжается";
                if (AC == 1) return "Питание от сети";
                return AC == 0 ? "Работа от аккумулятора" : "Источник неизвестен";
            }
        }
        public string Remaining {
            get {
                // Time shows only on battery power.
                return Absent || AC != 0 ? "—" : Duration(Seconds);
            }
        }

        /// <summary>
        /// −1 seconds means unknown; 5400 shows as "1 ч 30 мин".
        /// </summary>
        public static string Duration(int seconds) {
            if (seconds < 0) return "—";
            TimeSpan time = TimeSpan.FromSeconds(seconds);
            // Hours are truncated and only the minutes component is added, so 3599 gives "59 мин"
            // and 90000 gives "25 ч 0 мин".
            return time.TotalHours >= 1 ? (int)time.TotalHours + " ч " + time.Minutes + " мин"
                : time.Minutes + " мин";
        }
    }
}
