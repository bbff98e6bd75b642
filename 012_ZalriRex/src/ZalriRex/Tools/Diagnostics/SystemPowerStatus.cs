using System;
using System.IO;
using System.Runtime.InteropServices;

namespace ZalriRex.Tools.Diagnostics
{
    /// <summary>
    /// Power status of the machine, read when the object is created: from GetSystemPowerStatus on
    /// Windows, from /sys/class/power_supply elsewhere. Values that cannot be read are Unknown.
    /// </summary>
    public class SystemPowerStatus
    {
        public enum ACLineStatus : byte
        {
            ACOffline = 0,
            ACOnline = 1,
            Unknown = 255
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct SYSTEM_POWER_STATUS
        {
            public byte ACLineStatus;
            public byte BatteryFlag;
            public byte BatteryLifePercent;
            public byte SystemStatusFlag;
            public int BatteryLifeTime;
            public int BatteryFullLifeTime;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);

        public SystemPowerStatus()
        {
            LineStatus = ACLineStatus.Unknown;
            BatteryLifePercent = 255;
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    SYSTEM_POWER_STATUS status;
                    if (GetSystemPowerStatus(out status))
                    {
                        LineStatus = (ACLineStatus)status.ACLineStatus;
                        BatteryLifePercent = status.BatteryLifePercent;
                    }
                }
                else if (Directory.Exists("/sys/class/power_supply"))
                {
                    foreach (string dir in Directory.GetDirectories("/sys/class/power_supply"))
                    {
                        string type = ReadValue(dir, "type");
                        if (type == "Mains" && ReadValue(dir, "online") != null)
                            LineStatus = ReadValue(dir, "online") == "1" ? ACLineStatus.ACOnline : ACLineStatus.ACOffline;
                        else if (type == "Battery")
                        {
                            byte percent;
                            if (byte.TryParse(ReadValue(dir, "capacity"), out percent))
                                BatteryLifePercent = percent;
                        }
                    }
                }
            }
            catch
            {
                // Status stays unknown.
            }
        }

        private static string ReadValue(string dir, string name)
        {
            string file = Path.Combine(dir, name);
            return File.Exists(file) ? File.ReadAllText(file).Trim() : null;
        }

        public ACLineStatus LineStatus { get; private set; }

        /// <summary>
        /// Battery charge in percent, 255 when unknown or without battery.
        /// </summary>
        public byte BatteryLifePercent { get; private set; }

        public override string ToString()
        {
            return string.Format("Power status: AC line {0}, battery {1}", LineStatus,
                BatteryLifePercent == 255 ? "unknown" : BatteryLifePercent + "%");
        }
    }
}
