using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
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
        public static readonly List<string> Boxes = new List<string>();
        public static string AppFolder => Path.GetDirectoryName(typeof(Form1).Assembly.Location);

        static AppDriver()
        {
            Directory.SetCurrentDirectory(AppFolder);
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

        static void CloseBoxes()
        {
            foreach (Form f in new List<Form>(Application.OpenForms.Cast()))
            {
                if (f is Form1 || !f.Visible || !f.GetType().Name.Contains("MessageBox")) continue;
                f.BeginInvoke(new Action(() =>
                {
                    string text = "";
                    foreach (Control c in f.Controls) text += c.Text + " ";
                    lock (Boxes) Boxes.Add(f.Text + ": " + text);
                    f.Close();
                }));
            }
        }

        static IEnumerable<Form> Cast(this FormCollection forms)
        {
            foreach (Form f in forms) yield return f;
        }

        public static T OnUi<T>(Func<T> func)
        {
            return (T)current.Invoke(func);
        }

        /// <summary>The image folder as a user left it last time, then the window as the program runs it.</summary>
        public static Form1 StartWindow(string imageFolder)
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Form1.RegImageConfigPath))
            {
                key.SetValue("ImageFolder", imageFolder ?? "");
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
                        current = new Form1();
                        current.Load += (s, e) => started.Set();
                        Application.Run(current);
                        closed.Set();
                    }
                });
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.IsBackground = true;
                uiThread.Start();
            }
            closed.Reset();
            startRequest.Set();
            started.WaitOne();
            return current;
        }

        public static void Close(Form1 form)
        {
            if (!form.IsDisposed) OnUi(() => { form.Close(); return 0; });
            closed.WaitOne(10000);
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
