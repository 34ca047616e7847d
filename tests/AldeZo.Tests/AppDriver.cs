using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AldeZo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AldeZo.Tests
{
    /// <summary>
    /// Runs the app's window as the program does, on one UI thread with a message loop, and
    /// answers the message boxes the run shows, keeping their texts.
    /// </summary>
    public static class AppDriver
    {
        static Form1 current;
        static Thread uiThread;
        static AutoResetEvent startRequest = new AutoResetEvent(false), started = new AutoResetEvent(false);
        static ManualResetEvent closed = new ManualResetEvent(false);
        static Exception startError;
        public static readonly List<string> Boxes = new List<string>();
        public static string AppFolder => Path.GetDirectoryName(typeof(Form1).Assembly.Location);

        static AppDriver()
        {
            Directory.SetCurrentDirectory(AppFolder);
            // The file dialog can open on the desktop, and its Open needs that folder, as a user's machine has it.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
            Thread dismisser = new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(300);
                    try { CloseBoxes(); } catch (Exception) { }
                }
            });
            dismisser.IsBackground = true;
            dismisser.Start();
        }

        /// <summary>How the next file or folder dialog is answered; null cancels it.</summary>
        public static Action<Form> DialogAnswer;
        /// <summary>While set, message boxes stay open.</summary>
        public static bool HoldBoxes;

        static void CloseBoxes()
        {
            foreach (Form f in new List<Form>(Application.OpenForms.Cast()))
            {
                if (f is Form1 || !f.Visible) continue;
                if (f.GetType().FullName.Contains("CommonDialog"))
                {
                    Action<Form> answer = DialogAnswer ?? (d => Click(d, "Cancel"));
                    f.Invoke(new Action(() => answer(f)));
                    // Kept until it has been given, so a dialog not yet ready for it gets it on the next round.
                    DialogAnswer = null;
                }
                else if (f.GetType().Name.Contains("MessageBox") && !HoldBoxes)
                {
                    f.Invoke(new Action(() =>
                    {
                        string text = "";
                        foreach (Control c in f.Controls) text += c.Text + " ";
                        lock (Boxes) Boxes.Add(f.Text + ": " + text);
                        Button ok = f.Controls.OfType<Button>().FirstOrDefault();
                        if (ok != null) ok.PerformClick();
                        else f.Close();
                    }));
                }
            }
        }

        public static void Click(Form dialog, string button)
        {
            foreach (Control c in dialog.Controls)
            {
                // Focused first, as the mouse does: the text box's caret goes on the dialog's own thread before the dialog closes.
                if (c is Button && c.Text == button) { c.Focus(); ((Button)c).PerformClick(); }
            }
        }

        /// <summary>Types the file name into the open-file dialog and clicks Open.</summary>
        public static Action<Form> OpenFile(string path) => dialog =>
        {
            dialog.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.Text == "").Text = path;
            Click(dialog, "Open");
        };

        /// <summary>Opens My Computer, the disk and each folder of the path in the folder tree, then clicks OK.</summary>
        public static Action<Form> ChooseFolder(string path) => dialog =>
        {
            TreeView tree = dialog.Controls.OfType<TreeView>().First();
            TreeNode node = tree.Nodes[0].Nodes.Cast<TreeNode>().First(n => n.Text == "My Computer");
            node.Expand();
            node = node.Nodes.Cast<TreeNode>().First(n => n.Text.StartsWith("HDD"));
            foreach (string part in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                node.Expand();
                node = node.Nodes.Cast<TreeNode>().First(n => n.Text == part);
            }
            tree.SelectedNode = node;
            Click(dialog, "OK");
        };

        static IEnumerable<Form> Cast(this FormCollection forms)
        {
            foreach (Form f in forms) yield return f;
        }

        public static T OnUi<T>(Func<T> func)
        {
            return (T)current.Invoke(func);
        }

        /// <summary>The image folder as a user left it last time (null: as the last run left it), then the window as the program runs it.</summary>
        public static Form1 StartWindow(string imageFolder)
        {
            if (imageFolder != null)
            {
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Form1.RegImageConfigPath))
                {
                    key.SetValue("ImageFolder", imageFolder);
                }
            }
            lock (Boxes) Boxes.Clear();
            if (uiThread == null)
            {
                // One UI thread runs each test's window in turn, as Program.Main runs it.
                uiThread = new Thread(() =>
                {
                    while (true)
                    {
                        startRequest.WaitOne();
                        bool loaded = false;
                        try
                        {
                            do
                            {
                                // The quit that Application.Exit leaves behind (EUU mode) ends the next Run once its loop
                                // runs: the window has started when its loop handles a message of its own.
                                Form1 form = current = new Form1();
                                form.Load += (s, e) => form.BeginInvoke(new Action(() =>
                                {
                                    if (form == current && !form.IsDisposed) { loaded = true; started.Set(); }
                                }));
                                Application.Run(current);
                            }
                            while (!loaded);
                        }
                        catch (Exception e) when (!loaded)
                        {
                            // No window can be made, as without an X display: the waiting test is told why.
                            startError = e;
                            started.Set();
                        }
                        closed.Set();
                    }
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.IsBackground = true;
                uiThread.Start();
            }
            closed.Reset();
            startError = null;
            startRequest.Set();
            if (!started.WaitOne(30000)) throw new TimeoutException("the window did not open");
            if (startError != null) throw new InvalidOperationException("the window did not open", startError);
            return current;
        }

        public static void Close(Form1 form)
        {
            if (!WindowClosed) OnUi(() => { form.Close(); return 0; });
            closed.WaitOne(10000);
        }

        /// <summary>The window's message loop has ended: the program would exit here.</summary>
        public static bool WindowClosed => closed.WaitOne(0);

        /// <summary>Start clicked, then the run followed to its end.</summary>
        public static void RunToTheEnd(Form1 form, int seconds)
        {
            OnUi(() => { form.button_Start.PerformClick(); return 0; });
            Assert.True(WaitFor(() => RunEnded(form), seconds), "still running: " + Status(form));
        }

        /// <summary>A run still going is aborted, then the window is closed.</summary>
        public static void Stop(Form1 form)
        {
            if (form == null || WindowClosed) return;
            if (form.FlowThread != null && form.FlowThread.IsAlive)
            {
                OnUi(() => { form.button_Abort.PerformClick(); return 0; });
                WaitFor(() => RunEnded(form), 15);
            }
            Close(form);
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed.TotalSeconds < seconds)
            {
                if (condition()) return true;
                Thread.Sleep(200);
            }
            return condition();
        }

        public static string Status(Form1 form) => OnUi(() => form.label2.Text);
        public static System.Drawing.Color StatusColor(Form1 form) => OnUi(() => form.label2.BackColor);
        public static bool RunEnded(Form1 form) => form.FlowThread != null && !form.FlowThread.IsAlive;
    }
}
