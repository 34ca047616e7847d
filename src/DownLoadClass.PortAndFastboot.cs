using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace AldeZo
{
    public partial class DownLoadClass
    {
        //=========================================================================================================
        private void UsbConnect_InDownloadMode(string DownloadMode_PortName)
        {
            //To Load file and Write it to REG tool.   In Download Mode, using PhoneTypeCheckCodePacket  !!

            //Port operation.  open serialport
            writeaddress_sub = 0;


            try
            {
                // Port settings are 115200 baud, 8 data bits, no parity, one stop bit; the other
                // connect methods use the same values, so a change must be made in all of them.
                serialPort1.PortName = DownloadMode_PortName;
                serialPort1.BaudRate = 115200;
                serialPort1.Parity = System.IO.Ports.Parity.None;
                serialPort1.DataBits = 8;
                serialPort1.StopBits = StopBits.One;
                serialPort1.Open();
                // Buffers are discarded right after Open so stale bytes from an earlier session
                // are not read as replies to the first packet.
                serialPort1.DiscardInBuffer();
                serialPort1.DiscardOutBuffer();

                Connect = true;                                   //for View, Enable writing, parameter action when connect
                Mform.Label2SetText("Connected...", groupNum);
                Mform.Label3SetText("0", groupNum);
                Mform.Label5SetText("?", groupNum);
                Mform.progressBar_UpdataProcess(0, groupNum);

                // The label colour is reset only outside stream-download mode.
                if (SDL_enable == false)
                {
                    Mform.Label2BackColor(System.Drawing.SystemColors.Control, groupNum);
                }
            }
            catch (Exception)
            {
                // A failed open only shows a box here; Connect stays false and
                // Flg_ProcessNeed_GotoQuitProcess is not set, unlike in UsbConnect and
                // ForUsbReconnect.
                MessageBox.Show("Please choose valid Comport!");
            }
        }

        /// <summary>
        /// Clears the transfer and receive flags before closing, so a writing thread that checks
        /// them stops instead of writing to a closed port. No close or reset packet is sent, so the
        /// phone stays in its current mode.
        /// </summary>
        public void UsbAbort_InDownloadMode_NoReset()          // close port, then...
        {
            Mform.Label2SetText("Not connected...", groupNum);


            //Port operation.   must close port !!!!!!!!
            HexTransfer_enable = false;
            HexReceive_enable = false;
            SDL_Receice_enable = false;
            SDL_Transfer_enable = false;
            // Close and Dispose run with no try block; an exception from them leaves Connect set
            // to true.
            serialPort1.Close();
            serialPort1.Dispose();
            // Connect is cleared last, after the port is gone.
            Connect = false;                        //Can not writing.   Within "writing thread" have the condition
        }



        //=========================================================================================================
        private void ForUsbReconnect(string UsbComPort_AMSS)
        {
            //When Enter AMSS, using AMSS port to reconnect


            //Port operation.  open serialport
            writeaddress_sub = 0;
            
            // Reopens serialPort1 on the AMSS port number given by the caller, which can differ
            // from the download-mode port after the phone re-enumerates.
            try
            {
                serialPort1.PortName = UsbComPort_AMSS;             //new port !
                serialPort1.BaudRate = 115200;
                serialPort1.Parity = System.IO.Ports.Parity.None;
                serialPort1.DataBits = 8;
                serialPort1.StopBits = StopBits.One;
                serialPort1.Open();
                // The 200 ms pauses around the discard give the new port time to settle before and
                // after the buffers are emptied.
                System.Threading.Thread.Sleep(200);
                serialPort1.DiscardInBuffer();
                serialPort1.DiscardOutBuffer();
                System.Threading.Thread.Sleep(200);

                Connect = true;                                   //for View, Enable writing, parameter action when connect
                Mform.Label2SetText("Connected...", groupNum);
                Mform.Label3SetText("0", groupNum);
                Mform.Label5SetText("?", groupNum);

                Mform.progressBar_UpdataProcess(0, groupNum);
                if (SDL_enable == false)
                {
                    Mform.Label2BackColor(System.Drawing.SystemColors.Control, groupNum);
                }
            }
            catch (Exception e)
            {
                // On failure the port is closed only if it actually opened. The quit flag is set
                // so the caller's process ends instead of going on with a dead link.
                if (serialPort1 != null && serialPort1.IsOpen)
                {
                    serialPort1.Close();
                    serialPort1.Dispose();
                    Debug_log.Log("[Error] : [In ForUsbReconnect()] : [In Exception] : serialPort1.IsOpen==true, Now did Close and Dispose" + e.ToString(), DlcWriter);
                }
                Flg_ProcessNeed_GotoQuitProcess = true;
                Mform.Label2SetText("Please choose valid Comport! [in Reconnect]", groupNum);
                Debug_log.Log("[Error] : [In ForUsbReconnect()] : Exception... UsbComPort_AMSS can not be used for COM port connection??!!!  " + e.ToString(), DlcWriter);
            }
        }

        /// <summary>
        /// Connects on the field UsbComPort, closing any port still open first, so calling it twice
        /// does not fail on an already-open port.
        /// </summary>
        private void UsbConnect()
        {
            //Port operation.

            writeaddress_sub = 0;
            // Waits 200 ms before touching the port, and again after a forced close, so the driver
            // can release the handle before the reopen.
            System.Threading.Thread.Sleep(200);
            try
            {
                //===========
                if (serialPort1 != null && serialPort1.IsOpen)
                {
                    serialPort1.Close();
                    serialPort1.Dispose();
                    Debug_log.Log("[Warning] : [In UsbConnect()] : serialPort1.IsOpen==true, Now Close and Dispose.", DlcWriter);
                    System.Threading.Thread.Sleep(200);
                }

                // PortName can only be set while the port is closed, which is why the close above
                // must come first.
                serialPort1.PortName = UsbComPort;
                serialPort1.BaudRate = 115200;
                serialPort1.Parity = System.IO.Ports.Parity.None;
                serialPort1.DataBits = 8;
                serialPort1.StopBits = StopBits.One;
                serialPort1.Open();
                System.Threading.Thread.Sleep(200);
                serialPort1.DiscardInBuffer();
                serialPort1.DiscardOutBuffer();
                System.Threading.Thread.Sleep(200);
                //==============

                Connect = true;                                   //for View, Enable writing, parameter action when connect
                Mform.Label2SetText("Connected...", groupNum);
                Mform.Label3SetText("0", groupNum);
                Mform.Label5SetText("?", groupNum);

                Mform.progressBar_UpdataProcess(0, groupNum);
                if (SDL_enable == false)
                {
                    Mform.Label2BackColor(System.Drawing.SystemColors.Control, groupNum);
                }
            }
            catch (Exception e)
            {
                Mform.Label2SetText("[Error] : Please choose valid Comport...", groupNum);
                Debug_log.Log("[Error] : [In UsbConnect()] : Exception...   the Port might be invalid.  : " + e.ToString(), DlcWriter);
                // An exception after Open leaves the port open, so it is closed here before the
                // quit flag is set.
                if (serialPort1 != null && serialPort1.IsOpen)
                {
                    serialPort1.Close();
                    serialPort1.Dispose();
                    Debug_log.Log("[Error] : [In UsbConnect()] : [In Exception] : serialPort1.IsOpen==true, Now did Close and Dispose" + e.ToString(), DlcWriter);
                }
                Flg_ProcessNeed_GotoQuitProcess = true;

                return;
            }
        }

        /// <summary>
        /// Ends a session after no response packet or an exception. In stream-download mode it
        /// sends a close packet, then a reset packet, before closing the port. Otherwise it just
        /// empties the buffers and closes.
        /// </summary>
        public void UsbAbort()
        {
            //After No Response Packet, or some exception, do something.
            //Port operation.  to close any port action. close Serialport.

            Mform.Label2SetText("Not connected...", groupNum);

            // The buffer is 1024 data bytes plus 16 bytes of room for the packet framing added by
            // the packet builders.
            pkt_buffer pactsend = new pkt_buffer(1024 + 16);
        if (SDL_Transfer_enable == true)
        {
            Debug_log.Log("[Warning] : [In UsbAbort()] : SDL_Transfer_enable==true", DlcWriter);
            Mform.Label2SetText("System Close...", groupNum);
            StreamingDL_ClosePacket(ref pactsend);
            // A 5000 ms write timeout covers the close packet, which the phone can be slow to
            // accept at the end of a download.
            serialPort1.WriteTimeout = 5000;                      //'SDL end' is the last package,   especiallly the processing is so time consuming.   So maybe the writing error in here.
            try
            {
                // The written count is length + 1, so the builders leave length one below the
                // number of bytes to send.
                serialPort1.Write(pactsend.buf, 0, pactsend.length + 1);
            }
            catch (Exception e)
            {
                // A failed close packet does not stop the method; the reset packet is still sent
                // below.
                Mform.Label2SetText(e.ToString(), groupNum);                  //timeout does not affect.  proceeding to below step.
                Debug_log.Log("[Error] : [In UsbAbort()] : Exception...  in SDL_Transfer_enable==true, ClosePacket", DlcWriter);
                Flg_ProcessNeed_GotoQuitProcess = true;
            }

            Mform.Label2SetText("System Reset...", groupNum);
            // pactsend is reused. The reset packet builder overwrites the close packet in the same
            // buffer.
            StreamingDL_ResetPacket(ref pactsend);
            try
            {
                // In this branch the port is closed but not disposed, unlike the else branch. The
                // port is closed and the flags are cleared even if the reset write throws.
                serialPort1.Write(pactsend.buf, 0, pactsend.length + 1);
                serialPort1.DiscardInBuffer();
                serialPort1.DiscardOutBuffer();
            }
            catch (Exception e)
            {
                Mform.Label2SetText(e.ToString(), groupNum);
                Debug_log.Log("[Error] : [In UsbAbort()] : Exception...  in SDL_Transfer_enable==true, ResetPacket", DlcWriter);
                Flg_ProcessNeed_GotoQuitProcess = true;
            }
            finally
            {
                serialPort1.Close();
                Connect = false;                        //Can not writing.   Within "writing thread" have the condition
                HexTransfer_enable = false;
                HexReceive_enable = false;
                SDL_Receice_enable = false;
                SDL_Transfer_enable = false;
            }
        }
        else
        {
            try
            {
                // Discard throws when the port is not open; the catch then skips Close and leaves
                // Connect and the flags unchanged.
                serialPort1.DiscardInBuffer();                                          //empty Port buffer
                serialPort1.DiscardOutBuffer();                                         //empty Port buffer 2
                serialPort1.Close();
                serialPort1.Dispose();
                // The 200 ms pause after Dispose gives the driver time to free the port before any
                // reconnect.
                Thread.Sleep(200);
                Connect = false;                        //Stay at param page.     //Can not writing.   Within "writing thread" have the condition
                HexTransfer_enable = false;
                HexReceive_enable = false;
                SDL_Receice_enable = false;
                SDL_Transfer_enable = false;
            }
            catch (Exception e)
            {
                Mform.Label2SetText(e.ToString(), groupNum);
                Debug_log.Log("[Error] : [In UsbAbort()] : Exception...   Discard In, Out Buffer and Close()", DlcWriter);

                Flg_ProcessNeed_GotoQuitProcess = true;
            }
        }
        }
        /// <summary>
        /// Same shape as UsbAbort, but it sends no reset packet and does not set the quit flag. The
        /// finally block always clears the flags and closes the port, even when the discard throws.
        /// </summary>
        public void myUsbAbort()
        {
            //After No Response Packet, or some exception, do something.
            //Port operation.  to close any port action. close Serialport.



            Mform.Label2SetText("Not connected...", groupNum);

            pkt_buffer pactsend = new pkt_buffer(1024 + 16);
        if (SDL_Transfer_enable == true)
        {
            Mform.Label2SetText("System Close...", groupNum);
            StreamingDL_ClosePacket(ref pactsend);
            serialPort1.WriteTimeout = 5000;                      //'SDL end' is the last package,   especiallly the processing is so time consuming.   So maybe the writing error in here.
            try
            {
                serialPort1.Write(pactsend.buf, 0, pactsend.length + 1);
            }
            catch (Exception e)
            {
                // Errors here are shown to the operator in a box instead of going to the debug
                // log.
                MessageBox.Show(e.Message);
            }
        }
        try
        {
            try
            {
                serialPort1.DiscardInBuffer();                                          //empty Port buffer
                serialPort1.DiscardOutBuffer();                                         //empty Port buffer 2
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
        finally
        {
            HexTransfer_enable = false;
            HexReceive_enable = false;
            SDL_Receice_enable = false;
            SDL_Transfer_enable = false;
            // Close runs even if the port was never opened or the close packet failed.
            serialPort1.Close();
            Connect = false;                        //Can not writing.   Within "writing thread" have the condition
        }
        }

        //=========================================================================================================
        public bool UnLockSpc(IntPtr Handle)
        {
            // Sends a service programming code of six ASCII '0' bytes through QLIB. It returns
            // true only when the call returns 1 and the phone sets flg to 1.
            bool SpcResult;
            byte res = 0;
            byte[] spc = new byte[6];

            int i = 0;
            for (i = 0; i < spc.Length; i++)
            {
                // 0x30 is the ASCII code of the character '0'.
                spc[i] = 0x30;          //'0' is char of "000000"
            }

            byte flg = 0;
            // res is the status of the library call itself; flg is the phone's answer to the code.
            res = QLIB.DIAG_SPC_F(Handle, spc, ref flg);
            if (res == 1)
            {
                if (flg == 1)
                {
                    SpcResult = true;
                }
                else
                {
                    SpcResult = false;
                }
            }
            else
            {
                SpcResult = false;
            }
            return SpcResult;
        }


        //=========================================================================================================
        public bool EnterIntoOfflineDigital(IntPtr Handle)        //To keep QCN data or NV_Data  after calling ResetPhone().   At reboot, the USB might re-plug, and then get error for comport number of QPST.  need to be keep.
        {
            bool CntlRet;

            // Mode 1 asks the phone to go offline digital through DIAG_CONTROL_F. Only a return of
            // 1 counts as success.
            int CntlMode = 1;                   //offline digital
            byte res = QLIB.DIAG_CONTROL_F(Handle, CntlMode);

            if (res == 1)
            {
                CntlRet = true;
            }
            else
            {
                CntlRet = false;
            }
            return CntlRet;
        }



        //=========================================================================================================
        public int FastbootDLImage_NewArch03(string args)
        {
            // Runs fastboot once with a 300 s limit (1000 * 300 ms). It returns 0 on success, the
            // fastboot exit code if that is not 0, or -1 on a timeout or a reply that is not
            // recognised.
            string outer;
            int time_longest = 1000 * 300;
            bool ret2 = false;
            outer = "";

            using System.Diagnostics.Process process = new System.Diagnostics.Process();
            // The current directory is set to the executable folder so the relative name
            // "fastboot.exe" is found there. This changes the working directory of the whole
            // process.
            System.IO.Directory.SetCurrentDirectory(Mform.ExeFile_Directory());
            // Only stderr is redirected because fastboot writes its status lines there.
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.FileName = "fastboot.exe";
            process.StartInfo.Arguments = args;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            // Stderr is read only after the exit. If fastboot writes more than the pipe buffer
            // holds before exiting, it can block and hit the timeout.
            ret2 = process.WaitForExit(time_longest);
            if (ret2 == true)         // wait for exit, NOT time out...
            {
                Debug_log.Log("[Fastboot] : [In FastbootDLImage_NewArch03()] : ExitCode is : " + process.ExitCode.ToString(), DlcWriter);
                if (process.ExitCode != 0)
                {
                    // A non-zero exit code is passed back as it is, so callers can't assume -1 is
                    // the only failure value.
                    return process.ExitCode;          //quit, exit code should be 0 → fail ,  1=? 2=? 3=? 4=?

                }

                // Only the first stderr line is checked. A null line, when there is no output,
                // would throw at Contains.
                outer = process.StandardError.ReadLine();                   //read line not all data...
                Debug_log.Log("[Fastboot] : [In FastbootDLImage_NewArch03()] : result[outer] is : " + outer, DlcWriter);
                if (outer.Contains("FAILED") == true)
                {
                    if (process.HasExited == false)
                    {
                        try
                        {
                            Debug_log.Log("[Warning] : [Have resp] : do process.Kill()", DlcWriter);
                            // After WaitForExit returns true, HasExited is already true, so this
                            // Kill does not run.
                            process.Kill();
                        }
                        catch (Exception e)
                        {
                            Debug_log.Log("[Exception] : [Have resp] : kill process exception is : " + e.ToString(), DlcWriter);
                        }
                    }
                    return -1;

                }

                // Success needs two lines in a row that contain "OKAY".
                if (outer.Contains("OKAY") == true)
                {
                    outer = process.StandardError.ReadLine();               //read line not all data...
                    Debug_log.Log("[Fastboot] : [In FastbootDLImage_NewArch03()] : result[inner] is : " + outer, DlcWriter);
                    if (outer.Contains("OKAY") == true)
                    {
                        Debug_log.Log("[Fastboot] : Fastboot operation Success!!", DlcWriter);
                        return 0;
                    }
                    else
                    {
                        Debug_log.Log("[Fastboot] : Fail... result[inner] does not contain OKAY.", DlcWriter);
                        return -1;
                    }
                }

                // "waiting for device" means fastboot found no device. It is returned as a plain
                // failure with no prompt.
                if (outer.Contains("waiting for device") == true)
                {
                    Debug_log.Log("[Fastboot] : [In FastbootDLImage_NewArch03()] : Now, waiting for device..." + outer, DlcWriter);
                    return -1;
                }


                Debug_log.Log("[Warning or Error ??!!] : Should not be here... ??!!", DlcWriter);
                Debug_log.Log("[Warning or Error ??!!] : result is : " + outer, DlcWriter);
                // Any other first line is shown in a box, which blocks this thread until the
                // operator closes it.
                MessageBox.Show(outer);
                return -1;
            }
            else                                       // time out...
            {
                // On timeout fastboot is still running, so it is killed before returning. A Kill
                // failure is only logged.
                if (process.HasExited == false)
                {
                    try
                    {
                        Debug_log.Log("[Warning] : [In no resp] : do process.kill()", DlcWriter);
                        process.Kill();
                    }
                    catch (Exception e)
                    {
                        Debug_log.Log("[Exception] : [In no resp] : kill process exception is : " + e.ToString(), DlcWriter);
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Tries fastboot up to three times (i = 0, 1, 2), each with a 240 s limit. Returns 0 on
        /// success, the exit code if it is not 0, or -1 after the third failure.
        /// </summary>
        public int FastbootDLImage_NewArch02(string args)
        {
            string outer;
            int time_longest = 1000 * 240;
            for (int i = 0; i < 3; i++)
            {

                bool ret2 = false;
                outer = "";

                using System.Diagnostics.Process process = new System.Diagnostics.Process();
                System.IO.Directory.SetCurrentDirectory(Mform.ExeFile_Directory());
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "fastboot.exe";
                process.StartInfo.Arguments = args;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                ret2 = process.WaitForExit(time_longest);
                if (ret2 == false)         // false → Time is out !!
                {
                    if (i < 2)
                    {
                        Debug_log.Log("[Warning] : Fastboot.exe Timeout...   timeout times is : " + i.ToString(), DlcWriter);

                        Mform.Label2SetText("[Warning] : Fastboot.exe Timeout... " + i.ToString(), groupNum);
                        // The two 1600 ms pauses keep each status message on screen before the
                        // retry.
                        Thread.Sleep(1600);
                        Mform.Label2SetText("[Warning] : Re-try now : " + i.ToString(), groupNum);
                        Thread.Sleep(1600);


                        // The timed-out fastboot is killed before the retry starts a new one, so
                        // two do not use the device at once.
                        if (process.HasExited == false)
                        {
                            try
                            {
                                Debug_log.Log("[Warning] : [i<2] : do process.kill()", DlcWriter);
                                process.Kill();
                            }
                            catch (Exception e)
                            {
                                Debug_log.Log("[Exception] : [i<2] : Exception is : " + e.ToString(), DlcWriter);
                            }
                        }
                    }
                    else
                    {
                        Debug_log.Log("[Warning] : Fastboot.exe Timeout...   timeout times is : " + i.ToString(), DlcWriter);
                        Debug_log.Log("[ Error ] : Fastboot.exe Timeout...   Now, Fail...", DlcWriter);
                        // Shows a box after the third timeout, then kills the process and gives
                        // up.
                        MessageBox.Show("[Error] : Fastboot.exe Timeout...  timeout 3 times...");

                        if (process.HasExited == false)
                        {
                            try
                            {
                                Debug_log.Log("[Warning] : [i<2] : do process.kill()", DlcWriter);
                                process.Kill();
                            }
                            catch (Exception e)
                            {
                                Debug_log.Log("[Exception] : [i>=2, terminate process] : Exception is : " + e.ToString(), DlcWriter);
                            }
                        }

                        return -1;      //time is out, 3 times...
                    }
                }
                // After a timeout on the first two tries, ret2 is false here, so the loop goes
                // straight to the next try.
                if (ret2 == true)         // wait for exit, NOT time out...
                {
                    Debug_log.Log("[Fastboot] : [In FastbootDLImage_NewArch02()] : ExitCode is : " + process.ExitCode.ToString(), DlcWriter);
                    if (process.ExitCode != 0)
                    {
                        // Any non-zero exit code ends all retries at once; only timeouts and
                        // unrecognised replies are retried.
                        return process.ExitCode;          //quit, exit code should be 0 → fail ,  1=? 2=? 3=? 4=?

                    }

                    outer = process.StandardError.ReadLine();                   //read line not all data...
                    Debug_log.Log("[Fastboot] : [In FastbootDLImage_NewArch02()] : result[outer] is : " + outer, DlcWriter);
                    // A "FAILED" reply is logged and falls through to the retry check, unlike in
                    // NewArch03, which returns at once.
                    if (outer.Contains("FAILED") == true)
                    {
                        if (process.HasExited == false)
                        {
                            try
                            {
                                Debug_log.Log("[Warning] : do process.Kill() : i is :" + i.ToString(), DlcWriter);
                                process.Kill();
                            }
                            catch (Exception e)
                            {
                                Debug_log.Log("[Exception] : Exception is : " + e.ToString() + "   i is : " + i.ToString(), DlcWriter);
                            }
                        }

                    }
                    else if (outer.Contains("OKAY") == true)
                    {
                        outer = process.StandardError.ReadLine();               //read line not all data...
                        Debug_log.Log("[Fastboot] : [In FastbootDLImage_NewArch02()] : result[inner] is : " + outer, DlcWriter);
                        if (outer.Contains("OKAY") == true)
                        {
                            Debug_log.Log("[Fastboot] : Fastboot operation Success!!", DlcWriter);
                            return 0;
                        }
                        else
                        {
                            Debug_log.Log("[Fastboot] : Fail... result[inner] does not contain OKAY   i is : " + i.ToString(), DlcWriter);
                        }
                    }
                    else
                    {
                        Debug_log.Log("[Fastboot] : Fail... result[outer] does not contain OKAY   i is : " + i.ToString(), DlcWriter);
                    }


                    // On the third try any reply other than success returns -1. Earlier tries loop
                    // again.
                    if (i >= 2)
                    {
                        Debug_log.Log("[Fastboot] : [i>=2] : Fastboot Failed 3 times.....  Now, Quit.....", DlcWriter);
                        return -1;
                    }
                }
            }
            return -1;
        }

        //=========================================================================================================
        //============    Down
        public int FastbootDLImage_NewArch(string args)
        {
            string result;
            int time_longest = 1000 * 240;
            for (int i = 0; i < 3; i++)
            {

                bool ret2 = false;
                result = "";

                using System.Diagnostics.Process process = new System.Diagnostics.Process();
                System.IO.Directory.SetCurrentDirectory(Mform.ExeFile_Directory());
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.FileName = "fastboot.exe";
                process.StartInfo.Arguments = args;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                ret2 = process.WaitForExit(time_longest);
                if (ret2 == false)         // false → Time is out !!
                {
                    // The timed-out fastboot is killed so that a retry does not run beside it.
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception e)
                    {
                        Debug_log.Log("[Exception] : [In FastbootDLImage_NewArch()] : kill process exception is : " + e.ToString(), DlcWriter);
                    }
                    if (i < 2)
                    {
                        Debug_log.Log("[Warning] : [In FastbootDLImage_NewArch()] : Fastboot.exe Timeout...   timeout times is : " + i.ToString(), DlcWriter);

                        Mform.Label2SetText("[Warning] : Fastboot.exe Timeout... " + i.ToString(), groupNum);
                        Thread.Sleep(3000);
                        Mform.Label2SetText("[Warning] : Re-try now : " + i.ToString(), groupNum);
                        Thread.Sleep(3000);
                    }
                    else
                    {
                        Debug_log.Log("[Warning] : [In FastbootDLImage_NewArch()] : Fastboot.exe Timeout...   timeout times is : " + i.ToString(), DlcWriter);
                        Debug_log.Log("[ Error ] : [In FastbootDLImage_NewArch()] : Fastboot.exe Timeout...   Now, Fail...", DlcWriter);
                        MessageBox.Show("[Error] : Fastboot.exe Timeout...  timeout 3 times...");
                        return -1;      //time is out, 3 times...
                    }
                }
                if (ret2 == true)         // wait for exit, NOT time out...
                {
                    Debug_log.Log("[Fastboot] : [In FastbootDLImage()] : ExitCode is : " + process.ExitCode.ToString(), DlcWriter);
                    if (process.ExitCode != 0)
                    {
                        return process.ExitCode;          //quit, exit code should be 0 → fail ,  1=? 2=? 3=? 4=?
                    }

                    result = process.StandardError.ReadLine();
                    Debug_log.Log("[Fastboot] : [In FastbootDLImage()] : result is : " + result, DlcWriter);
                    // "waiting for device" shows an OK-only box. The loop then retries with no
                    // limit check, so a third try that ends here falls out to the final -1.
                    if (result.Contains("waiting for device") == true)
                    {
                        string text = "Please remove USB Cable from phone and re-plug it again !";
                        string caption = "alririo Download Tool Warning";
                        MessageBoxButtons buttons = MessageBoxButtons.OK;
                        MessageBoxIcon icon = MessageBoxIcon.Warning;
                        DialogResult result3 = MessageBox.Show(text, caption, buttons, icon);
                        if (result3 != DialogResult.OK)
                        {
                            MessageBox.Show("??");
                        }
                    }
                    else
                    {
                        // Success again needs two "OKAY" lines in a row. Other replies show a box
                        // and are retried until i reaches 2.
                        if (result.Contains("OKAY") == true)
                        {
                            result = process.StandardError.ReadLine();
                            if (result.Contains("OKAY") == true)
                            {
                                return 0;
                            }
                            else
                            {
                                MessageBox.Show(result);
                            }
                        }
                        else
                        {
                            MessageBox.Show(result);
                        }


                        if (i >= 2)
                        {
                            return -1;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Single try with no timeout. WaitForExit() blocks until fastboot exits, so a device that
        /// never answers hangs this thread.
        /// </summary>
        public int FastbootDLImage(string args)
        {
            string result;

            using System.Diagnostics.Process process = new System.Diagnostics.Process();
            System.IO.Directory.SetCurrentDirectory(Mform.ExeFile_Directory());
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.FileName = "fastboot.exe";
            process.StartInfo.Arguments = args;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            process.WaitForExit();
            Debug_log.Log("[Fastboot] : [In FastbootDLImage()] : ExitCode is : " + process.ExitCode.ToString(), DlcWriter);
            if (process.ExitCode != 0)
            {
                return process.ExitCode;
            }

            // Returns 0 only for two "OKAY" stderr lines in a row, -1 for other replies, or the
            // exit code if it is not 0.
            result = process.StandardError.ReadLine();
            Debug_log.Log("[Fastboot] : [In FastbootDLImage()] : result is : " + result, DlcWriter);
            if (result.Contains("OKAY") == true)
            {
                result = process.StandardError.ReadLine();
                if (result.Contains("OKAY") == true)
                {
                    return 0;
                }
                else
                {
                    MessageBox.Show(result);
                }
            }
            else
            {
                MessageBox.Show(result);
            }
            return -1;
        }



        //==
        public int FastbootDLImage_Initial(string args)
        {
            Debug_log.Log("[Fastboot] : [Erase] : in FastbootDLImage_Initial()", DlcWriter);
            int time_longest_erase = 1000 * 60;
            bool ret2 = false;
            string result;

            using System.Diagnostics.Process process = new System.Diagnostics.Process();
            System.IO.Directory.SetCurrentDirectory(Mform.ExeFile_Directory());
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.FileName = "fastboot.exe";
            process.StartInfo.Arguments = args;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            ret2 = process.WaitForExit(time_longest_erase);
            if (ret2 == false)         // wait for exit
            {
                if (process.HasExited == false)
                {
                    try
                    {
                        Debug_log.Log("[Warning] : [fastboot Ini has no resp] : do process.kill()", DlcWriter);
                        process.Kill(); 
                    }
                    catch (Exception e)
                    {
                        Debug_log.Log("[Exception] : [fastboot Ini has no resp] : kill process exception is : " + e.ToString(), DlcWriter);
                    }
                }
                return -1;
            }

            Debug_log.Log("[Fastboot] : [Erase] : ExitCode is : " + process.ExitCode.ToString(), DlcWriter);
            if (process.ExitCode != 0)
            {
                return process.ExitCode;
            }

            result = process.StandardError.ReadLine();
            Debug_log.Log("[Fastboot] : [Erase] : result is : " + result, DlcWriter);
            if (result.Contains("FAILED") == true)
            {
                if (process.HasExited == false)
                {
                    try
                    {
                        Debug_log.Log("[Warning] : [fastboot Ini has resp] : do process.Kill()", DlcWriter);
                        process.Kill();
                    }
                    catch (Exception e)
                    {
                        Debug_log.Log("[Exception] : [fastboot Ini has resp] : kill process exception is : " + e.ToString(), DlcWriter);
                    }
                }
                return -1;
            }
            // A single "OKAY" line counts as success here, unlike the download methods, which need
            // two.
            if (result.Contains("OKAY") == true)
            {
                return 0;
            }
            // No device found is logged and returned as -1 with no prompt.
            if (result.Contains("waiting for device") == true)
            {
                Debug_log.Log("[Fastboot] : [fastboot Ini has resp] : Now, waiting for device..." + result, DlcWriter);
                return -1;
            }

            Debug_log.Log("[Warning or Error ??!!] : Should not be here... ??!!", DlcWriter);
            Debug_log.Log("[Warning or Error ??!!] : result is : " + result, DlcWriter);
            MessageBox.Show(result);
            return -1;
        }



        /// <summary>
        /// Sends "fastboot reboot" with no timeout and ignores the result. The working directory is
        /// not set here, so it relies on an earlier call to have set it to the executable folder.
        /// </summary>
        public void FastbootReboot()
        {
            using System.Diagnostics.Process process = new System.Diagnostics.Process();
            process.StartInfo.FileName = "fastboot.exe";
            process.StartInfo.Arguments = "reboot";
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.CreateNoWindow = true;
            process.Start();
            process.WaitForExit();
        }
    }
}
