/*
 * Clicks Start with no phone attached. The constructor unplugs the phone, opens the window on the
 * stored image folder and clicks Start. Each test then watches the status line: one aborts during
 * the wait for the OS-mode port, and one lets that wait run out.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using AldeZo;
using Xunit;

namespace AldeZo.Tests
{
    /// <summary>Start clicked with no phone on USB: the run waits for the OS-mode port.</summary>
    public class NoPhoneRunTests : IDisposable
    {
        Form1 form;

        public NoPhoneRunTests()
        {
            Phone.Unplug();
            form = AppDriver.StartWindow(null);
            AppDriver.OnUi(() => { form.button_Start.PerformClick(); return 0; });
        }

        public void Dispose()
        {
            AppDriver.Stop(form);
        }

        [Fact]
        public void AbortWhileWaitingForThePhone_EndsInTheAbortStatus()
        {
            // Abort is clicked only once the "Please wait ~" countdown shows, so it lands inside
            // the wait.
            Assert.True(AppDriver.WaitFor(() => AppDriver.Status(form).Contains("Please wait ~"), 10));
            AppDriver.OnUi(() => { form.button_Abort.PerformClick(); return 0; });

            Assert.True(AppDriver.WaitFor(() => AppDriver.RunEnded(form), 15));
            Assert.Equal("Waiting for Changing mode --- Abort Now.", AppDriver.Status(form));
            Assert.Equal(Color.Red.ToArgb(), AppDriver.StatusColor(form).ToArgb());
            Assert.Equal("Process : Quit", AppDriver.OnUi(() => form.label_Information.Text));
        }

        [Fact]
        public void NoPhoneInOsMode_EndsRedAfterThreeSearches_WithTheRecoveryTimeoutLog()
        {
            // Backdated one second so a log written as the run starts still passes the write-time
            // filter; Single then demands exactly one such RecoveryTimeout log.
            DateTime started = DateTime.Now.AddSeconds(-1);
            Assert.True(AppDriver.WaitFor(() => AppDriver.Status(form).Contains("The phone is not in OS mode"), 60));
            Assert.True(AppDriver.WaitFor(() => AppDriver.RunEnded(form), 20));

            Assert.Equal(Color.Red.ToArgb(), AppDriver.StatusColor(form).ToArgb());
            Assert.Equal("Process Finished. Now, You can remove USB Cable.", AppDriver.OnUi(() => form.label_ImportantInformation.Text));
            string log = Directory.GetFiles(AppDriver.AppFolder + "/Log_File", "*__RecoveryTimeout.txt")
                .Where(f => File.GetLastWriteTime(f) >= started).Single();
            Assert.Contains("[Error] : OS mode not found...   Quit Process now", File.ReadAllText(log));
        }
    }
}
