/*
 * Builds on-disk fixtures for the tests: an Intel HEX RAM loader in the app folder, temporary
 * image folders of seeded random data, and a helper that clears USB device entries from the
 * registry. WriteRamLoader returns the bytes it encoded, so tests can compare them with what the
 * app sends. Each ImageFolder gets a fresh temp directory, but its fixed seed makes the contents
 * the same on every run.
 */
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
        /// <summary>
        /// Checksum is the two's complement of the low byte of the summed record bytes; for the end
        /// record length 0, offset 0, type 1 sums to 1, giving FF.
        /// </summary>
        static string Record(int type, int offset, byte[] data)
        {
            StringBuilder line = new StringBuilder(":" + data.Length.ToString("X2") + offset.ToString("X4") + type.ToString("X2"));
            // The offset counts as two separate bytes, high and low.
            int sum = data.Length + (offset >> 8) + (offset & 0xFF) + type;
            foreach (byte b in data) { line.Append(b.ToString("X2")); sum += b; }
            return line.Append(((-sum) & 0xFF).ToString("X2")).ToString();
        }

        /// <summary>NPRG8650.hex: an address record with the upper 16 bits, 16-byte data records, CRLF lines.</summary>
        public static byte[] WriteRamLoader(int upperAddress, int size)
        {
            byte[] loader = new byte[size];
            // Seeding with size makes the same size always produce the same loader bytes.
            new Random(size).NextBytes(loader);
            StringBuilder hex = new StringBuilder();
            // Type 4 record: data record offsets below are the low 16 bits under this upper half.
            hex.Append(Record(4, 0, new[] { (byte)(upperAddress >> 8), (byte)upperAddress })).Append("\r\n");
            for (int at = 0; at < size; at += 16)
            {
                // The final chunk is shorter when size isn't a multiple of 16, e.g. 40 gives 16,
                // 16, 8.
                byte[] chunk = new byte[Math.Min(16, size - at)];
                Array.Copy(loader, at, chunk, 0, chunk.Length);
                hex.Append(Record(0, at, chunk)).Append("\r\n");
            }
            // Intel HEX end-of-file record.
            hex.Append(":00000001FF\r\n");
            File.WriteAllText(AppDriver.AppFolder + "/NPRG8650.hex", hex.ToString());
            return loader;
        }
    }

    /// <summary>An image folder: partition table, modem images and, when asked, the OS images.</summary>
    public class ImageFolder
    {
        public static readonly string[] Modem = { "dbl.mbn", "fsbl.mbn", "osbl.mbn", "amss.mbn", "appsboot.mbn", "dsp1.mbn" };
        public static readonly string[] Os = { "boot.img", "system.img", "userdata.img", "initlogo.rle", "touch.bin", "dinfo.bin", "recovery.img" };
        public readonly string Path;

        public ImageFolder(bool withOsImages)
        {
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "images_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Random random = new Random(7);
            Write("partition.mbn", Bytes(random, 512));
            // Next runs before Bytes draws, so reordering these calls changes every file's
            // content.
            foreach (string name in Modem) Write(name, Bytes(random, name == "amss.mbn" ? 120000 : 3000 + random.Next(3000)));
            if (!withOsImages) return;
            foreach (string name in Os) Write(name, Bytes(random, 4000 + random.Next(4000)));
            // Replaces the random recovery.img, putting the ANDROID! header 20 bytes in rather
            // than at offset 0.
            Write("recovery.img", Concat(Bytes(random, 20), BootImage(random, 5000, 100)));
        }

        /// <summary>
        /// Reads the file from disk again on every access.
        /// </summary>
        public byte[] this[string name] => File.ReadAllBytes(Path + "/" + name);

        void Write(string name, byte[] data) => File.WriteAllBytes(Path + "/" + name, data);

        static byte[] Bytes(Random random, int size)
        {
            byte[] data = new byte[size];
            random.NextBytes(data);
            return data;
        }

        static byte[] Concat(byte[] a, byte[] b)
        {
            byte[] all = new byte[a.Length + b.Length];
            a.CopyTo(all, 0);
            b.CopyTo(all, a.Length);
            return all;
        }

        // A boot image: the ANDROID! header page (sizes, 4096-byte pages), the kernel and the ramdisk, each page-padded.
        static byte[] BootImage(Random random, int kernelSize, int ramdiskSize)
        {
            // One header page, two pages holding the 5000-byte kernel, one page for the 100-byte
            // ramdisk.
            byte[] image = new byte[4096 + 8192 + 4096];
            Encoding.ASCII.GetBytes("ANDROID!").CopyTo(image, 0);
            BitConverter.GetBytes(kernelSize).CopyTo(image, 8);
            BitConverter.GetBytes(0x10008000).CopyTo(image, 12);
            BitConverter.GetBytes(ramdiskSize).CopyTo(image, 16);
            BitConverter.GetBytes(0x11000000).CopyTo(image, 20);
            // The second-stage size at offset 24 stays zero.
            BitConverter.GetBytes(0x10F00000).CopyTo(image, 28);
            BitConverter.GetBytes(0x10000100).CopyTo(image, 32);
            BitConverter.GetBytes(4096).CopyTo(image, 36);
            Array.Copy(Bytes(random, kernelSize), 0, image, 4096, kernelSize);
            Array.Copy(Bytes(random, ramdiskSize), 0, image, 4096 + 8192, ramdiskSize);
            return image;
        }
    }

    /// <summary>The phone on USB, as the registry shows it.</summary>
    public static class Phone
    {
        public static void Unplug()
        {
            using (RegistryKey usb = Registry.LocalMachine.OpenSubKey(usbcom.UsbEnumKey, true))
            {
                // Without the key there are no devices to remove.
                if (usb == null) return;
                foreach (string device in usb.GetSubKeyNames()) usb.DeleteSubKeyTree(device);
            }
        }
    }
}
