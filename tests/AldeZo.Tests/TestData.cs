using System;
using System.IO;
using System.Text;
using AldeZo;
using Microsoft.Win32;

namespace AldeZo.Tests
{
    /// <summary>Inputs the tests make: the RAM loader beside the app, image folders.</summary>
    public static class TestData
    {
        static string Record(int type, int offset, byte[] data)
        {
            StringBuilder line = new StringBuilder(":" + data.Length.ToString("X2") + offset.ToString("X4") + type.ToString("X2"));
            int sum = data.Length + (offset >> 8) + (offset & 0xFF) + type;
            foreach (byte b in data) { line.Append(b.ToString("X2")); sum += b; }
            return line.Append(((-sum) & 0xFF).ToString("X2")).ToString();
        }

        /// <summary>NPRG8650.hex: an address record with the upper 16 bits, 16-byte data records, CRLF lines.</summary>
        public static byte[] WriteRamLoader(int upperAddress, int size)
        {
            byte[] loader = new byte[size];
            new Random(size).NextBytes(loader);
            StringBuilder hex = new StringBuilder();
            hex.Append(Record(4, 0, new[] { (byte)(upperAddress >> 8), (byte)upperAddress })).Append("\r\n");
            for (int at = 0; at < size; at += 16)
            {
                byte[] chunk = new byte[Math.Min(16, size - at)];
                Array.Copy(loader, at, chunk, 0, chunk.Length);
                hex.Append(Record(0, at, chunk)).Append("\r\n");
            }
            hex.Append(":00000001FF\r\n");
            File.WriteAllText(AppDriver.AppFolder + "/NPRG8650.hex", hex.ToString());
            return loader;
        }
    }

    /// <summary>The phone on USB, as the registry shows it.</summary>
    public static class Phone
    {
        public static void Unplug()
        {
            using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(usbcom.UsbEnumKey, true))
            {
                if (usb == null) return;
                foreach (string device in usb.GetSubKeyNames()) usb.DeleteSubKeyTree(device);
            }
        }
    }
}
