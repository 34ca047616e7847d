// Stand-in for the phone: its modes and how it enters and leaves them (pty + COMn link, the USB
// registry keys src/usbcom.cs reads, the arrival broadcast), and its store under phone_store/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;

namespace PhoneStandIn
{
    public enum Mode { None, Os, Download, Streaming, Fastboot, Recovery }

    public sealed partial class Phone
    {
        const string UsbKey = @"SYSTEM\CurrentControlSet\Enum\USB";
        const string Instance = "5&2F6E1A0&0&1";
        const string StoreDir = "phone_store";
        static readonly int[][] Identities = { new[] { 0x0502, 0x3202 }, new[] { 0x05C6, 0x9002 }, new[] { 0x0502, 0x3201 } };

        readonly int fastbootPort;
        readonly object gate = new object();   // one mode change at a time
        Mode mode = Mode.None;
        int nextCom = 11;
        PtyPort port;
        string deviceKey;                      // VID_xxxx&PID_yyyy of the current mode
        volatile bool switching;               // a reset/GO/boot was taken; later ones are ignored

        public Phone(int fastbootPort)
        {
            this.fastbootPort = fastbootPort;
        }

        public void Start(Mode first)
        {
            Program.Log("phone stand-in starting in " + Environment.CurrentDirectory + ", fastboot port " + fastbootPort);
            RemoveStaleDevices();
            foreach (string link in Directory.GetFiles(".", "COM*"))
                if (PtyPort.RemoveLink(Path.GetFileName(link))) Program.Log("removed stale link " + Path.GetFileName(link));
            InitStore();
            lock (gate) Enter(first);
        }

        public void Shutdown()
        {
            lock (gate)
            {
                Leave(false);
                RemoveStaleDevices();
            }
        }

        // ---------------------------------------------------------------- modes
        static string ModeName(Mode m)
        {
            return m.ToString().ToLowerInvariant();
        }

        void Enter(Mode m)
        {
            mode = m;
            switching = false;
            string portName = null;
            switch (m)
            {
                case Mode.Os:
                case Mode.Recovery:
                    ResetDiagState();
                    portName = OpenPort(Diag);
                    Register(0x0502, 0x3202, portName);
                    break;
                case Mode.Download:
                    ResetDmssState();
                    portName = OpenPort(Dmss);
                    Register(0x05C6, 0x9002, portName);
                    break;
                case Mode.Streaming:
                    ResetDmssState();
                    portName = OpenPort(Streaming);
                    Register(0x05C6, 0x9002, portName);
                    break;
                case Mode.Fastboot:
                    StartFastboot();
                    Register(0x0502, 0x3201, null);
                    break;
            }
            WriteStore("mode.txt", ModeName(m));
            int windows = X11.BroadcastDeviceArrival();
            Program.Log("enter " + ModeName(m) + (portName != null ? " on " + portName + " (" + port.SlavePath + ")" : " on tcp 127.0.0.1:" + fastbootPort)
                + ", " + deviceKey + ", arrival sent to " + windows + " windows");
        }

        void Leave(bool pause)
        {
            if (mode == Mode.None) return;
            Mode was = mode;
            string portName = port != null ? port.Name : null;
            Unregister();
            if (port != null) { port.Close(); port = null; }
            StopFastboot();
            mode = Mode.None;
            Program.Log("leave " + ModeName(was) + (portName != null ? " (" + portName + " removed)" : ""));
            if (pause) Thread.Sleep(500);
        }

        // Re-enumerates into another mode after delayMs, once: later requests until then are ignored.
        bool SwitchTo(Mode next, int delayMs, string why)
        {
            if (switching) { Program.Log(why + ": mode change already under way, ignored"); return false; }
            switching = true;
            Program.Log(why + ": to " + ModeName(next) + " in " + delayMs + " ms");
            Thread t = new Thread(() =>
            {
                Thread.Sleep(delayMs);
                lock (gate)
                {
                    Leave(true);
                    Enter(next);
                }
            });
            t.IsBackground = true;
            t.Start();
            return true;
        }

        string OpenPort(Func<byte[], byte[]> handler)
        {
            string name = "COM" + nextCom++;
            port = new PtyPort(name, handler);
            return name;
        }

        // ---------------------------------------------------------------- USB registry
        // Enum\USB\VID_xxxx&PID_yyyy\<instance>: Device Parameters\PortName first, Control last
        // (present while it exists). Every key is disposed at once so Mono writes it to its files.
        void Register(int vid, int pid, string portName)
        {
            deviceKey = string.Format("VID_{0:X4}&PID_{1:X4}", vid, pid);
            string instance = UsbKey + "\\" + deviceKey + "\\" + Instance;
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(instance))
            {
                k.SetValue("DeviceDesc", "Phone stand-in " + ModeName(mode));
            }
            if (portName != null)   // fastboot (its own VID/PID) has no port
            {
                using (RegistryKey k = Registry.LocalMachine.CreateSubKey(instance + "\\Device Parameters"))
                {
                    k.SetValue("PortName", portName);
                }
            }
            using (RegistryKey k = Registry.LocalMachine.CreateSubKey(instance + "\\Control"))
            {
                k.SetValue("ActiveService", portName != null ? "usbser" : "WinUSB");
            }
        }

        void Unregister()
        {
            if (deviceKey == null) return;
            try
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(UsbKey + "\\" + deviceKey + "\\" + Instance, true))
                {
                    if (k != null) k.DeleteSubKeyTree("Control", false);
                }
            }
            catch (Exception e) { Program.Log("registry: removing Control failed: " + e.Message); }
            deviceKey = null;
        }

        static void RemoveStaleDevices()
        {
            try
            {
                using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(UsbKey, true))
                {
                    if (usb == null) return;
                    foreach (int[] id in Identities)
                    {
                        string name = string.Format("VID_{0:X4}&PID_{1:X4}", id[0], id[1]);
                        if (usb.OpenSubKey(name) == null) continue;
                        usb.DeleteSubKeyTree(name, false);
                        Program.Log("registry: removed " + name);
                    }
                }
            }
            catch (Exception e) { Program.Log("registry: cleanup failed: " + e.Message); }
        }

        // ---------------------------------------------------------------- store
        // A fresh phone each start: old store files go, except partition.bin, which (if a test put
        // one there) is the partition table the phone already holds.
        void InitStore()
        {
            Directory.CreateDirectory(StoreDir);
            foreach (string f in Directory.GetFiles(StoreDir))
                if (Path.GetFileName(f) != "partition.bin") File.Delete(f);
            string table = Path.Combine(StoreDir, "partition.bin");
            if (File.Exists(table))
            {
                partitionTable = File.ReadAllBytes(table);
                Program.Log("store: holds a partition table of " + partitionTable.Length + " bytes");
            }
            InitNv();
            WriteStore("lock.txt", locked ? "locked" : "unlocked");
        }

        static void WriteStore(string name, string text)
        {
            File.WriteAllText(Path.Combine(StoreDir, name), text);
        }

        static void WriteStore(string name, byte[] data)
        {
            File.WriteAllBytes(Path.Combine(StoreDir, name), data);
        }
    }
}
