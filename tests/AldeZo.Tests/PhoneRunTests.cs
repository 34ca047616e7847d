/*
 * Runs a whole update from OS mode on a folder with OS images, then checks each file PhoneStandIn
 * keeps. These are the RAM loader under its address, the partition table, each modem image under
 * its type byte, the fastboot partitions, and NV items that must come back unchanged after the
 * backup made during the run.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using AldeZo;
using Xunit;

namespace AldeZo.Tests
{
    /// <summary>Whole runs against the phone stand-in, Start clicked in the window.</summary>
    public class PhoneRunTests : IDisposable
    {
        PhoneStandIn phone;
        Form1 form;

        public void Dispose()
        {
            AppDriver.Stop(form);
            phone?.Dispose();
        }

        [Fact]
        public void UpdateFromOsMode_EndsGreen_WithEveryImageAndTheNvItemsOnThePhone()
        {
            ImageFolder images = new ImageFolder(true);
            byte[] loader = TestData.WriteRamLoader(0x2A00, 3000);
            phone = new PhoneStandIn();
            // The first nine bytes of nv_550.bin, read before the run, name the QCN backup:
            // ImeiToString turns them into the file name and into the IMEI attribute inside it.
            byte[] imei = phone.Stored("nv_550.bin");
            // NV file names and contents are taken before the run; after backup and restore the
            // same items must be there, byte for byte.
            string[] nvFiles = Directory.GetFiles(PhoneStandIn.Store, "nv_*.bin").Select(Path.GetFileName).OrderBy(n => n).ToArray();
            byte[][] nvBefore = nvFiles.Select(phone.Stored).ToArray();
            form = AppDriver.StartWindow(images.Path);

            AppDriver.RunToTheEnd(form, 400);
            string log = File.ReadAllText(form.DownLoad.Debug_Log_Filename + ".txt");

            Assert.Contains("[Info] : All Processes are succeed. USB Cable can be Removed.", log);
            Assert.Empty(AppDriver.Boxes);
            Assert.Equal(Color.GreenYellow.ToArgb(), AppDriver.StatusColor(form).ToArgb());
            string imeiText = DownLoadClass.ImeiToString(imei.Take(9).ToArray());
            string backup = File.ReadAllText(AppDriver.AppFolder + "/QCN_File/" + imeiText + ".xml");
            Assert.Contains("IMEI=\"" + imeiText + "\"", backup);

            Assert.Equal(loader, phone.Stored("ram_2A000000.bin"));
            Assert.Equal(images["partition.mbn"], phone.Stored("partition.bin"));
            byte[] types = { 0x0F, 0x11, 0x10, 0x05, 0x0A, 0x0D };
            // Modem image i is stored under the i-th type byte, for example ImageFolder.Modem[0]
            // as image_0F.bin and Modem[5] as image_0D.bin.
            for (int i = 0; i < types.Length; i++) Assert.Equal(images[ImageFolder.Modem[i]], phone.Stored("image_" + types[i].ToString("X2") + ".bin"));
            foreach (string name in new[] { "boot", "system", "userdata", "recovery" }) Assert.Equal(images[name + ".img"], phone.Stored("fastboot_" + name + ".bin"));
            // initlogo.rle goes to the splash1 fastboot partition.
            Assert.Equal(images["initlogo.rle"], phone.Stored("fastboot_splash1.bin"));
            Assert.Equal(images["dinfo.bin"], phone.Stored("fastboot_dinfo.bin"));
            Assert.Equal(images["touch.bin"], phone.Stored("fastboot_touch.bin"));
            Assert.Equal(nvFiles, Directory.GetFiles(PhoneStandIn.Store, "nv_*.bin").Select(Path.GetFileName).OrderBy(n => n).ToArray());
            Assert.Equal(nvBefore, nvFiles.Select(phone.Stored).ToArray());
            Assert.True(phone.WaitForMode("os", 10));
        }
    }
}
