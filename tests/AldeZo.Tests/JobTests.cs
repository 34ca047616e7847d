/*
 * Drives the tool's remaining jobs end to end. Each test starts the PhoneStandIn process in the
 * mode it needs, writes a RAM loader and opens the window through AppDriver on an image folder. It
 * then either clicks Start and waits for the run to end, or calls DownLoadClass, Security_Lock and
 * usbcom directly over serial ports found by USB ids. Results are read from the debug log, the
 * status line and its colour, the window's labels, the registry and the files PhoneStandIn keeps
 * in its store. xUnit builds a new instance per test, but AppDriver.HoldBoxes and
 * EUU_Mode.EUU_Flag_Enable are static and outlive it.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AldeZo;
using Microsoft.Win32;
using Xunit;

namespace AldeZo.Tests
{
    /// <summary>The other jobs, each as a user runs it, against the phone stand-in.</summary>
    public class JobTests : IDisposable
    {
        PhoneStandIn phone;
        Form1 form;

        /// <summary>
        /// The static switches are reset first so the next test starts with boxes released and EUU
        /// mode off; phone is null in tests that never start one.
        /// </summary>
        public void Dispose()
        {
            AppDriver.HoldBoxes = false;
            EUU_Mode.EUU_Flag_Enable = false;
            AppDriver.Stop(form);
            phone?.Dispose();
        }

        void Start()
        {
            AppDriver.OnUi(() => { form.button_Start.PerformClick(); return 0; });
        }

        void RunToTheEnd(int seconds) => AppDriver.RunToTheEnd(form, seconds);

        string ImportantInformation => AppDriver.OnUi(() => form.label_ImportantInformation.Text);

        [Fact]
        public void AmssStart_RestoresFromTheChosenQcnFile_Green()
        {
            ImageFolder images = new ImageFolder(true);
            TestData.WriteRamLoader(0x2A00, 3000);
            phone = new PhoneStandIn(inDownloadMode: true);
            string[] held = { "550", "10", "441" };
            string qcn = Path.Combine(images.Path, "phone.xml");
            // Three NvItem entries of 128 bytes each, written as dash-separated hex, where byte i
            // is i plus the id's length: id "550" gives 3, 4, …, 130 and id "10" gives 2, 3, …,
            // 129, the values the final loop expects on the phone.
            File.WriteAllText(qcn, "<NvItems IMEI=\"490154203237518\">" + string.Concat(held.Select(id =>
                "<NvItem id=\"" + id + "\">" + BitConverter.ToString(Enumerable.Range(0, 128).Select(i => (byte)(i + id.Length)).ToArray()) + "</NvItem>")) + "</NvItems>");
            form = AppDriver.StartWindow(images.Path);
            AppDriver.OnUi(() => form.checkBox_DownloadFromAMSS.Checked = true);
            // The next file dialog the run opens is answered with this QCN path, which the log
            // must then name as the restore file.
            AppDriver.DialogAnswer = AppDriver.OpenFile(qcn);

            RunToTheEnd(400);

            string log = File.ReadAllText(form.DownLoad.Debug_Log_Filename + ".txt");
            // A run started from AMSS names its debug log with the "__AMSS-COM" ending; amss.mbn
            // must land as image_05.bin and every held NV item must be written back byte for byte.
            Assert.EndsWith("__AMSS-COM", form.DownLoad.Debug_Log_Filename);
            Assert.Contains("[Restore] : QCN file for restore is : " + qcn, log);
            Assert.Contains("[Info] : All Processes are succeed. USB Cable can be Removed.", log);
            Assert.Empty(AppDriver.Boxes);
            Assert.Equal(Color.GreenYellow.ToArgb(), AppDriver.StatusColor(form).ToArgb());
            Assert.Equal(images["amss.mbn"], phone.Stored("image_05.bin"));
            foreach (string id in held)
            {
                Assert.Equal(Enumerable.Range(0, 128).Select(i => (byte)(i + id.Length)).ToArray(), phone.Stored("nv_" + id + ".bin"));
            }
        }

        [Fact]
        public void ManualQcnChoice_Cancelled_EndsRed_RestorationNeeded()
        {
            ImageFolder images = new ImageFolder(true);
            TestData.WriteRamLoader(0x2A00, 3000);
            phone = new PhoneStandIn();
            form = AppDriver.StartWindow(images.Path);
            AppDriver.OnUi(() => form.checkBox_SelectQcnFileManually.Checked = true);
            bool asked = false;
            // The answer records that the run asked for a file, then cancels, which must end the
            // run red with the restoration notice.
            AppDriver.DialogAnswer = dialog => { asked = true; AppDriver.Click(dialog, "Cancel"); };

            RunToTheEnd(400);

            Assert.True(asked);
            Assert.Equal("[Error] : No Qcn File selected...", AppDriver.Status(form));
            Assert.Equal(Color.Red.ToArgb(), AppDriver.StatusColor(form).ToArgb());
            Assert.Equal("Can remove USB Cable. Restoration is needed.", ImportantInformation);
        }

        [Fact]
        public void NoOsImages_EndsRedAfterTheModemImages()
        {
            // ImageFolder(false) holds only modem images, zero OS images as the folder test below
            // confirms.
            ImageFolder images = new ImageFolder(false);
            TestData.WriteRamLoader(0x2A00, 3000);
            phone = new PhoneStandIn();
            form = AppDriver.StartWindow(images.Path);

            RunToTheEnd(300);

            Assert.Contains("[Error] : No OS images were found...   Updating procedure failed.", File.ReadAllText(form.DownLoad.Debug_Log_Filename + ".txt"));
            Assert.Equal(Color.Red.ToArgb(), AppDriver.StatusColor(form).ToArgb());
            // The DSP1 image is on the phone as image_0D.bin, so the modem images were written
            // before the missing OS images stopped the run.
            Assert.Equal(images["dsp1.mbn"], phone.Stored("image_0D.bin"));
            Assert.Equal("Can remove USB Cable. Restoration is needed.", ImportantInformation);
        }

        [Fact]
        public void EuuMode_BarReachesItsMaximum_TopMostResultBox_ThenTheProgramExits()
        {
            ImageFolder images = new ImageFolder(true);
            TestData.WriteRamLoader(0x2A00, 3000);
            phone = new PhoneStandIn();
            // EUU mode is switched on before the window opens, and the window must then show the
            // EUU progress bar.
            EUU_Mode.EUU_Flag_Enable = true;
            form = AppDriver.StartWindow(images.Path);
            Assert.True(AppDriver.OnUi(() => form.progressBar_Euu.Visible));
            // Held boxes stay open so the result box's caption, top-most state and the bar behind
            // it can be read; releasing them later lets the program exit.
            AppDriver.HoldBoxes = true;
            Start();

            Form box = null;
            // WaitFor counts in seconds; the result box is found among the open forms by a type
            // name containing "MessageBox".
            Assert.True(AppDriver.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name.Contains("MessageBox"))) != null, 400));
            Assert.Equal("alririo Download Tool", box.Text);
            // The box counts as top-most by itself or through a top-most owner; both values go
            // into the failure message.
            Assert.True(box.TopMost || (box.Owner != null && box.Owner.TopMost), "owner " + box.Owner + " topmost " + box.TopMost);
            Assert.Equal(1000, AppDriver.OnUi(() => form.progressBar_Euu.Maximum));
            Assert.Equal(1000, AppDriver.OnUi(() => form.progressBar_Euu.Value));
            Assert.Equal("Process Finished. Now, You can remove USB Cable.", AppDriver.OnUi(() => form.label_EuuInfo.Text));

            AppDriver.HoldBoxes = false;
            // Once boxes are no longer held, the window must close on its own within 20 seconds.
            Assert.True(AppDriver.WaitFor(() => AppDriver.WindowClosed, 20), "the window is still open");
            // Application.Exit posts its quit after the window has closed: the next window starts once it is posted.
            Assert.True(AppDriver.WaitFor(() => AppDriver.RunEnded(form), 20), "the run is still going");
        }

        [Fact]
        public void ImageFolder_ChosenInTheWindow_KeptForTheNextStart_FlagsFollowItsFiles()
        {
            ImageFolder withOs = new ImageFolder(true), modemOnly = new ImageFolder(false);
            form = AppDriver.StartWindow(withOs.Path);
            // A folder with OS images gives six of them and sets the initlogo, dinfo and
            // at-least-one-OS-image flags as soon as the window loads it.
            Assert.Equal(6, form.GetTotalOSImages());
            Assert.True(form.ReturnFlagValue_FileFlg("initlogo") && form.Flg_dinfo && form.ReturnFlagValue_FileFlg("AtLeastOne_OsImage"));

            AppDriver.DialogAnswer = AppDriver.ChooseFolder(modemOnly.Path);
            // Posted with BeginInvoke, which does not wait, so the test thread is free while the
            // folder dialog is open; it then polls the text box for the chosen folder.
            form.BeginInvoke(new Action(() => form.button_ImageFolder.PerformClick()));
            Assert.True(AppDriver.WaitFor(() => AppDriver.OnUi(() => form.textBox_ImageFolder.Text) == modemOnly.Path, 20));
            AppDriver.Close(form);
            // After the window closes, the chosen folder is the ImageFolder value under
            // Form1.RegImageConfigPath in HKLM, and a window started with no folder reads it back.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Form1.RegImageConfigPath))
            {
                Assert.Equal(modemOnly.Path, key.GetValue("ImageFolder"));
            }

            form = AppDriver.StartWindow(null);
            Assert.Equal(modemOnly.Path, form.ImageFile_Directory());
            Assert.Equal(0, form.GetTotalOSImages());
            Assert.False(form.ReturnFlagValue_FileFlg("AtLeastOne_OsImage") || form.Flg_dinfo);
            Assert.True(form.ReturnFlagValue_FileFlg("amss") && form.returnCheckbox(7));
        }

        /// <summary>
        /// 115200 baud, 8 data bits, no parity, one stop bit; the caller closes the port.
        /// </summary>
        static SerialPort OpenPort(string name)
        {
            SerialPort port = new SerialPort(name, 115200, Parity.None, 8, StopBits.One);
            port.Open();
            return port;
        }

        static string PortOf(int vid, int pid)
        {
            // Single throws unless usbcom reports exactly one port for these ids, so a missing or
            // doubled phone fails the test here.
            usbcom.get_com_DownloadMode(vid, pid, out string[] ports);
            return ports.Single();
        }

        [Fact]
        public void CheckPartition_FalseForTheTableItHolds_TrueForAnother()
        {
            ImageFolder images = new ImageFolder(false);
            // The phone starts in download mode holding the same partition table as the image
            // folder.
            phone = new PhoneStandIn(inDownloadMode: true, partitionTable: images["partition.mbn"]);
            form = AppDriver.StartWindow(images.Path);
            DownLoadClass dlc = new DownLoadClass(0, form);
            dlc.serialPort1 = OpenPort(PortOf(0x05C6, 0x9002));
            // After the go command to 0x2A000000 the phone changes to streaming mode, so the port
            // is closed and, once that mode shows, looked up and opened again.
            dlc.GoCommandPacket(0x2A000000);
            dlc.serialPort1.Close();
            Assert.True(phone.WaitForMode("streaming", 10));
            dlc.serialPort1 = OpenPort(PortOf(0x05C6, 0x9002));
            dlc.SDL_Receice_enable = dlc.SDL_Transfer_enable = true;
            new Thread(dlc.StreamingDLReceviceComportResponse) { IsBackground = true }.Start();

            bool backupQcn = false;
            // While the phone's table equals partition.mbn, CheckPartition returns false and
            // leaves backupQcn false; once the file is 300 zero bytes it returns true and sets
            // backupQcn.
            Assert.False(dlc.CheckPartition(ref backupQcn));
            Assert.False(backupQcn);
            File.WriteAllBytes(images.Path + "/partition.mbn", new byte[300]);
            Assert.True(dlc.CheckPartition(ref backupQcn));
            Assert.True(backupQcn);

            // With an image left open, the close is acknowledged: the check ends, false.
            pkt_buffer open = new pkt_buffer(32);
            dlc.StreamingDL_OpenMultiImagePacket(DownLoadClass.OpenMultiImageType.DSP1, ref open);
            // length + 1 bytes are written, as pkt.length indexes the frame's last byte.
            dlc.serialPort1.Write(open.buf, 0, open.length + 1);
            bool acknowledged = false, result = true;
            Thread check = new Thread(() => result = dlc.CheckPartition(ref acknowledged));
            check.Start();
            bool ended = check.Join(30000);
            // Closing runs before the asserts, so it is called even if the check is still running;
            // the last Join then waits without a limit.
            dlc.DownLoadClass_Closing();
            Assert.True(ended, "CheckPartition still running after the close acknowledgement");
            check.Join();
            Assert.False(result);
            dlc.serialPort1.Close();
        }

        [Fact]
        public void SecurityLock_UnlockMakesTheLockDue_LockClearsIt_NoPortChangesNothing()
        {
            phone = new PhoneStandIn();
            // The first three characters are cut from the port name, so "COM21" gives 21.
            ushort port = ushort.Parse(PortOf(0x0502, 0x3202).Substring(3));
            // The flag is static, so it is cleared first; unlock must set it and only a lock that
            // succeeds may clear it.
            Security_Lock.Flg_Security_NeedDoLock_Setting(false);

            Assert.True(Security_Lock.Command_UnlockCommunication_OS(port));
            Assert.True(Security_Lock.Flg_Security_NeedDoLock);
            Assert.Equal("unlocked", File.ReadAllText(PhoneStandIn.Store + "/lock.txt"));
            // 9999 is the number Extract_QcnPort_ThisDev returns when it finds no port; locking it
            // fails and the flag stays set.
            Assert.False(Security_Lock.Command_LockCommunication_OS(9999));
            Assert.True(Security_Lock.Flg_Security_NeedDoLock);
            Assert.True(Security_Lock.Command_LockCommunication_OS(port));
            Assert.False(Security_Lock.Flg_Security_NeedDoLock);
            Assert.Equal("locked", File.ReadAllText(PhoneStandIn.Store + "/lock.txt"));
        }

        [Fact]
        public void ModeChangeCommands_BringThePhoneIntoTheirModes()
        {
            phone = new PhoneStandIn();
            form = AppDriver.StartWindow(null);
            DownLoadClass dlc = new DownLoadClass(0, form);
            (Action<SerialPort> command, string mode, int vid, int pid)[] steps =
            {
                (dlc.Command_FtmGotoDownload, "download", 0x05C6, 0x9002),
                (dlc.Command_DownloadGotoFtm_Backup, "os", 0x0502, 0x3202),
                (dlc.Command_FtmGotoDownload_0x51, "download", 0x05C6, 0x9002),
                (dlc.Command_DownloadGotoFtm_Restore, "os", 0x0502, 0x3202),
                (dlc.Command_FtmGotoOsMode, "fastboot", 0x0502, 0x3201),
            };
            // Each step sends its command over the current OS-mode port, expects the phone in the
            // step's mode and an arrival seen by the window; the next port comes from the step's
            // ids, except after fastboot, where only presence under 0502/3201 is checked.
            string port = PortOf(0x0502, 0x3202);
            foreach (var step in steps)
            {
                // Reset before each command so an arrival left from the earlier step cannot
                // satisfy the wait.
                form.Wait_OS_to_AMSS_Event.Reset();
                using (SerialPort serial = OpenPort(port)) step.command(serial);
                Assert.True(phone.WaitForMode(step.mode, 10), step.mode);
                Assert.True(form.Wait_OS_to_AMSS_Event.WaitOne(5000), "arrival in " + step.mode);
                if (step.mode == "fastboot") Assert.True(usbcom.get_com_OSDownload(step.vid, step.pid));
                else port = PortOf(step.vid, step.pid);
            }
        }
    }
}
