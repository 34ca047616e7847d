/*
 * Runs PhoneStandIn.exe under mono from the app folder and reads its state from phone_store. In
 * that store, mode.txt holds the current mode and each received image or NV item is a file. The
 * constructor clears the store, optionally seeds partition.bin, starts the process, copies its
 * output to phone.log and waits for the starting mode. Dispose kills the process and unplugs the
 * phone.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace AldeZo.Tests
{
    /// <summary>The phone stand-in, started from the app's folder as the README starts it.</summary>
    public sealed class PhoneStandIn : IDisposable
    {
        public const int FastbootPort = 15557;
        readonly Process process;
        public static string Store => AppDriver.AppFolder + "/phone_store";

        public PhoneStandIn(bool inDownloadMode = false, byte[] partitionTable = null)
        {
            Phone.Unplug();
            if (Directory.Exists(Store)) Directory.Delete(Store, true);
            if (partitionTable != null)
            {
                Directory.CreateDirectory(Store);
                File.WriteAllBytes(Store + "/partition.bin", partitionTable);
            }
            // Set for this process and so inherited by processes it starts, pointing at the
            // fastboot port on loopback.
            Environment.SetEnvironmentVariable("ANDROID_SERIAL", "tcp:127.0.0.1:" + FastbootPort);
            ProcessStartInfo start = new ProcessStartInfo("mono", "PhoneStandIn/PhoneStandIn.exe " + FastbootPort + (inDownloadMode ? " download" : ""))
            {
                WorkingDirectory = AppDriver.AppFolder,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables.Remove("LD_PRELOAD");
            process = Process.Start(start);
            // Both handlers run on reader threads and append to one file, so they share the static
            // Log lock.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (Log) File.AppendAllText(AppDriver.AppFolder + "/phone.log", e.Data + "\n"); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (Log) File.AppendAllText(AppDriver.AppFolder + "/phone.log", e.Data + "\n"); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // Fails if the store does not show the starting mode within 20 seconds, giving the
            // exit code when the process has already ended.
            if (!WaitForMode(inDownloadMode ? "download" : "os", 20)) throw new Exception("the phone stand-in did not start: " + (process.HasExited ? "exit " + process.ExitCode : "running"));
        }

        static readonly object Log = new object();

        /// <summary>
        /// Empty until mode.txt has been written.
        /// </summary>
        public string Mode => File.Exists(Store + "/mode.txt") ? File.ReadAllText(Store + "/mode.txt").Trim() : "";

        public bool WaitForMode(string mode, int seconds) => AppDriver.WaitFor(() => Mode == mode, seconds);

        public byte[] Stored(string name) => File.ReadAllBytes(Store + "/" + name);

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
            process.WaitForExit(5000);
            Thread.Sleep(300);
            Phone.Unplug();
        }
    }
}
