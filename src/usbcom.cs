using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace AldeZo
{
    /// <summary>
    /// Finds the phone's USB devices in the registry: a device is present while its instance key
    /// under Enum\USB\VID_xxxx&amp;PID_yyyy holds the volatile Control subkey, and its COM port is
    /// the PortName value under Device Parameters.
    /// </summary>
    public static class usbcom
    {
        public const string UsbEnumKey = @"SYSTEM\CurrentControlSet\Enum\USB";

        public static bool get_com_FTM(int vid, int pid, out string[] PortNames)
        {
            PortNames = PresentPorts(vid, pid, true).ToArray();
            return PortNames.Length > 0;
        }

        public static bool get_com_DownloadMode(int vid, int pid, out string[] PortNames)
        {
            PortNames = PresentPorts(vid, pid, true).ToArray();
            return PortNames.Length > 0;
        }

        // Fastboot has no COM port, so only the device's presence counts.
        public static bool get_com_OSDownload(int vid, int pid)
        {
            return PresentPorts(vid, pid, false).Count > 0;
        }

        // Keys are opened afresh and closed each time, so a device that comes or goes is seen.
        private static List<string> PresentPorts(int vid, int pid, bool needPort)
        {
            List<string> ports = new List<string>();
            string device = string.Format("VID_{0:X4}&PID_{1:X4}", vid, pid);
            using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(UsbEnumKey))
            {
                if (usb == null) return ports;
                foreach (string deviceName in usb.GetSubKeyNames())
                {
                    if (!deviceName.StartsWith(device, StringComparison.OrdinalIgnoreCase)) continue;
                    using (RegistryKey deviceKey = usb.OpenSubKey(deviceName))
                    {
                        if (deviceKey == null) continue;
                        foreach (string instance in deviceKey.GetSubKeyNames())
                        {
                            using (RegistryKey control = deviceKey.OpenSubKey(instance + @"\Control"))
                            {
                                if (control == null) continue;
                            }
                            using (RegistryKey parameters = deviceKey.OpenSubKey(instance + @"\Device Parameters"))
                            {
                                object portName = (parameters == null) ? null : parameters.GetValue("PortName");
                                if (portName != null) ports.Add(portName.ToString());
                                else if (!needPort) ports.Add("");
                            }
                        }
                    }
                }
            }
            return ports;
        }
    }
}
