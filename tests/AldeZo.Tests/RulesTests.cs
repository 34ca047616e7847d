/*
 * Tests the building blocks the jobs use, each against fixed inputs. They cover packet framing
 * with escapes and CRC, frame reading over a pseudo-terminal, Intel HEX parsing and the RAM loader
 * file, and picking the one new port. Further tests cover USB lookup in the registry and the wait
 * events a device arrival sets. Each test gets a new window, created by the field initializer
 * before the constructor runs, and a DownLoadClass bound to it.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using AldeZo;
using Microsoft.Win32;
using Xunit;

namespace AldeZo.Tests
{
    /// <summary>The rules the jobs rest on: framing, the RAM loader file, port picking, USB lookup, arrival.</summary>
    public class RulesTests : IDisposable
    {
        Form1 form = AppDriver.StartWindow(null);
        DownLoadClass dlc;

        public RulesTests()
        {
            dlc = new DownLoadClass(0, form);
        }

        public void Dispose()
        {
            AppDriver.Close(form);
        }

        /// <summary>
        /// pkt.length indexes the last byte, so length + 1 bytes are what a send puts on the wire.
        /// </summary>
        static byte[] Frame(pkt_buffer pkt)
        {
            byte[] sent = new byte[pkt.length + 1];
            Array.Copy(pkt.buf, sent, sent.Length);
            return sent;
        }

        [Fact]
        public void BuiltPacket_EqualsHandWorkedFrame()
        {
            pkt_buffer pkt = new pkt_buffer(32);
            ChangeMode.MakePacket(ref pkt, 0x7E, 0x01, 0x7D);
            // Traced: opening 0x7E, then 0x7E escaped as 0x7D 0x5E, 0x01 as is, 0x7D escaped as
            // 0x7D 0x5D, CRC 0xB5 0xE7, closing 0x7E.
            Assert.Equal(new byte[] { 0x7E, 0x7D, 0x5E, 0x01, 0x7D, 0x5D, 0xB5, 0xE7, 0x7E }, Frame(pkt));

            // CRC-16 of "123456789" is 0x906E, sent low byte first.
            ChangeMode.MakePacket(ref pkt, System.Text.Encoding.ASCII.GetBytes("123456789"));
            // The nine digits take indexes 1 to 9 after the flag, so the CRC sits at 10 and 11 and
            // the closing flag at 12.
            Assert.Equal(new byte[] { 0x6E, 0x90, 0x7E }, new ArraySegment<byte>(Frame(pkt), 10, 3));

            ChangeMode.MakePacket_FTM_To_Download_ResetCommand(ref pkt);
            // Payload 0x4B 0x0B 0x64 0x00 needs no escapes, so the frame is flag, payload, CRC
            // 0xEF 0x01, flag.
            Assert.Equal(new byte[] { 0x7E, 0x4B, 0x0B, 0x64, 0x00, 0xEF, 0x01, 0x7E }, Frame(pkt));
        }

        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern IntPtr ptsname(int fd);
        [DllImport("libc")] static extern IntPtr write(int fd, byte[] buf, UIntPtr count);
        [DllImport("libc")] static extern int close(int fd);

        [Fact]
        public void ReceivedFrame_ReadTimeoutAfterAnEscape_EndsTheRead()
        {
            // The slave end of a pseudo-terminal serves as the serial port, and bytes are fed
            // through the master.
            int master = posix_openpt(2 | 0x100);
            Assert.True(master >= 0 && grantpt(master) == 0 && unlockpt(master) == 0);
            dlc.serialPort1 = new SerialPort(Marshal.PtrToStringAnsi(ptsname(master)), 115200);
            dlc.serialPort1.Open();
            dlc.serialPort1.ReadTimeout = 500;
            // An opening flag, 0x02 and a lone escape with nothing after it: the 500 ms timeout
            // must end the read with just 0x02 decoded.
            write(master, new byte[] { 0x7E, 0x02, 0x7D }, (UIntPtr)3);
            dlc.HexReceive_enable = true;
            byte[] buf = new byte[dlc.MaxPacketSize + 1];
            Assert.Equal(1, dlc.Recevice_packet(ref buf));
            Assert.Equal(0x02, buf[0]);
            dlc.serialPort1.Close();
            close(master);
        }

        [Fact]
        public void IntelHexRecord_AndRamLoaderFile()
        {
            DownLoadClass.IntelHexType record = dlc.StringToIntelHexFormat(":10010000214601360121470136007EFE09D2190140");
            Assert.Equal(0x10, record.RecLen);
            Assert.Equal(0x0100, record.LoadOffset);
            Assert.Equal(0, record.RecTyp);
            Assert.Equal(new byte[] { 0x21, 0x46, 0x01, 0x36, 0x01, 0x21, 0x47, 0x01, 0x36, 0x00, 0x7E, 0xFE, 0x09, 0xD2, 0x19, 0x01 }, record.Data);
            Assert.Equal(0x40, record.CheckSum);

            byte[] loader = TestData.WriteRamLoader(0x2A00, 40);
            // OpenFileSplit is private, so reflection calls it; it reads the loader file just
            // written, and the 0x2A00 given to WriteRamLoader comes back as 0x2A000000 for both
            // the load and the go address.
            MethodInfo openFileSplit = typeof(DownLoadClass).GetMethod("OpenFileSplit", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.True((bool)openFileSplit.Invoke(dlc, null));
            Assert.Equal((uint)loader.Length, dlc.HEXFILE_DATA_COUNT);
            Assert.Equal(loader, new ArraySegment<byte>(dlc.HEXFILE_DATA, 0, loader.Length));
            Assert.Equal(0x2A000000u, dlc.DeviceRamStartAddress);
            Assert.Equal(0x2A000000u, dlc.GoStartAddress);
        }

        [Fact]
        public void PortPicking_OneNewPort_NoneOrTwoGiveNoPort()
        {
            // The port lists are static, so they are cleared first. Traced: old {5}, new {5, 12}
            // gives 12; new {5} gives 9999 for none; new {5, 12, 13} gives 9999 for two.
            dlc.Reset_LastTime_QcnPort();
            dlc.Reset_NowGet_QcnPort();
            DownLoadClass.LastTime_QcnPort[0] = 5;
            DownLoadClass.NowGet_QcnPort[0] = 5;
            DownLoadClass.NowGet_QcnPort[1] = 12;
            Assert.Equal(12, dlc.Extract_QcnPort_ThisDev());
            DownLoadClass.NowGet_QcnPort[1] = 0;
            Assert.Equal(9999, dlc.Extract_QcnPort_ThisDev());
            DownLoadClass.NowGet_QcnPort[1] = 12;
            DownLoadClass.NowGet_QcnPort[2] = 13;
            Assert.Equal(9999, dlc.Extract_QcnPort_ThisDev());

            dlc.Reset_LastTime_DownloadPort();
            dlc.Reset_NowGet_DownloadPort();
            // Download ports follow the same rule with null for none or two: COM7 is new alone,
            // and not once the old list also holds it.
            DownLoadClass.NowGet_DownloadPort[0] = "COM7";
            Assert.Equal("COM7", dlc.Extract_DownloadPort_ThisDev());
            DownLoadClass.LastTime_DownloadPort[0] = "COM7";
            Assert.Null(dlc.Extract_DownloadPort_ThisDev());
            DownLoadClass.NowGet_DownloadPort[1] = "COM8";
            DownLoadClass.NowGet_DownloadPort[2] = "COM9";
            Assert.Null(dlc.Extract_DownloadPort_ThisDev());
            Assert.True(AppDriver.WaitFor(() => AppDriver.Boxes.Count >= 5, 10));
        }

        [Fact]
        public void UsbLookup_PresentUnpluggedAndOtherIds()
        {
            Phone.Unplug();
            // An instance under usbcom.UsbEnumKey with a PortName and a Control subkey counts as
            // present; deleting Control makes it absent and its port is no longer reported.
            string instance = usbcom.UsbEnumKey + @"\VID_0502&PID_3202\test1";
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(instance + @"\Device Parameters")) key.SetValue("PortName", "COM21");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(instance + @"\Control")) { }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(usbcom.UsbEnumKey + @"\VID_0502&PID_3201\test2\Control")) { }

            Assert.True(usbcom.get_com_FTM(0x0502, 0x3202, out string[] ports));
            Assert.Equal(new[] { "COM21" }, ports);
            Assert.False(usbcom.get_com_DownloadMode(0x05C6, 0x9002, out ports));
            Assert.Empty(ports);
            Assert.True(usbcom.get_com_OSDownload(0x0502, 0x3201));

            Registry.LocalMachine.DeleteSubKeyTree(instance + @"\Control");
            Assert.False(usbcom.get_com_FTM(0x0502, 0x3202, out ports));
            Assert.Empty(ports);
            Phone.Unplug();
        }

        [Fact]
        public void DeviceArrival_SetsTheWaitEvents_RecoveryOnlyWhenArmed()
        {
            // WndProc is not public, so device-change messages reach it through reflection on the
            // UI thread.
            MethodInfo wndProc = typeof(Form1).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            Action<int> send = wParam => AppDriver.OnUi(() =>
            {
                object[] args = { Message.Create(form.Handle, DownLoadClass.WM_DEVICECHANGE, (IntPtr)wParam, IntPtr.Zero) };
                wndProc.Invoke(form, args);
                return 0;
            });

            // A removal sets no wait; an arrival sets the hex-start, OS-to-AMSS and
            // AMSS-to-fastboot events, and the fastboot-to-recovery event only once
            // Wait_Flg_Fastboot_to_Recovery_Event is true.
            send(DownLoadClass.DBT_DEVICEREMOVECOMPLETE);
            Assert.False(form.Wait_OS_to_AMSS_Event.WaitOne(0));
            send(DownLoadClass.DBT_DEVICEARRIVAL);
            Assert.True(form.WaitHexStart.WaitOne(0));
            Assert.True(form.Wait_OS_to_AMSS_Event.WaitOne(0));
            Assert.True(form.Wait_AMSS_to_Fastboot_Event.WaitOne(0));
            Assert.False(form.Wait_Fastboot_to_Recovery_Event.WaitOne(0));

            form.Wait_Flg_Fastboot_to_Recovery_Event = true;
            send(DownLoadClass.DBT_DEVICEARRIVAL);
            Assert.True(form.Wait_Fastboot_to_Recovery_Event.WaitOne(0));
        }
    }
}
