/*
 * Writes boot and modem image files to a device over serialPort1 with a streaming-download
 * exchange, one image per session. ProgramImage2 runs a polling state machine: each send state
 * builds a packet in a shared pkt_buffer and writes it, and each wait state rechecks
 * StreamingDLResponse_CurrentState, a shared field this code only clears, until it holds the
 * expected reply code or a try counter runs out. ProgramThread and Program_Image call
 * ProgramImage2 in a fixed order (DBL, FSBL, OSBL, AMSS, APPSBOOT, DSP1) and treat
 * SDL_Transfer_enable as a shared run flag. A failed image clears that flag, which skips every
 * later image, and clearing it from outside, as DownLoadClass_Closing does, ends a running
 * transfer on its next loop turn. Small helpers read a 4-byte partition size and cut slices of a
 * byte array into files.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Linq;
namespace AldeZo
{
    public partial class DownLoadClass
    {
        #region DB LoadProgram 

       public enum DeviceResponse : ushort
       {
           WAIT_ACK = 0,  // Waiting for the Host to send confirm (ACK) start transfer
           EXIT = 1,      // Host notified that Transfer is finished 
           TRANS = 2,     // Device start transfer when get the confirm (ACK) from  Host             
           TIMEOUT = 3    // Device transfer time out
       }; 



       /// <summary>
       /// Image type byte passed to StreamingDL_OpenMultiImagePacket. The image sequences below
       /// pick one value per file name, so changing a value here changes which image the device is
       /// asked to open for that file.
       /// </summary>
       public enum OpenMultiImageType : byte
       {
           AMSS_MODEM = 0x05,
           APPSBOOT = 0x0A,
           FLASH = 0x0C,
           DSP1 = 0x0D,
           DBL = 0x0F,
           OSBL = 0x10,
           FSBL = 0x11
       };

       /// <summary>
       /// ACK is zero and each NAK reason has a fixed number from 2 upward. The RESERVED entries
       /// fill the gaps so that every named code keeps its numeric value.
       /// </summary>
       public enum ErrorResponse : int
       { 
           ACK = 0x00,
           RESERVED_1 = 0x01,
           NAK_INVALID_DEST = 0x02,
           NAK_INVALID_LEN = 0x03,
           NAK_EARLY_END = 0x04,
           NAK_INVALID_CMD = 0x05,
           RESERVED_6 = 0x06,
           NAK_FAILED = 0x07,
           NAK_WRONG_IID = 0x08,
           NAK_BAD_VPP = 0x09,
           NAK_VERIFY_FAILED = 0x0A,
           RESERVED_0xB = 0x0B,
           NAK_INVALID_SEC_CODE = 0x0C,
           NAK_CANT_POWER_DOWN = 0x0D,
           NAK_NAND_NOT_SUPP = 0x0E,
           NAK_CMD_OUT_SEQ = 0x0F,
           NAK_CLOSE_FAILED = 0x10,
           NAK_BAD_FEATURE_BITS = 0x11,
           NAK_NO_SPACE = 0x12,
           NAK_INVALID_SEC_MODE = 0x13,
           NAK_MIBOOT_NOT_SUPP = 0x14,
           NAK_PWROFF_NOT_SUPP = 0x15
       };

        #endregion


        #region  SDL Protocol and SDL functions.
        /// <summary>
        /// Static, so this lock and the arrays beside it are shared by every DownLoadClass instance
        /// rather than held per instance.
        /// </summary>
        private static object Lock_Fastboot_UsbSN = new Object();
        /// <summary>
        /// Eight slots each, shared across all instances because the fields are static.
        /// </summary>
        public static string[] Record_SN = new string[8];
        public static string[] LastTime_SNTable = new string[8];

        /// <summary>
        /// Static lock object, one for the whole process, like the one above.
        /// </summary>
        private static object Lock_Qcn_UsbPort = new Object();
        /// <summary>
        /// Eight slots per array, all static, so every instance reads and writes the same storage.
        /// </summary>
        public static UInt16[] NowGet_QcnPort = new UInt16[8];
        public static UInt16[] LastTime_QcnPort = new UInt16[8];
        public static string[] NowGet_DownloadPort = new string[8];
        public static string[] LastTime_DownloadPort = new string[8];
        /// <summary>
        /// Static lock object shared by every instance.
        /// </summary>
        private static object ReconnectLock = new Object();




        #region SDL packet function
        /// <summary>
        /// Builds one stream-write packet: the command byte, then the 32-bit start address least
        /// significant byte first, then the first Size bytes of sourceData. For Startaddress
        /// 0x00012400 the address bytes go out as 00 24 01 00. Size must not exceed
        /// sourceData.Length, or the copy loop throws IndexOutOfRangeException. The packet is
        /// restarted at the top, so pkt can be reused for every chunk.
        /// </summary>
        public void StreamingDL_StreamWrite(int Startaddress, ref byte[] sourceData, int Size, ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet((Byte)DLCommandType.HDLC_STREAMING_DLOAD_STREAM_WRITE_CMD);
            byte wordL = (byte)((Startaddress & 0x000000ff));
            byte wordH = (byte)((Startaddress & 0x0000ff00) >> 8);
            byte wordHH = (byte)((Startaddress & 0x00ff0000) >> 16);
            // 0xff000000 is a uint literal, so the & is done in long and keeps the top byte intact
            // even when Startaddress is negative; the shift then leaves a value from 0 to 255 for
            // the byte cast.
            byte wordHHH = (byte)((Startaddress & 0xff000000) >> 24);
            
            pkt.add_byte_to_packet(wordL);
            pkt.add_byte_to_packet(wordH);
            pkt.add_byte_to_packet(wordHH);
            pkt.add_byte_to_packet(wordHHH);
            // Copies the payload one byte at a time through add_byte_to_packet, so the packet
            // builder sees every data byte just as it sees the header bytes.
            for (int i = 0; i < Size; i++)
            {
                pkt.add_byte_to_packet(sourceData[i]);
            }
            pkt.finish_building_packet();
        }

        /// <summary>
        /// Programs one image file and returns true only when the loop reaches SDLP_FINISH. The
        /// path is hello, close, security mode, partition table, open image, then chunked stream
        /// writes of WriteByteSize bytes, and a final close whose acknowledgement finishes. Any
        /// send failure, timeout, cleared SDL_Transfer_enable or exception yields false. Every wait
        /// state sleeps 2 ms per turn, so a limit of 1000 tries means at least 2 seconds.
        /// </summary>
        public bool ProgramImage2(String ImageFolder, String ImageName, OpenMultiImageType CurrentImage, int WriteByteSize)
        {
            // One buffer for the whole session; each packet builder restarts it, so only the most
            // recently built packet is ever held.
            pkt_buffer pkt = new pkt_buffer(MaxPacketSize);
            SDLProgram_status _sdlpStatus;
            Int32 SdlpTryTimes = 0;
            Byte[] s_PartitionTable = null;
            Int32 BinaryLength = 0;
            byte[] dataBuffer = null;
            int WriteLength = 0;
            int ProgramSize = 1024;
            int ProgramSizeBackup = ProgramSize;
            bool ProgramSuccess = false;
            const Int32 C_SDLProgram_Retry = 3;
            Int32 Retry = C_SDLProgram_Retry;
            try
            {
                // The file is opened before anything else, so a missing or locked image throws
                // here and the outer catch reports it and returns false.
                FileStream BileFileStream = new FileStream(ImageFolder + "\\" + ImageName, FileMode.Open, FileAccess.Read);
                if (File.Exists(ImageFolder + "\\" + ImageName))
                {
                    BinaryReader br = new BinaryReader(BileFileStream);
                    try
                    {

                        // The stream length is cast to int and used both for the progress bar
                        // maximum and as the image size stored in EUU_Mode.
                        BinaryLength = (int)(br.BaseStream.Length);
                        EUU_Mode.EUU_pb_AMSS_TotalImgSize = BinaryLength;
                        _sdlpStatus = SDLProgram_status.SDLP_WAIT;
                        // Each loop turn runs exactly one state; send states move on immediately,
                        // wait states either advance or sleep and count a try.
                        while (_sdlpStatus != SDLProgram_status.SDLP_EXIT)
                        {
                            // Checked before the switch on every turn, so clearing
                            // SDL_Transfer_enable from elsewhere ends the session on the next turn
                            // with ProgramSuccess still false.
                            if (!SDL_Transfer_enable)
                            {
                                _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                            }
                            switch (_sdlpStatus)
                            {
                                // Also the target after the device asks to override its partition
                                // table, so that case restarts the whole handshake from hello.
                                case SDLProgram_status.SDLP_WAIT:
                                    _sdlpStatus = SDLProgram_status.SDLP_HELLO;
                                    break;

                                case SDLProgram_status.SDLP_HELLO:
                                    StreamingDL_HelloPacket(ref pkt);
                                    serialPort1.WriteTimeout = 5000;
                                    try
                                    {
                                        // Clears the last response before the write so that a
                                        // reply left over from an earlier step is not taken as
                                        // the answer to this hello, and a quick reply is kept.
                                        StreamingDLResponse_CurrentState = 0;
                                        // Every send in this method writes pkt.length + 1 bytes
                                        // from the buffer start, the same count for each packet
                                        // type.
                                        serialPort1.Write(pkt.buf, 0, pkt.length + 1);

                                        _sdlpStatus = SDLProgram_status.SDLP_HELLO_RSP;
                                        // Resets the try counter so the wait state that follows
                                        // gets its full budget.
                                        SdlpTryTimes = 0;
                                       
                                    }
                                    catch (System.Exception e)
                                    {
                                        MessageBox.Show(e.Message);
                                        _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                    }

                                    break;

                                case SDLProgram_status.SDLP_HELLO_RSP:

                                    // An INFO reply answers the hello; the session then goes to
                                    // the close step.
                                    if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_INFO_CMD)
                                    {
                                        _sdlpStatus = SDLProgram_status.SDLP_CLOSE;
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(2);
                                        SdlpTryTimes++;
                                    }

                                    // After more than 1000 empty polls the hello is sent again
                                    // instead of failing, so this stage keeps retrying until a
                                    // reply arrives or SDL_Transfer_enable is cleared.
                                    if (SdlpTryTimes > 1000)
                                    {
                                        _sdlpStatus = SDLProgram_status.SDLP_HELLO;
                                    }

                                    break;

                                // The close packet is sent twice in a session: right after the
                                // hello, where the device answers with a security mode request,
                                // and after the last chunk, where a close acknowledgement leads to
                                // SDLP_FINISH.
                                case SDLProgram_status.SDLP_CLOSE:
                                    StreamingDL_ClosePacket(ref pkt);
                                    serialPort1.WriteTimeout = 5000;
                                    try
                                    {
                                        serialPort1.Write(pkt.buf, 0, pkt.length + 1);

                                        _sdlpStatus = SDLProgram_status.SDLP_CLOSE_RSP;
                                        SdlpTryTimes = 0;
                                    }
                                    catch (Exception e)
                                    {
                                        MessageBox.Show(e.Message);
                                        _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                    }
                                    break;

                                case SDLProgram_status.SDLP_CLOSE_RSP:
                                    // A close acknowledgement means the image is fully written.
                                    if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_CLOSE_ACK_CMD)
                                    {
                                        _sdlpStatus = SDLProgram_status.SDLP_FINISH;
                                    }
                                    // This test is a separate if, so on a close acknowledgement
                                    // the else branch still sleeps 2 ms and counts a try once; the
                                    // status is already SDLP_FINISH, so only the delay differs.
                                    if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_SECURITY_MODE_CMD)
                                    {
                                        _sdlpStatus = SDLProgram_status.SDLP_SECURITY_MODE;
                                    }
                                    else 
                                    {
                                        System.Threading.Thread.Sleep(2);
                                        SdlpTryTimes++;
                                    }

                                    // More than 10000 empty polls, at least 20 seconds, ends the
                                    // session with a message and false.
                                    if (SdlpTryTimes > 10000)
                                    {
                                        MessageBox.Show("SDLP_CLOSE_RSP TimeOut");
                                        _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                    }
                                    break;

                                case SDLProgram_status.SDLP_SECURITY_MODE:
                                    {
                                        // Sent after the device asks for the security mode; the
                                        // expected reply is DETECT.
                                        StreamingDL_SecurityModePacket(ref pkt);
                                        serialPort1.WriteTimeout = 5000;
                                        try
                                        {
                                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);

                                            _sdlpStatus = SDLProgram_status.SDLP_SECURITY_RSP;
                                            SdlpTryTimes = 0;
                                        }
                                        catch (System.Exception e)
                                        {
                                            System.Windows.Forms.MessageBox.Show(e.Message);
                                            _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                        }
                                        break;
                                    }

                                case SDLProgram_status.SDLP_SECURITY_RSP:
                                    // DETECT moves on to sending the partition table; anything
                                    // else keeps waiting.
                                    if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_DETECT_CMD)
                                    {
                                        _sdlpStatus = SDLProgram_status.SDLP_PARTITION_TABLE;
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(2);
                                        SdlpTryTimes++;
                                    }

                                    // More than 1000 empty polls ends the session with a message.
                                    if (SdlpTryTimes > 1000)
                                    {
                                        System.Windows.Forms.MessageBox.Show("SDLP_SECURITY_RSP TimeOut");
                                        _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                    }
                                    break;

                                case SDLProgram_status.SDLP_PARTITION_TABLE:
                                    {
                                        // partition.mbn is read from the same folder as the image
                                        // each time this state runs, so every image session sends
                                        // the same table.
                                        OpenBineryFileToByteArray(ImageFolder + "\\partition.mbn", out s_PartitionTable);

                                        // An empty table stops the session with a message before
                                        // anything is sent.
                                        if (s_PartitionTable.Length > 0)
                                        {
                                            // Partition_override is passed to the packet builder
                                            // together with the table bytes.
                                            StreamingDL_PartitionTablePacket(ref s_PartitionTable, ref pkt, Partition_override);
                                            serialPort1.WriteTimeout = 5000;
                                            try
                                            {
                                                serialPort1.Write(pkt.buf, 0, pkt.length + 1);

                                                _sdlpStatus = SDLProgram_status.SDLP_PARTITION_TABLE_RSP;
                                                SdlpTryTimes = 0;
                                            }
                                            catch (System.Exception e)
                                            {
                                                MessageBox.Show(e.Message);
                                                _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                            }
                                        }
                                        else
                                        {
                                            MessageBox.Show("partition.mbn not Ready");
                                            _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                        }
                                        break;
                                    }

                                case SDLProgram_status.SDLP_PARTITION_TABLE_RSP:
                                    // A multi-image query leads to opening the image to write; an
                                    // override query sends the session back to SDLP_WAIT, which
                                    // repeats hello, close, security mode and partition table
                                    // before the image is opened.
                                    if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_MULTI_IMAGE_QUERY_CMD)
                                    {
                                        _sdlpStatus = SDLProgram_status.SDLP_OPEN_MULTIIMAGE;
                                    }
                                    else if(StreamingDLResponse_CurrentState==(byte)StreamingDLResponse.STREAMING_DLOAD_OVERRIDE_PARTITION_QUERY_CMD)
                                    {
                                        _sdlpStatus = SDLProgram_status.SDLP_WAIT;
                                        Mform.Label2SetText("Device Partition Table is going to be override...", groupNum);                        
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(2);
                                        SdlpTryTimes++;
                                    }

                                    // More than 10000 empty polls ends the session.
                                    if (SdlpTryTimes > 10000)
                                    {
                                        MessageBox.Show("SDLP_PARTITION_TABLE_RSP TimeOut");
                                        _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                    }
                                    break;

                                case SDLProgram_status.SDLP_OPEN_MULTIIMAGE:
                                    {
                                        // CurrentImage tells the device which image the stream
                                        // writes that follow belong to.
                                        StreamingDL_OpenMultiImagePacket(CurrentImage, ref pkt);
                                        serialPort1.WriteTimeout = 5000;
                                        try
                                        {
                                            serialPort1.Write(pkt.buf, 0, pkt.length + 1);

                                            _sdlpStatus = SDLProgram_status.SDLP_OPEN_MULTIIMAGE_RSP;
                                            SdlpTryTimes = 0;
                                        }
                                        catch (System.Exception e)
                                        {
                                            MessageBox.Show(e.Message);
                                            _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                        }

                                        break;
                                    }

                                case SDLProgram_status.SDLP_OPEN_MULTIIMAGE_RSP:
                                    // An ERASE reply means the device is ready for data: the write
                                    // offset restarts at 0 and the progress bar is scaled to the
                                    // file length.
                                    if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_ERASE_CMD)
                                    {
                                        _sdlpStatus = SDLProgram_status.SDLP_STREAM_WRITE;
                                        WriteLength = 0;
                                        Mform.progressBar_UpdataMaximumValue(BinaryLength, groupNum);
                                        Mform.Label5SetText(BinaryLength.ToString(), groupNum);
                                        Mform.Label3SetText("0", groupNum);
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(2);
                                        SdlpTryTimes++;
                                    }

                                    // More than 2000 empty polls, at least 4 seconds, ends the
                                    // session.
                                    if (SdlpTryTimes > 2000)
                                    {
                                        MessageBox.Show("SDLP_OPEN_MULTIIMAGE_RSP TimeOut");
                                        _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                    }
                                    break;

                                case SDLProgram_status.SDLP_STREAM_WRITE:
                                    // SDL_CheckOverWrite counts chunks sent by this state and is
                                    // never reset in this method; once it exceeds 1000 the image
                                    // is abandoned with ProgramSuccess false.
                                    if(SDL_CheckOverWrite>1000)
                                    {
                                        _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                        MessageBox.Show("SDLP_STREAM_WRITE  <OverWrite>\r\n");
                                        break;
                                    }

                                    // Flow control: the gap between the bytes sent and
                                    // WriteAddressResponse, which this method only reads, must
                                    // stay under 90112 before another chunk goes out. With 102400
                                    // sent and a response of 20480 the gap is 81920, so chunks
                                    // keep going; with 1024-byte chunks and no new response, eight
                                    // more chunks bring it to 90112 and sending pauses in 1 ms
                                    // steps.
                                    writeaddress_sub = Math.Abs(CurrectSDLWriteAddress - WriteAddressResponse);
                                    if (writeaddress_sub < 90112)
                                    {                                        
                                        // ReadBytes returns a short array for the last partial
                                        // chunk and an empty one at end of file; the empty read
                                        // sends the session back to the close step for the final
                                        // exchange.
                                        dataBuffer = br.ReadBytes(WriteByteSize);
                                        if (dataBuffer.Length == 0)
                                        {
                                            _sdlpStatus = SDLProgram_status.SDLP_CLOSE;
                                        }
                                        else
                                        {
                                            try
                                            {
                                                serialPort1.WriteTimeout = 5000;
                                                // WriteLength is both the file offset and the
                                                // address in the packet, so data is addressed from 0
                                                // at the start of the opened image.
                                                StreamingDL_StreamWrite(WriteLength, ref dataBuffer, dataBuffer.Length, ref pkt);
                                                serialPort1.Write(pkt.buf, 0, pkt.length + 1);
                                                SdlpTryTimes = 0;
                                                // Clears the response after each chunk so that a
                                                // reply from before this write is not taken for a
                                                // later one.
                                                StreamingDLResponse_CurrentState = 0;
                                                System.Threading.Thread.Sleep(1);
                                                // Adds the actual chunk length, so a short last
                                                // chunk is counted exactly: a 2500-byte image in
                                                // 1024-byte chunks is sent at 0, 1024 and 2048, ends
                                                // with WriteLength 2500, and the next read is empty.
                                                WriteLength += dataBuffer.Length;
                                                CurrectSDLWriteAddress = WriteLength;
                                                SDL_CheckOverWrite++;
                                            }
                                            catch (System.Exception e)
                                            {
                                                MessageBox.Show(e.Message);
                                                _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(1);
                                    }
                                    break;

                                case SDLProgram_status.SDLP_STREAM_WRITE_RSP:
                                    if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_WRITE_ACK_CMD)
                                    {
                                        _sdlpStatus = SDLProgram_status.SDLP_STREAM_WRITE;
                                        WriteLength += ProgramSizeBackup;
                                    }
                                    else
                                    {
                                        System.Threading.Thread.Sleep(2);
                                        SdlpTryTimes++;
                                    }

                                    if (SdlpTryTimes > 1000)
                                    {
                                        if (Retry < 0)
                                        {
                                            _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                        }
                                        else
                                        {
                                            System.Threading.Thread.Sleep(1);
                                            _sdlpStatus = SDLProgram_status.SDLP_STREAM_WRITE;
                                            Retry--;
                                        }
                                    }

                                    break;

                                case SDLProgram_status.SDLP_FINISH:
                                    // The final progress update shows the total number of bytes
                                    // sent for this image.
                                    Mform.progressBar_UpdataProcess(WriteLength, groupNum);
                                    Mform.Label3SetText(WriteLength.ToString(), groupNum);
                                    ProgramSuccess = true;
                                    _sdlpStatus = SDLProgram_status.SDLP_EXIT;
                                    break;
                            }
                        }
                        br.Close();
                    }
                    finally
                    {
                        if (br != null)
                        {
                            br.Dispose();
                        }
                    }
                    BileFileStream.Close();
                    BileFileStream.Dispose();
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("[" + ImageFolder + "]Not existing.");
                }
            }
            catch (Exception e)
            {
                // Any exception from opening, reading or the state machine is shown here and the
                // method returns false.
                MessageBox.Show("Error:" + e.Message);
            }
            return ProgramSuccess;
        }
        /// <summary>
        /// Programs the images whose checkboxes (indexes 1 to 5 and 7) are ticked, or all of them
        /// when Flg_Burn_AllImage is set, in a fixed order with 1024-byte chunks. The &amp; is not
        /// short-circuit, so each returnCheckbox call runs even after a failure;
        /// SDL_Transfer_enable then being false still skips the image. Each failure shows a re-plug
        /// notice if abort was pressed, otherwise a red failure label, and clears
        /// SDL_Transfer_enable.
        /// </summary>
        public void ProgramThread()
        {
         
            //region dbl.mbn          
            if ((Mform.returnCheckbox(1) || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing DBL...", groupNum);
                if (ProgramImage2(ImageFolder, "dbl.mbn", OpenMultiImageType.DBL, 1024))
                {
                    Mform.Label2SetText("DBL Success!", groupNum);
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by DBL" , groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    // Clearing the run flag here is what stops every later image in this sequence
                    // from starting.
                    SDL_Transfer_enable = false;
                }
            }
            //region fsbl.mbn          
            if ((Mform.returnCheckbox(2) || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing FSBL...", groupNum);
                if (ProgramImage2(ImageFolder, "fsbl.mbn", OpenMultiImageType.FSBL, 1024))                 
                {
                    Mform.Label2SetText("FSBL Success!", groupNum);                 
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by FSBL", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
            //region osbl.mbn          
            if ((Mform.returnCheckbox(3) || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing OSBL...", groupNum);
                if (ProgramImage2(ImageFolder, "osbl.mbn", OpenMultiImageType.OSBL, 1024))
                {
                    Mform.Label2SetText("OSBL Success!", groupNum);
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by OSBL", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
            //region amss.mbn          
            if ((Mform.returnCheckbox(4) || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing AMSS...", groupNum);
                if (ProgramImage2(ImageFolder, "amss.mbn", OpenMultiImageType.AMSS_MODEM, 1024))
                {
                    Mform.Label2SetText("AMSS Success!", groupNum);
                 
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by AMSS", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
            //region appsboot.mbn          
            if ((Mform.returnCheckbox(5) || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing APPSBOOT...", groupNum);
                if (ProgramImage2(ImageFolder, "appsboot.mbn", OpenMultiImageType.APPSBOOT, 1024))
                {
                    Mform.Label2SetText("APPSBOOT Success!", groupNum);                  
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by APPSBOOT", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
           
            //region dsp1.mbn          
            if ((Mform.returnCheckbox(7) || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing DSP1...", groupNum);

                if (ProgramImage2(ImageFolder, "dsp1.mbn", OpenMultiImageType.DSP1, 1024))
                {
                    Mform.Label2SetText("DSP1 Success!", groupNum);
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by DSP1", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
           
            // Flg_DownloadMode_Success is set only if no image failed; the two branches differ
            // only in that the all-images case shows no finished message.
            if (SDL_Transfer_enable & (!Flg_Burn_AllImage))
            {
                Mform.Label2SetText("Download mode is finished.\n Wait for Fastboot mode ~", groupNum);
                Flg_DownloadMode_Success = true;
            }
            else if (SDL_Transfer_enable & Flg_Burn_AllImage)
            {
                Flg_DownloadMode_Success = true;
            }
            // Short pause before returning, after the labels and success flag are set.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Same image order and failure handling as ProgramThread, but images are chosen through
        /// ReturnFlagValue_FileFlg by name. When EUU mode is on, a DBL, FSBL, OSBL or APPSBOOT
        /// success adds that image's share to the EUU progress score, while AMSS and DSP1 instead
        /// raise a now-burning flag before the transfer and clear it after success.
        /// </summary>
        public void Program_Image()
        {
            //region dbl.mbn          
            if ((Mform.ReturnFlagValue_FileFlg("dbl") || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing DBL...", groupNum);
                if (ProgramImage2(ImageFolder, "dbl.mbn", OpenMultiImageType.DBL, 1024))
                {
                    Mform.Label2SetText("DBL Success!", groupNum);

                    //EUU
                    if (EUU_Mode.EUU_Flag_Enable)
                    {
                        // The product is truncated to int before it is added, so a share of 33.3
                        // adds 33. The total is then rebuilt as the sum of the four part scores
                        // and pushed to the EUU progress bar.
                        EUU_Mode.EUU_IMa_ScoreOf_AMSS += (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_DBL);
                        EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
                        Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
                    }
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by DBL", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
            //region fsbl.mbn          
            if ((Mform.ReturnFlagValue_FileFlg("fsbl") || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing FSBL...", groupNum);
                if (ProgramImage2(ImageFolder, "fsbl.mbn", OpenMultiImageType.FSBL, 1024))      
                {
                    Mform.Label2SetText("FSBL Success!", groupNum);

                    //EUU
                    if (EUU_Mode.EUU_Flag_Enable)
                    {
                        EUU_Mode.EUU_IMa_ScoreOf_AMSS += (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_FSBL);
                        EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
                        Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
                    }
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by FSBL", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
            //region osbl.mbn          
            if ((Mform.ReturnFlagValue_FileFlg("osbl") || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing OSBL...", groupNum);
                if (ProgramImage2(ImageFolder, "osbl.mbn", OpenMultiImageType.OSBL, 1024))
                {
                    Mform.Label2SetText("OSBL Success!", groupNum);

                    //EUU
                    if (EUU_Mode.EUU_Flag_Enable)
                    {
                        EUU_Mode.EUU_IMa_ScoreOf_AMSS += (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_OSBL);
                        EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
                        Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
                    }
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by OSBL", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
            //region amss.mbn          
            if ((Mform.ReturnFlagValue_FileFlg("amss") || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing AMSS...", groupNum);
                //EUU Mode
                if (EUU_Mode.EUU_Flag_Enable)
                {
                    // Set before the transfer and cleared only on success, so after an AMSS
                    // failure this flag stays true.
                    EUU_Mode.EUU_pb_AMSS_NowBurning_AMSS = true;
                }
                if (ProgramImage2(ImageFolder, "amss.mbn", OpenMultiImageType.AMSS_MODEM, 1024))
                {
                    Mform.Label2SetText("AMSS Success!", groupNum);

                    if (EUU_Mode.EUU_Flag_Enable)
                    {
                        EUU_Mode.EUU_pb_AMSS_NowBurning_AMSS = false;
                    }
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by AMSS", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
            //region appsboot.mbn          
            if ((Mform.ReturnFlagValue_FileFlg("appsboot") || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing APPSBOOT...", groupNum);

                if (ProgramImage2(ImageFolder, "appsboot.mbn", OpenMultiImageType.APPSBOOT, 1024))
                {
                    Mform.Label2SetText("APPSBOOT Success!", groupNum);
                    if (EUU_Mode.EUU_Flag_Enable)
                    {
                        EUU_Mode.EUU_IMa_ScoreOf_AMSS += (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_APPSBOOT);
                        EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
                        Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
                    }
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by APPSBOOT", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
           
            //region dsp1.mbn          
            if ((Mform.ReturnFlagValue_FileFlg("dsp1") || Flg_Burn_AllImage) & SDL_Transfer_enable)
            {
                Mform.Label2SetText("Processing DSP1...", groupNum);
                if (EUU_Mode.EUU_Flag_Enable)
                {
                    // Set before the DSP1 transfer and cleared only when it succeeds, like the
                    // AMSS flag.
                    EUU_Mode.EUU_pb_AMSS_NowBurning_DSP1 = true;
                }


                if (ProgramImage2(ImageFolder, "dsp1.mbn", OpenMultiImageType.DSP1, 1024))
                {
                    Mform.Label2SetText("DSP1 Success!", groupNum);
                    if (EUU_Mode.EUU_Flag_Enable)
                    {
                        EUU_Mode.EUU_pb_AMSS_NowBurning_DSP1 = false;
                    }
                }
                else
                {
                    if (Mform.PressAbortButton)
                    {
                        Mform.Label2SetText("Device must be Re-Plugged", groupNum);
                        Mform.Label2BackColor(Color.LightPink, groupNum);
                    }
                    else
                    {
                        Mform.Label2SetText("Program Fail by DSP1", groupNum);
                        Mform.Label2BackColor(Color.Red, groupNum);
                    }
                    SDL_Transfer_enable = false;
                }
            }
           
            // Both branches set the success flag and show the same message, so Flg_Burn_AllImage
            // does not change the result here.
            if (SDL_Transfer_enable & (!Flg_Burn_AllImage))
            {
                Mform.Label2SetText("Download mode is finished.\n Wait for Fastboot mode ~", groupNum);
                Flg_DownloadMode_Success = true;
            }
            else if (SDL_Transfer_enable & Flg_Burn_AllImage)
            {
                Mform.Label2SetText("Download mode is finished.\n Wait for Fastboot mode ~", groupNum);
                Flg_DownloadMode_Success = true;
            }
            Thread.Sleep(100);
        }
        #endregion SDL packet function
        #endregion SDL Protocol and SDL functions.


        /// <summary>
        /// Clears the four run flags. ProgramImage2 checks SDL_Transfer_enable on every loop turn,
        /// so a transfer in progress stops on its next turn and the image sequences skip any
        /// remaining images.
        /// </summary>
        public void DownLoadClass_Closing()
        {
            HexTransfer_enable = false;
            HexReceive_enable = false;
            SDL_Receice_enable = false;
            SDL_Transfer_enable = false;
        }
        #region Intel Hex
        /// <summary>
        /// One Intel HEX record: the record mark, the data byte count, the 16-bit load offset, the
        /// record type, the data bytes and the checksum byte. checkFlag is not part of the record
        /// format and holds an extra result flag.
        /// </summary>
        public struct IntelHexType
        {
            public char RecordMark;
            public byte RecLen;
            public UInt16 LoadOffset;
            public byte RecTyp;
            public byte[] Data;
            public byte CheckSum;
            public bool checkFlag;
        }
        #endregion Intel Hex


        #region PartitionTable  SDCAAPZ
        /// <summary>
        /// Receiver states for HDLC-style framing, in which 0x7E marks the frame boundary.
        /// </summary>
        public enum HDLC_state : ushort
        {
            HDLC_HUNT_FOR_FLAG = 0,  // Reciever B is Looking for 7EH
            HDLC_GOT_FLAG = 1,       // Reciever B Got 7EH         
            HDLC_GATHER = 2,         // Reciever B is collecting all data
            HDLC_PACKET_REVD = 3,    // Packet is recieved
            HDLC_NORMAL = 4,         // Normal case
        };

        /// <summary>
        /// Copies the four bytes at offset and reads them as an Int32 in the machine's byte order;
        /// on a little-endian machine the bytes 00 10 00 00 give 4096. offset + 4 must not exceed
        /// ReadByte.Length, or the copy throws IndexOutOfRangeException.
        /// </summary>
        int getPartitionSize(Byte[] ReadByte, int offset)
        {
            int ret = 0;
            Byte[] getSize = new Byte[4];
            for (int loop = offset; loop < offset + 4; loop++)
            {
                getSize[loop - offset] = ReadByte[loop];
            }
            ret = BitConverter.ToInt32(getSize, 0);
            return ret;
        }

        /// <summary>
        /// Writes FileSize bytes of ReadByte, starting at StartPos, to a file named FileName in the
        /// SDCAAPZ folder, creating the folder if needed and replacing any existing file. StartPos
        /// is then advanced by FileSize, so successive calls cut consecutive slices: from 0 with
        /// sizes 4096 and 2048, the second file holds bytes 4096 to 6143 and StartPos ends at 6144.
        /// If the write throws, a message is shown and StartPos is left unchanged.
        /// </summary>
        private void DecomposeImage(String FileName, Byte[] ReadByte, ref Int32 StartPos, Int32 FileSize)
        {
            try
            {
                // DecomposeDir is set as a side effect on every call, so it always names the
                // SDCAAPZ folder under BinaryFileCurrentDir as it stood at the last call.
                DecomposeDir = BinaryFileCurrentDir + "\\SDCAAPZ";
                if (!Directory.Exists(DecomposeDir))
                {
                    Directory.CreateDirectory(DecomposeDir);
                }
                using (System.IO.FileStream BileFileStream = new FileStream(DecomposeDir + "\\" + FileName, FileMode.Create))
                {
                    System.IO.BinaryWriter bw = new BinaryWriter(BileFileStream);
                    bw.Write(ReadByte, StartPos, FileSize);
                    bw.Close();
                }
                // The advance comes after the write, so a failed write does not move StartPos past
                // data that was never written.
                StartPos = StartPos + FileSize;
            }
            catch (System.Exception e)
            {
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
        }
        #endregion PartitionTable  SDCAAPZ
    }
}
