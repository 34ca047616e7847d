/*
 * Builds the main window in code, keeps the chosen image folder in the registry, and drives one
 * download run at a time. Start creates a DownLoadClass for group 0 and runs its FlowStep on a
 * background thread, and Abort only raises flags for that flow to notice. The public getters
 * expose the folder, checkboxes and flags. The status setters, called from worker threads, pass
 * each change to the window thread with BeginInvoke. Device arrivals seen in WndProc set the
 * ManualResetEvents that wait for the phone to re-enumerate in another mode.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace AldeZo
{
    /// <summary>
    /// The main window: the image folder and its files, the mode checkboxes, Start and Abort, and
    /// the status row of the device (group 0). DownLoadClass calls it from worker threads, so
    /// every change of a control is passed to the window's own thread.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// CreateSubKey under HKEY_LOCAL_MACHINE opens the key for writing and creates it if it is
        /// absent, so both startup and Browse need write access there.
        /// </summary>
        public const string RegImageConfigPath = @"SOFTWARE\AlririoDLToolsConfig";

        /// <summary>
        /// Null until a folder is chosen or restored. While it is null, the file checks below
        /// report nothing found.
        /// </summary>
        public string ImageFolder = null;
        public string BinaryFileFullPath = string.Empty;
        /// <summary>
        /// True when dinfo.bin existed in the folder at the moment the folder was set.
        /// </summary>
        public bool Flg_dinfo = false;
        public string dinfo_FilePath = null;
        public int TheUserMode = 0;
        public int WaitTime_HowMuchTimeToDoRestore = 30;
        /// <summary>
        /// Cleared by Start and raised by Abort.
        /// </summary>
        public bool PressAbortButton = false;
        public bool tmpFlg_ReGetAMSSPort = false;

        // Set by WndProc when the phone arrives on USB in its next mode.
        public ManualResetEvent WaitHexStart = new ManualResetEvent(false);
        /// <summary>
        /// Nothing in this window resets these events, so once set they stay set until reset
        /// elsewhere.
        /// </summary>
        public ManualResetEvent Wait_OS_to_AMSS_Event = new ManualResetEvent(false);
        public ManualResetEvent Wait_AMSS_to_Fastboot_Event = new ManualResetEvent(false);
        public ManualResetEvent Wait_Fastboot_to_Recovery_Event = new ManualResetEvent(false);
        /// <summary>
        /// Only the recovery event is gated by this flag. The other three are set on every arrival.
        /// </summary>
        public bool Wait_Flg_Fastboot_to_Recovery_Event = false;

        public DownLoadClass DownLoad = null;
        public Thread FlowThread = null;

        public static readonly string[] ModemImages = { "dbl.mbn", "fsbl.mbn", "osbl.mbn", "amss.mbn", "appsboot.mbn", "dsp1.mbn" };
        public static readonly string[] OsImages = { "boot.img", "system.img", "userdata.img", "recovery.img", "initlogo.rle", "touch.bin" };

        public TextBox textBox_ImageFolder = new TextBox();
        public Button button_ImageFolder = new Button();
        /// <summary>
        /// checkBox_Images[i] stands for ModemImages[i]. OS images get no checkbox.
        /// </summary>
        public CheckBox[] checkBox_Images = new CheckBox[ModemImages.Length];
        public CheckBox checkBox_DownloadFromAMSS = new CheckBox();
        public CheckBox checkBox_SelectQcnFileManually = new CheckBox();
        public Button button_Start = new Button();
        public Button button_Abort = new Button();
        public Label label1 = new Label();
        public Label label2 = new Label();
        public Label label3 = new Label();
        public Label label5 = new Label();
        public ProgressBar progressBar1 = new ProgressBar();
        public Label label_Information = new Label();
        public Label label_ImportantInformation = new Label();
        public ProgressBar progressBar_Euu = new ProgressBar();
        public Label label_EuuInfo = new Label();

        public Form1()
        {
            Text = "alririo Download Tool " + Application.ProductVersion;
            ClientSize = new Size(640, 430);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;

            Controls.Add(new Label { Text = "Image folder :", Location = new Point(12, 15), AutoSize = true });
            textBox_ImageFolder.SetBounds(100, 12, 420, 22);
            textBox_ImageFolder.ReadOnly = true;
            // Not a tab stop, so the window opens with no caret: on Mono one caret is shared by the window and the file
            // dialog that the download thread opens, and two threads changing it at once can crash the program.
            textBox_ImageFolder.TabStop = false;
            button_ImageFolder.SetBounds(528, 10, 100, 26);
            button_ImageFolder.Text = "Browse...";
            button_ImageFolder.Click += button_ImageFolder_Click;
            Controls.AddRange(new Control[] { textBox_ImageFolder, button_ImageFolder });

            for (int i = 0; i < ModemImages.Length; i++)
            {
                // Boxes sit 102 px apart from x 12, the last at 522. Each is labelled with the
                // upper-case file name without extension, e.g. DBL.
                checkBox_Images[i] = new CheckBox { Text = Path.GetFileNameWithoutExtension(ModemImages[i]).ToUpper(), Location = new Point(12 + i * 102, 44), AutoSize = true };
                Controls.Add(checkBox_Images[i]);
            }
            checkBox_DownloadFromAMSS.Text = "Phone is in AMSS download mode";
            checkBox_DownloadFromAMSS.SetBounds(12, 72, 300, 24);
            checkBox_SelectQcnFileManually.Text = "Select QCN file manually";
            checkBox_SelectQcnFileManually.SetBounds(320, 72, 300, 24);
            button_Start.Text = "Start";
            button_Start.SetBounds(12, 104, 120, 32);
            button_Start.Click += button_Start_Click;
            button_Abort.Text = "Abort";
            button_Abort.SetBounds(140, 104, 120, 32);
            button_Abort.Enabled = false;
            button_Abort.Click += button_Abort_Click;
            Controls.AddRange(new Control[] { checkBox_DownloadFromAMSS, checkBox_SelectQcnFileManually, button_Start, button_Abort });

            label1.SetBounds(12, 150, 80, 60);
            label2.SetBounds(96, 150, 532, 60);
            label2.BorderStyle = BorderStyle.FixedSingle;
            progressBar1.SetBounds(12, 218, 460, 20);
            label3.SetBounds(480, 218, 70, 20);
            label3.TextAlign = ContentAlignment.MiddleRight;
            Controls.Add(new Label { Text = "/", Location = new Point(552, 221), AutoSize = true });
            label5.SetBounds(562, 218, 66, 20);
            label_Information.SetBounds(12, 248, 616, 60);
            label_ImportantInformation.SetBounds(12, 312, 616, 30);
            label_ImportantInformation.Font = new Font(Font, FontStyle.Bold);
            progressBar_Euu.SetBounds(12, 352, 616, 24);
            progressBar_Euu.Maximum = EUU_Mode.EUU_pb_TotalScore;
            label_EuuInfo.SetBounds(12, 384, 616, 40);
            // The EUU bar and its text are shown only when EUU_Mode enables them, and the bar's
            // range comes from EUU_Mode.EUU_pb_TotalScore.
            progressBar_Euu.Visible = label_EuuInfo.Visible = EUU_Mode.EUU_Flag_Enable;
            Controls.AddRange(new Control[] { label1, label2, progressBar1, label3, label5, label_Information, label_ImportantInformation, progressBar_Euu, label_EuuInfo });

            FormClosing += Form1_FormClosing;

            using (Microsoft.Win32.RegistryKey RegImageConfig = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegImageConfigPath))
            {
                object folder = RegImageConfig.GetValue("ImageFolder", null);
                // An empty stored value counts as no folder.
                if (folder != null && folder.ToString() != "") SetImageFolder(folder.ToString());
            }
        }

        //======================== image folder ========================
        public void SetImageFolder(string folder)
        {
            ImageFolder = folder;
            textBox_ImageFolder.Text = folder;
            // dinfo.bin and the checkbox ticks are judged once, when the folder is set. Files
            // added later show up only after the folder is chosen again.
            dinfo_FilePath = ImageFolder + "\\dinfo.bin";
            Flg_dinfo = File.Exists(dinfo_FilePath);
            for (int i = 0; i < ModemImages.Length; i++)
            {
                checkBox_Images[i].Checked = File.Exists(ImageFolder + "\\" + ModemImages[i]);
            }
        }

        private void button_ImageFolder_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.SelectedPath = ImageFolder ?? "";
                // Cancelling leaves the folder and the registry as they were.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                SetImageFolder(dialog.SelectedPath);
            }
            using (Microsoft.Win32.RegistryKey RegImageConfig = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(RegImageConfigPath))
            {
                // Saved only after SetImageFolder has run, so the stored value matches the folder
                // shown.
                RegImageConfig.SetValue("ImageFolder", ImageFolder, Microsoft.Win32.RegistryValueKind.String);
            }
        }

        public string ImageFile_Directory()
        {
            return ImageFolder;
        }

        public string ExeFile_Directory()
        {
            // The directory of the program's assembly file, under which NvItemList.txt, QCN_File
            // and Log_File are looked for.
            return Path.GetDirectoryName(typeof(Form1).Assembly.Location);
        }

        // True when the image's file is in the image folder; "AtLeastOne_OsImage" asks for any OS image.
        public bool ReturnFlagValue_FileFlg(string name)
        {
            if (ImageFolder == null) return false;
            if (name == "AtLeastOne_OsImage") return GetTotalOSImages() > 0;
            // Matches by file name without extension, case-sensitively. E.g. "amss" checks
            // amss.mbn and "system" checks system.img, and an unknown name gives false. The file's
            // presence decides, not its checkbox.
            foreach (string file in ModemImages.Concat(OsImages))
            {
                if (Path.GetFileNameWithoutExtension(file) == name) return File.Exists(ImageFolder + "\\" + file);
            }
            return false;
        }

        // The OS images in the folder; dinfo.bin is not one of them.
        public int GetTotalOSImages()
        {
            int total = 0;
            if (ImageFolder == null) return 0;
            foreach (string file in OsImages)
            {
                if (File.Exists(ImageFolder + "\\" + file)) total++;
            }
            return total;
        }

        // 1 dbl, 2 fsbl, 3 osbl, 4 amss, 5 appsboot, 7 dsp1
        public bool returnCheckbox(int number)
        {
            // E.g. 4 gives index 3 (amss) and 7 gives index 5 (dsp1). 6, 0 and 8 give false; 6
            // because index 5 belongs to 7.
            int index = (number == 7) ? 5 : number - 1;
            if (index < 0 || index > 5 || number == 6) return false;
            return checkBox_Images[index].Checked;
        }

        public bool GetIsDownloadFromAMSS()
        {
            return checkBox_DownloadFromAMSS.Checked;
        }

        public bool GetCheckbox_SelectQcnFileManually()
        {
            return checkBox_SelectQcnFileManually.Checked;
        }

        //======================== start, abort, close ========================
        public void button_Start_Click(object sender, EventArgs e)
        {
            Directory.CreateDirectory(ExeFile_Directory() + "\\Log_File");
            // Reset before the worker starts, so an Abort from an earlier run does not stop this
            // one.
            PressAbortButton = false;
            label2.BackColor = SystemColors.Control;
            label_Information.ForeColor = SystemColors.ControlText;
            label2.Text = label_Information.Text = label_ImportantInformation.Text = "";
            progressBar1.Value = 0;
            button_Start.Enabled = false;
            button_Abort.Enabled = true;

            // A new DownLoadClass for each run, on the window's single device row.
            DownLoad = new DownLoadClass(0, this);
            FlowThread = new Thread(() =>
            {
                DownLoad.FlowStep();
                // Runs only after FlowStep returns, so the buttons come back once the flow has
                // ended.
                Ui(() => { button_Start.Enabled = true; button_Abort.Enabled = false; });
            });
            // A background thread does not keep the process alive after the window closes.
            FlowThread.IsBackground = true;
            FlowThread.Start();
        }

        public void button_Abort_Click(object sender, EventArgs e)
        {
            // Only flags are set here; the thread is not stopped, and Abort stays enabled until
            // the flow returns.
            PressAbortButton = true;
            if (DownLoad != null) DownLoad.Flg_Wait_Abort = true;
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (DownLoad != null) DownLoad.DownLoadClass_Closing();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == DownLoadClass.WM_DEVICECHANGE && m.WParam.ToInt32() == DownLoadClass.DBT_DEVICEARRIVAL)
            {
                // Any device arrival sets these, not only the phone's.
                WaitHexStart.Set();
                Wait_OS_to_AMSS_Event.Set();
                Wait_AMSS_to_Fastboot_Event.Set();
                if (Wait_Flg_Fastboot_to_Recovery_Event) Wait_Fastboot_to_Recovery_Event.Set();
            }
            base.WndProc(ref m);
        }

        //======================== status row, called from worker threads ========================
        private void Ui(Action action)
        {
            // BeginInvoke queues the change and returns at once, and queued changes run in call
            // order. Before the window has a handle, the action runs on the calling thread.
            if (IsHandleCreated) BeginInvoke(action);
            else action();
        }

        // This window has one device row, group 0.
        public void Label1SetText(string text, int group) { Ui(() => label1.Text = text); }
        public void Label2SetText(string text, int group) { Ui(() => label2.Text = text); }
        public void Label3SetText(string text, int group) { Ui(() => label3.Text = text); }
        public void Label5SetText(string text, int group) { Ui(() => label5.Text = text); }
        public void Label2BackColor(Color color, int group) { Ui(() => label2.BackColor = color); }

        public void progressBar_UpdataMaximumValue(int value, int group)
        {
            // Never below 1, so a total of 0 still gives a valid bar.
            Ui(() => progressBar1.Maximum = Math.Max(value, 1));
        }

        public void progressBar_UpdataProcess(int value, int group)
        {
            // Clamped against whatever maximum is set when this runs. E.g. with maximum 100, a
            // value of 150 shows 100, and a negative value shows the minimum.
            Ui(() => progressBar1.Value = Math.Max(progressBar1.Minimum, Math.Min(value, progressBar1.Maximum)));
        }

        public void Information_Set_Text(string text) { Ui(() => label_Information.Text = text); }
        /// <summary>
        /// Each part must be 0..255, or Color.FromArgb throws on the window thread.
        /// </summary>
        public void Information_Set_TextColor(int red, int green, int blue) { Ui(() => label_Information.ForeColor = Color.FromArgb(red, green, blue)); }
        public void ImportantInformation_Set_Text(string text) { Ui(() => label_ImportantInformation.Text = text); }

        public void EuuBar_Callback_MaximumValue_Function(int value) { Ui(() => progressBar_Euu.Maximum = value); }

        public void EuuBar_Callback_UpdataProcess_Function(int value)
        {
            // Clamped like progressBar1, e.g. a value of -3 shows 0.
            Ui(() => progressBar_Euu.Value = Math.Max(0, Math.Min(value, progressBar_Euu.Maximum)));
        }

        public void EuuShowInfo_Callback_SetText_Function(string text) { Ui(() => label_EuuInfo.Text = text); }
    }
}
