/*
 * Drives a device over a serial port in two phases. First, a hex image is parsed from text records
 * into one byte array and sent to device RAM as acknowledged write packets, ending with a go
 * command. Then a streaming download exchange runs as a polled state machine. Every request is
 * built through pkt_buffer's start, add-byte and finish calls and written as length + 1 bytes from
 * its buffer. Listener loops frame incoming bytes with Recevice_packet and publish results through
 * shared fields: Ack_Response for the hex phase and StreamingDLResponse_CurrentState for the
 * streaming phase. The sending loops poll those fields with 2 ms sleeps and retry counters.
 * OpenFileSplit has to run before HexFileTransferToUart, because it fills HEXFILE_DATA, its count
 * and the RAM start address.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Timers;
using System.Windows.Forms;

namespace AldeZo
{
    public partial class DownLoadClass
    {
        #region transfer

        /// <summary>
        /// Runs the streaming exchange far enough to send partition.mbn: hello, close, security
        /// mode, then the partition table. It returns true and sets BackupQCN_Flag only when the
        /// reply state becomes the override-partition query. A multi-image query reply, a close
        /// acknowledgement, a timeout, a failed write, a missing or empty partition file, or a
        /// cleared SDL_Transfer_enable all return false, and on those paths BackupQCN_Flag keeps
        /// the caller's value. Replies arrive through StreamingDLResponse_CurrentState, which
        /// StreamingDLReceviceComportResponse sets, so that listener has to be running while this
        /// loop polls.
        /// </summary>
        public bool CheckPartition(ref bool BackupQCN_Flag)
        {
            // One buffer of MaxPacketSize is passed by ref to every packet builder below and
            // reused for each request in turn.
            pkt_buffer TxPacket = new pkt_buffer(MaxPacketSize);
            SDLProgram_status SDLState;
            // Counts 2 ms polls spent in the current reply state, so a limit of 1000 means at
            // least about two seconds of waiting. Most sends reset it to zero before the next wait
            // starts.
            int SdlpTryTimes = 0;
            byte[] PartitionImage;
            // The method's result. Only the override-partition reply sets it to true.
            bool DownloadStatus = false;
            try
            {
                SDLState = SDLProgram_status.SDLP_WAIT;
                while (SDLState != SDLProgram_status.SDLP_EXIT)
                {
                    // Checked at the top of each pass, so clearing SDL_Transfer_enable from
                    // elsewhere stops the exchange at the next poll, even in the middle of a wait.
                    // No case handles the EXIT value, so the switch does nothing and the while
                    // test then ends the loop.
                    if (!SDL_Transfer_enable)
                    {
                        SDLState = SDLProgram_status.SDLP_EXIT;
                    }
                    switch (SDLState)
                    {
                        #region SDLP_WAIT
                        case SDLProgram_status.SDLP_WAIT:
                            {
                                // WAIT does no waiting of its own and moves straight to HELLO on
                                // the next pass.
                                SDLState = SDLProgram_status.SDLP_HELLO;
                                break;
                            }
                        #endregion
                        #region SDLP_HELLO
                        case SDLProgram_status.SDLP_HELLO:
                            {
                                StreamingDL_HelloPacket(ref TxPacket);
                                // A write that cannot complete within 3000 ms throws. The catch
                                // below shows the message and ends the exchange with false.
                                serialPort1.WriteTimeout = 3000;
                                try
                                {
                                    // The listener thread sets this field when a reply arrives. It
                                    // is cleared before the hello is written so that a value left
                                    // from an earlier exchange is not taken as the reply, and a
                                    // quick reply is kept.
                                    StreamingDLResponse_CurrentState = 0;
                                    // Writes length + 1 bytes from the buffer, the same count
                                    // every packet send in this file uses.
                                    serialPort1.Write(TxPacket.buf, 0, TxPacket.length + 1);
                                    SDLState = SDLProgram_status.SDLP_HELLO_RSP;
                                    SdlpTryTimes = 0;
                                }
                                catch (Exception msg)
                                {
                                    System.Windows.Forms.MessageBox.Show(msg.Message);
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_HELLO_RSP
                        case SDLProgram_status.SDLP_HELLO_RSP:
                            {
                                // Until the info reply appears, each pass sleeps 2 ms. After more
                                // than 1000 polls the hello is sent again instead of giving up, so
                                // a device that never answers keeps this loop resending hellos
                                // until SDL_Transfer_enable is cleared.
                                if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_INFO_CMD)
                                {
                                    SDLState = SDLProgram_status.SDLP_CLOSE;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    SdlpTryTimes++;
                                }
                                if (SdlpTryTimes > 1000)
                                {
                                    // Going back to HELLO makes that state reset SdlpTryTimes
                                    // after its write, so each hello gets a fresh 1000-poll wait.
                                    SDLState = SDLProgram_status.SDLP_HELLO;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_CLOSE
                        case SDLProgram_status.SDLP_CLOSE:
                            {
                                // Sent once the hello reply is seen. The reply to this close
                                // decides between the finish path and the security-mode path.
                                StreamingDL_ClosePacket(ref TxPacket);
                                serialPort1.WriteTimeout = 3000;
                                try
                                {
                                    serialPort1.Write(TxPacket.buf, 0, TxPacket.length + 1);
                                    SDLState = SDLProgram_status.SDLP_CLOSE_RSP;
                                    SdlpTryTimes = 0;
                                }
                                catch (Exception msg)
                                {
                                    System.Windows.Forms.MessageBox.Show(msg.Message);
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_CLOSE_RSP
                        case SDLProgram_status.SDLP_CLOSE_RSP:
                            {
                                // A close acknowledgement leads to FINISH and a security-mode
                                // reply leads to sending the security mode packet. The limit here
                                // is 10000 polls, about twenty seconds or more at 2 ms each,
                                // before a timeout message and an exit with false.
                                if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_CLOSE_ACK_CMD)
                                {
                                    SDLState = SDLProgram_status.SDLP_FINISH;
                                }
                                if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_SECURITY_MODE_CMD)
                                {
                                    SDLState = SDLProgram_status.SDLP_SECURITY_MODE;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    SdlpTryTimes++;
                                }
                                if (SdlpTryTimes > 10000)
                                {
                                    System.Windows.Forms.MessageBox.Show("SDLP_CLOSE_RSP TimeOut");
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_SECURITY_MODE
                        case SDLProgram_status.SDLP_SECURITY_MODE:
                            {
                                // Sends the security mode command. StreamingDL_SecurityModePacket
                                // always gives it the single argument byte 0x01.
                                StreamingDL_SecurityModePacket(ref TxPacket);
                                serialPort1.WriteTimeout = 3000;
                                try
                                {
                                    serialPort1.Write(TxPacket.buf, 0, TxPacket.length + 1);
                                    SDLState = SDLProgram_status.SDLP_SECURITY_RSP;
                                    SdlpTryTimes = 0;
                                }
                                catch (Exception msg)
                                {
                                    System.Windows.Forms.MessageBox.Show(msg.Message);
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_SECURITY_RSP
                        case SDLProgram_status.SDLP_SECURITY_RSP:
                            {
                                // The detect reply moves on to the partition table. More than 1000
                                // polls without it ends the exchange with a message and false.
                                if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_DETECT_CMD)
                                {
                                    SDLState = SDLProgram_status.SDLP_PARTITION_TABLE;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    SdlpTryTimes++;
                                }
                                if (SdlpTryTimes > 1000)
                                {
                                    System.Windows.Forms.MessageBox.Show("SDLP_SECURITY_RSP TimeOut");
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_PARTITION_TABLE
                        case SDLProgram_status.SDLP_PARTITION_TABLE:
                            {
                                // The table is read whole from partition.mbn inside ImageFolder,
                                // the folder OpenFileSplit copies from the form.
                                // OpenBineryFileToByteArray gives null on any read failure; that
                                // case and an empty file both end here with a message and false.
                                OpenBineryFileToByteArray(ImageFolder + "\\partition.mbn", out PartitionImage);
                                if (PartitionImage != null && PartitionImage.Length > 0)
                                {
                                    // Partition_override is the field the listener sets to true on
                                    // a partition-table reply with status 1. Once it is true, this
                                    // packet carries the override byte 0x01 instead of 0x00.
                                    StreamingDL_PartitionTablePacket(ref PartitionImage, ref TxPacket, Partition_override);
                                    serialPort1.WriteTimeout = 3000;
                                    try
                                    {
                                        serialPort1.Write(TxPacket.buf, 0, TxPacket.length + 1);
                                        SDLState = SDLProgram_status.SDLP_PARTITION_TABLE_RSP;
                                        SdlpTryTimes = 0;
                                    }
                                    catch (Exception msg)
                                    {
                                        System.Windows.Forms.MessageBox.Show(msg.Message);
                                        SDLState = SDLProgram_status.SDLP_EXIT;
                                    }
                                }
                                else
                                {
                                    System.Windows.Forms.MessageBox.Show("partition.mbn not Ready");
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_PARTITION_TABLE_RSP
                        case SDLProgram_status.SDLP_PARTITION_TABLE_RSP:
                            {
                                // A multi-image query reply ends the exchange with false. An
                                // override query reply, which the listener posts for a
                                // partition-table reply with status 1, shows a notice, returns
                                // true and sets BackupQCN_Flag for the caller. Either way the loop
                                // exits without sending anything further.
                                if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_MULTI_IMAGE_QUERY_CMD)
                                {
                                    DownloadStatus = false;
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                else if (StreamingDLResponse_CurrentState == (byte)StreamingDLResponse.STREAMING_DLOAD_OVERRIDE_PARTITION_QUERY_CMD)
                                {
                                    Mform.Label2SetText(" [Info] : Partition table is Different!! ", groupNum);
                                    DownloadStatus = true;
                                    BackupQCN_Flag = true;
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    SdlpTryTimes++;
                                }
                                if (SdlpTryTimes > 10000)
                                {
                                    System.Windows.Forms.MessageBox.Show("SDLP_PARTITION_TABLE_RSP TimeOut");
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_BACKUPQCN
                        // This state is entered only from RESET_RSP after a reset timeout.
                        // SdlpTryTimes is not reset on this send, so the count carried in from
                        // RESET_RSP decides how long BACKUPQCN_RSP waits.
                        case SDLProgram_status.SDLP_BACKUPQCN:
                            {
                                StreamingDL_BackupQcnPacket(ref TxPacket);
                                serialPort1.WriteTimeout = 3000;
                                try
                                {
                                    serialPort1.Write(TxPacket.buf, 0, TxPacket.length + 1);
                                    SDLState = SDLProgram_status.SDLP_BACKUPQCN_RSP;
                                }
                                catch (Exception msg)
                                {
                                    System.Windows.Forms.MessageBox.Show(msg.Message);
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_BACKUPQCN_RSP
                        case SDLProgram_status.SDLP_BACKUPQCN_RSP:
                            {
                                // On the backup reply the reset packet is written at once, outside
                                // any try. A failed write here reaches the outer catch, and the
                                // method then returns the current DownloadStatus.
                                if (StreamingDLResponse_CurrentState == SDLCMD_BackupQcn_Rsp)
                                {
                                    StreamingDL_ResetPacket(ref TxPacket);
                                    serialPort1.Write(TxPacket.buf, 0, TxPacket.length + 1);
                                    SDLState = SDLProgram_status.SDLP_RESET_RSP;
                                    SdlpTryTimes = 0;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    SdlpTryTimes++;
                                }
                                // Arriving from a reset timeout, the count is already above 1000.
                                // That leaves roughly another 1000 polls of 2 ms before this 2000
                                // limit ends the exchange.
                                if (SdlpTryTimes > 2000)
                                {
                                    System.Windows.Forms.MessageBox.Show("SDLP_BACKUPQCN_RSP TimeOut");
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_RESET_RSP
                        case SDLProgram_status.SDLP_RESET_RSP:
                            {
                                // On the reset acknowledgement, SDL_Receice_enable is cleared.
                                // This ends the StreamingDLReceviceComportResponse loop, and while
                                // HexReceive_enable is also false it makes Recevice_packet return
                                // at once on its next call.
                                if (StreamingDLResponse_CurrentState == SDLCMD_Reset_Ack)
                                {
                                    SDL_Receice_enable = false;
                                    SDLState = SDLProgram_status.SDLP_EXIT;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    SdlpTryTimes++;
                                }
                                if (SdlpTryTimes > 1000)
                                {
                                    System.Windows.Forms.MessageBox.Show("SDLP_RESET_RSP TimeOut");
                                    // A reset timeout shows a message and sends the backup command
                                    // again instead of exiting. SdlpTryTimes stays above 1000 when
                                    // it does.
                                    SDLState = SDLProgram_status.SDLP_BACKUPQCN;
                                }
                                break;
                            }
                        #endregion
                        #region SDLP_FINISH
                        case SDLProgram_status.SDLP_FINISH:
                            {
                                // A close acknowledgement ends the exchange with the tables not
                                // compared, so the method returns false.
                                SDLState = SDLProgram_status.SDLP_EXIT;
                                break;
                            }
                        #endregion
                    }
                }
            }
            catch (Exception msg)
            {
                // Any exception not handled inside a state lands here, such as the unguarded reset
                // write. The method still returns whatever DownloadStatus holds at that point.
                MessageBox.Show("Error:" + msg.Message);
            }
            return DownloadStatus;
        }


        /// <summary>
        /// Builds the backup request as a packet with the single command byte SDLCMD_BackupQcn. The
        /// listener's SDLCMD_BackupQcn_Rsp case posts the reply that CheckPartition waits for.
        /// </summary>
        public void StreamingDL_BackupQcnPacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_BackupQcn);
            pkt.finish_building_packet();
        }

        /// <summary>
        /// Reads NPRG8650.hex from the executable's directory, splits it into lines and parses each
        /// line as a hex record. All data bytes from type 0 records are packed into HEXFILE_DATA,
        /// with their number kept in HEXFILE_DATA_COUNT. The RAM start address comes from the first
        /// record that has two data bytes, and ImageFolder is copied from the form. Any exception
        /// from reading or parsing shows a message and returns false.
        /// </summary>
        private bool OpenFileSplit()
        {
            StreamReader sr = null;
            IntelHexType IntelHex;
            string HexDataTemp;
            int indexHex;
            bool ret;
            try
            {
                ImageFolder = Mform.ImageFolder;
                sr = new StreamReader(Mform.ExeFile_Directory() + "\\NPRG8650.hex");
                HexDataTemp = sr.ReadToEnd();
                HexDataTempSplit = HexDataTemp.Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Allows 16 bytes per line, so 100 lines give a 1600-byte array. This holds as
                // long as no more than 16 data bytes per line arrive on average; more than that
                // throws in the copy loop and returns false through the catch.
                HEXFILE_DATA = new byte[HexDataTempSplit.Length * 16];
                HEXFILE_DATA_COUNT = 0;
                for (indexHex = 0; indexHex < HexDataTempSplit.Length; indexHex++)
                {
                    IntelHex = StringToIntelHexFormat(HexDataTempSplit[indexHex]);
                    // Only type 0 records carry image bytes. Their load offsets are ignored and
                    // the bytes are appended in file order, so the image is treated as one
                    // contiguous block starting at DeviceRamStartAddress.
                    if (IntelHex.RecTyp == 0)
                    {
                        foreach (byte dataByte in IntelHex.Data)
                        {
                            HEXFILE_DATA[HEXFILE_DATA_COUNT] = dataByte;
                            HEXFILE_DATA_COUNT++;
                        }
                    }
                    // Any record with a two-byte payload matches, whatever its type, but only the
                    // first one sets the address because GetStartAddressOk latches true. In
                    // standard Intel HEX an extended linear address record has such a payload.
                    if ((IntelHex.RecLen == 2) && (GetStartAddressOk == false))
                    {
                        // The two data bytes form the top half of the 32-bit address. For example,
                        // bytes 0x12 and 0x34 give 0x1234 in the upper 16 bits. The low 16 bits stay
                        // zero.
                        DeviceRamStartAddress = (uint)IntelHex.Data[0] << 24;
                        DeviceRamStartAddress += (uint)(IntelHex.Data[1] << 16);
                        // The go command later jumps to the same address the RAM writes start
                        // from.
                        GoStartAddress = DeviceRamStartAddress;
                        GetStartAddressOk = true;
                    }
                }
                // The latch is cleared after the scan so that the next call reads the address
                // again.
                GetStartAddressOk = false;
                sr.Close();
                sr.Dispose();

                ret = true;
            }
            catch (Exception msg)
            {
                MessageBox.Show(msg.Message);
                if (sr != null)
                {
                    sr.Close();
                }
                ret = false;
            }
            return ret;
        }

        #region Receive and listen thread

        /// <summary>
        /// Reads one HDLC-style frame from the serial port, byte by byte, into buf and returns the
        /// number of bytes stored. Bytes before the first flag are skipped, escaped bytes are
        /// restored, and the next flag ends the call. A read exception, or both HexReceive_enable
        /// and SDL_Receice_enable being false, also ends the call with the count gathered so far. A
        /// return of 0 therefore means no frame was read.
        /// </summary>
        public ushort Recevice_packet(ref byte[] buf)
        {
            int val = 0;
            ushort i = 0;
            // Starts by hunting for a flag, so stray bytes left from an earlier frame are dropped.
            HDLC_state hdlc_status = HDLC_state.HDLC_HUNT_FOR_FLAG;

            while (hdlc_status != HDLC_state.HDLC_PACKET_REVD)
            {
                // Either receive flag keeps the read going, which lets the hex listener and the
                // streaming listener share this method.
                if (HexReceive_enable | SDL_Receice_enable)
                {
                    try
                    {
                        // ReadByte blocks until a byte arrives or the port's read timeout passes.
                        // A timeout, an I/O error or any other exception ends the frame with the
                        // bytes gathered so far.
                        val = serialPort1.ReadByte();
                    }
                    catch (System.IO.IOException)
                    {
                        hdlc_status = HDLC_state.HDLC_PACKET_REVD;
                        break;
                    }
                    catch (System.TimeoutException)
                    {
                        hdlc_status = HDLC_state.HDLC_PACKET_REVD;
                        break;
                    }
                    catch (Exception exp)
                    {
                        hdlc_status = HDLC_state.HDLC_PACKET_REVD;
                        break;
                    }
                    switch (hdlc_status)
                    {
                        case HDLC_state.HDLC_HUNT_FOR_FLAG:
                            {

                                // Outside a frame, every byte other than the flag is discarded.
                                // The buffer index is reset only when a flag opens a frame.
                                if (val != ASYNC_HDLC_FLAG)
                                {
                                    break;
                                }
                                hdlc_status = HDLC_state.HDLC_GATHER;
                                i = 0;
                                break;
                            }
                        case HDLC_state.HDLC_GATHER:
                            {
                                // A flag inside a frame closes it and the method returns i. For
                                // example, flag, 0x02, 0x10, 0x20, flag returns 3 with buf[0] =
                                // 0x02. A frame of one or two bytes also shows a message before
                                // returning.
                                if (val == ASYNC_HDLC_FLAG)
                                {
                                    if (i < 3)
                                    {
                                        if (i == 0)
                                        {
                                            hdlc_status = HDLC_state.HDLC_HUNT_FOR_FLAG;
                                        }
                                        else
                                        {
                                            MessageBox.Show("too short packets");
                                            hdlc_status = HDLC_state.HDLC_HUNT_FOR_FLAG;
                                        }
                                    }
                                    hdlc_status = HDLC_state.HDLC_PACKET_REVD;
                                    break;
                                }
                                if (val == ASYNC_HDLC_ESC)
                                {
                                    // The escaped byte is XORed with 0x20. For example, the escape
                                    // followed by 0x5E gives 0x7E. A failed read ends the read as
                                    // the first read does.
                                    try
                                    {
                                        val = serialPort1.ReadByte();
                                    }
                                    catch (Exception)
                                    {
                                        hdlc_status = HDLC_state.HDLC_PACKET_REVD;
                                        break;
                                    }
                                    // ReadByte returns -1 at end of stream. The frame is then
                                    // dropped and the hunt for a flag starts again.
                                    if (val == -1)
                                    {
                                        hdlc_status = HDLC_state.HDLC_HUNT_FOR_FLAG;
                                        break;
                                    }
                                    val = val ^ ASYNC_HDLC_ESC_MASK;
                                }
                                // When more than MaxPacketSize bytes have gathered, the frame is
                                // dropped with a message and the hunt restarts. i is set back to 0
                                // only when the next flag is found.
                                if (i > MaxPacketSize)
                                {
                                    MessageBox.Show("buffer too full");
                                    hdlc_status = HDLC_state.HDLC_HUNT_FOR_FLAG;
                                    break;
                                }
                                buf[i++] = (byte)val;
                                break;
                            }

                        default:
                            hdlc_status = HDLC_state.HDLC_HUNT_FOR_FLAG;
                            break;
                    }
                }
                else
                {
                    // With both receive flags cleared, the call returns at once with the count
                    // gathered so far in this call.
                    hdlc_status = HDLC_state.HDLC_PACKET_REVD;
                    break;
                }
            }
            return i;
        }
        #endregion
        /// <summary>
        /// Builds a go packet from CMD_GO and the start address as four bytes, most significant
        /// first, then writes it twice. For example, 0x12340000 gives the bytes 0x12, 0x34, 0x00,
        /// 0x00. Write exceptions are not caught here and pass to the caller.
        /// </summary>
        public void GoCommandPacket(uint Startaddress)
        {
            pkt_buffer pkt = new pkt_buffer(20);

            pkt.start_building_packet();
            pkt.add_byte_to_packet(CMD_GO);
            pkt.add_byte_to_packet((byte)((Startaddress & 0xFF000000) >> 24));
            pkt.add_byte_to_packet((byte)((Startaddress & 0x00FF0000) >> 0x10));
            pkt.add_byte_to_packet((byte)((Startaddress & 0x0000FF00) >> 0x8));
            pkt.add_byte_to_packet((byte)(Startaddress & 0x000000FF));
            pkt.finish_building_packet();
            // The same packet goes out twice in a row, as it does in Write32bitCommandPacket2.
            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
            serialPort1.Write(pkt.buf, 0, pkt.length + 1);
        }

        /// <summary>
        /// Parses one Intel HEX line by fixed positions: the mark at 0, the length at 1-2, the load
        /// offset at 3-6, the type at 7-8, then two hex digits per data byte, followed by the
        /// checksum. For example, ":020000041234B4" gives RecLen 2, LoadOffset 0, RecTyp 4, Data
        /// {0x12, 0x34} and CheckSum 0xB4. The checksum is stored as read and nothing is compared
        /// against it. A line shorter than its length field requires throws from Substring, and a
        /// non-hex digit throws a FormatException.
        /// </summary>
        public IntelHexType StringToIntelHexFormat(string StringData)
        {
            int i = 0;
            IntelHexType Result = new IntelHexType();
            byte Record_Length = byte.Parse(StringData.Substring(1, 2), System.Globalization.NumberStyles.HexNumber);
            Result.Data = new byte[Record_Length];
            Result.RecLen = Record_Length;
            Result.RecordMark = char.Parse(StringData.Substring(0, 1));
            Result.LoadOffset = UInt16.Parse(StringData.Substring(3, 4), System.Globalization.NumberStyles.HexNumber);
            Result.RecTyp = byte.Parse(StringData.Substring(7, 2), System.Globalization.NumberStyles.HexNumber);
            for (i = 0; i < Record_Length; i++)
            {
                Result.Data[i] = byte.Parse(StringData.Substring(9 + (i * 2), 2), System.Globalization.NumberStyles.HexNumber);
            }
            Result.CheckSum = byte.Parse(StringData.Substring(9 + (Record_Length * 2), 2), System.Globalization.NumberStyles.HexNumber);
            return Result;
        }
        /// <summary>
        /// Builds a write packet: CMD_WRITE_32BIT, the target address most significant byte first,
        /// the 16-bit length high byte first, then length bytes copied from data starting at
        /// dataPointer. For example, address 0x12340400 with length 452 gives the header bytes
        /// 0x12, 0x34, 0x04, 0x00, 0x01, 0xC4. data has to hold at least dataPointer + length
        /// bytes. The packet is written twice, and each write failure is shown in a message box
        /// rather than thrown, so the caller still goes on to wait for an acknowledgement.
        /// </summary>
        public void Write32bitCommandPacket2(uint Startaddress, ushort length, ref byte[] data, uint dataPointer)
        {

            pkt_buffer pkt = new pkt_buffer(MaxPacketSize);

            pkt.start_building_packet();
            pkt.add_byte_to_packet(CMD_WRITE_32BIT);
            pkt.add_byte_to_packet((byte)((Startaddress & 0xFF000000) >> 24));
            pkt.add_byte_to_packet((byte)((Startaddress & 0x00FF0000) >> 0x10));
            pkt.add_byte_to_packet((byte)((Startaddress & 0x0000FF00) >> 0x8));
            pkt.add_byte_to_packet((byte)(Startaddress & 0x000000FF));
            pkt.add_byte_to_packet((byte)((length & 0xFF00) >> 0x8));
            pkt.add_byte_to_packet((byte)(length & 0x00FF));
            for (int ii = 0; ii < length; ii++)
            {
                pkt.add_byte_to_packet(data[dataPointer + ii]);
            }
            pkt.finish_building_packet();
            try
            {
                serialPort1.Write(pkt.buf, 0, pkt.length + 1);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
            try
            {
                serialPort1.Write(pkt.buf, 0, pkt.length + 1);
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message);
            }
        }
        #endregion

        #region HEX FACE

        /// <summary>
        /// Sends HEXFILE_DATA to device RAM in clips of at most 1024 bytes. Each clip is one write
        /// command, followed by polling Ack_Response, which ReceviceComportResponse sets on an ACK.
        /// After the last clip is acknowledged, it sends the go command, sets SDL_enable, aborts
        /// the USB link, waits for the form's WaitHexStart signal and then searches for the
        /// device's download port again. OpenFileSplit has to have filled HexDataTempSplit,
        /// HEXFILE_DATA, its count and the start address first.
        /// </summary>
        public void HexFileTransferToUart()
        {
            DeviceResponse DevcieResponse;
            // Counts 2 ms polls while waiting for one acknowledgement. It is reset on each send.
            int AckTimeout = 0;
            ushort MaxClipLength = 1024;
            long TotalLength = 0;
            ushort ClipLength = 0;
            // Counts writes since the last acknowledgement. Each ACK resets it to 0.
            int IntervalCounter = 0;
            // WaitHexStart is reset before the transfer, so the WaitOne after the last clip blocks
            // until the form signals it again.
            Mform.WaitHexStart.Reset();
            // An image file that split into no lines skips the transfer and shows the message at
            // the bottom.
            if (HexDataTempSplit.Length > 0)
            {
                Mform.progressBar_UpdataProcess(0, groupNum);
                Mform.Label3SetText("0", groupNum);
                Mform.Label5SetText(HEXFILE_DATA_COUNT.ToString(), groupNum);
                // The progress bar's maximum is the image byte count, so progress is shown in
                // bytes.
                Mform.progressBar_UpdataMaximumValue((int)HEXFILE_DATA_COUNT, groupNum);
                Mform.Label2SetText("Processing DMSS DL HEX FILE...", groupNum);
                DevcieResponse = DeviceResponse.TRANS;
                // The loop alternates between TRANS and WAIT_ACK until something sets EXIT.
                while (DevcieResponse != DeviceResponse.EXIT)
                {
                    if (!HexTransfer_enable)
                    {
                        DevcieResponse = DeviceResponse.EXIT;
                    }
                    switch (DevcieResponse)
                    {
                        case DeviceResponse.WAIT_ACK:
                            if (Ack_Response)
                            {
                                // On an ACK the clip just sent counts as done. After clips of 1024
                                // and 1024, TotalLength is 2048, and the next clip starts at
                                // DeviceRamStartAddress + 2048.
                                TotalLength += ClipLength;
                                Ack_Response = false;
                                IntervalCounter = 0;
                                DevcieResponse = DeviceResponse.TRANS;
                                Mform.progressBar_UpdataProcess((int)TotalLength, groupNum);
                                Mform.Label3SetText(TotalLength.ToString(), groupNum);
                                // Once every byte is acknowledged, the go command is sent to
                                // GoStartAddress. The USB link is then aborted and the thread
                                // waits on WaitHexStart with no timeout, then sleeps three seconds
                                // more.
                                if (TotalLength >= HEXFILE_DATA_COUNT)
                                {
                                    Mform.Label3SetText(HEXFILE_DATA_COUNT.ToString(), groupNum);
                                    GoCommandPacket(GoStartAddress);
                                    DevcieResponse = DeviceResponse.EXIT;
                                    SDL_enable = true;
                                    Mform.Label2SetText("DMSS DL HEX FILE Success...", groupNum);
                                    UsbAbort();
                                    Mform.WaitHexStart.WaitOne();
                                    System.Threading.Thread.Sleep(3000);

                                    // Flg_ProcessNeed_GotoQuitProcess lets the form skip the port
                                    // search after the hex phase.
                                    if (Flg_ProcessNeed_GotoQuitProcess == true)
                                    {
                                        DevcieResponse = DeviceResponse.EXIT;
                                    }
                                    else
                                    {
                                        Counter_Time = 0;
                                        // Calls WaitPort_GetDownloadPort with arguments 15 and 3,
                                        // up to 7 times. A found port sets tmpFlg_ReGetAMSSPort
                                        // and stops the search, and the seventh failure clears it.
                                        // If Flg_Wait_Abort is set, the loop stops and
                                        // tmpFlg_ReGetAMSSPort keeps its earlier value.
                                        while (Flg_Wait_Abort == false)
                                        {
                                            if (Flg_Wait_Abort == false)
                                            {
                                                if (WaitPort_GetDownloadPort(15, 3, out GetThisDev_DownloadPort))
                                                {
                                                    Counter_Time++;
                                                    Mform.tmpFlg_ReGetAMSSPort = true;
                                                    break;
                                                }
                                                else
                                                {
                                                    Counter_Time++;
                                                    if (Counter_Time >= 7)
                                                    {
                                                        Mform.Label2SetText("[FTM mode => Download mode] :\r\nTIME OUT, Now, Quit the process.", groupNum);
                                                        Mform.tmpFlg_ReGetAMSSPort = false;
                                                        break;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                Mform.tmpFlg_ReGetAMSSPort = false;
                                                break;
                                            }
                                        }
                                        System.Threading.Thread.Sleep(200);
                                        if (Mform.tmpFlg_ReGetAMSSPort)
                                        {
                                            // ForUsbReconnect runs only with a port that the
                                            // search found.
                                            ForUsbReconnect(GetThisDev_DownloadPort);
                                        }

                                        if (Flg_ProcessNeed_GotoQuitProcess == true)
                                        {
                                            DevcieResponse = DeviceResponse.EXIT;
                                        }
                                        else
                                        {
                                            System.Threading.Thread.Sleep(200);
                                        }
                                    }

                                }
                            }
                            else
                            {
                                // IntervalCounter is 1 after the first write of a clip and grows
                                // by one with each resend. Once four writes of the same clip have
                                // gone without an ACK, the next poll ends the transfer, aborts the
                                // USB link and asks for a reconnect.
                                if (IntervalCounter > 3)
                                {
                                    DevcieResponse = DeviceResponse.EXIT;
                                    UsbAbort();
                                    System.Windows.Forms.MessageBox.Show("Please Reconnect To Pc");
                                }
                                // After more than 500 polls, about a second or more, the same clip
                                // is sent again, since TotalLength has not moved.
                                if (AckTimeout > 500)
                                {
                                    DevcieResponse = DeviceResponse.TRANS;
                                }
                                else
                                {
                                    Thread.Sleep(2);
                                    AckTimeout++;
                                }
                            }
                            break;
                        case DeviceResponse.TRANS:
                            ClipLength = MaxClipLength;
                            // The last clip is cut to the bytes left. For example, 2500 bytes with
                            // a 1024 clip gives 1024, 1024, 452.
                            if (HEXFILE_DATA_COUNT - TotalLength < MaxClipLength)
                            {
                                ClipLength = (ushort)(HEXFILE_DATA_COUNT - TotalLength);
                            }
                            serialPort1.WriteTimeout = 5000;
                            // Cleared before the write so that an ACK left over from earlier is
                            // not taken for this clip.
                            Ack_Response = false;
                            // The target address and the source offset advance together: every
                            // clip goes to DeviceRamStartAddress + TotalLength and comes from
                            // HEXFILE_DATA at offset TotalLength.
                            Write32bitCommandPacket2((DeviceRamStartAddress + (uint)TotalLength), ClipLength, ref HEXFILE_DATA, (uint)TotalLength);
                            IntervalCounter++;
                            DevcieResponse = DeviceResponse.WAIT_ACK;
                            AckTimeout = 0;
                            break;
                        case DeviceResponse.EXIT:
                        default:
                            // Reached only when HexTransfer_enable was cleared at the top of a
                            // pass. The other exits are set inside a case and end the loop at the
                            // while test without coming here.
                            MessageBox.Show("NowState=" + DevcieResponse.ToString());
                            break;
                    }
                }
                return;
            }
            // Reached only when the hex file split into no lines.
            System.Windows.Forms.MessageBox.Show("HexFileTransferToUart HEX FILE NOT READY");
        }

        /// <summary>
        /// Listener for the hex phase. While HexReceive_enable is set, it reads frames and checks
        /// the first byte. An ACK sets Ack_Response for HexFileTransferToUart to pick up. A NAK
        /// shows a code built from bytes 1 and 2, high byte first, so 0x00 0x05 gives 5. The buffer
        /// is zeroed before each read, so a read that stores nothing leaves byte 0 at zero.
        /// </summary>
        public void ReceviceComportResponse()
        {
            byte[] RevBuffer = new byte[1024];
            int iAckFail = 0;
            while (HexReceive_enable)
            {
                for (int i = 0; i < RevBuffer.Length; i++)
                    RevBuffer[i] = 0;

                Recevice_packet(ref RevBuffer);
                switch (RevBuffer[0])
                {
                    #region CMD_ACK
                    case CMD_ACK:
                        {
                            if (!Ack_Response)
                            {
                                lock ((object)Ack_Response)
                                {
                                    Ack_Response = true;
                                }
                            }
                            break;
                        }
                    #endregion
                    #region CMD_NAK
                    case CMD_NAK:
                        {
                            iAckFail = RevBuffer[1] << 8;
                            iAckFail = iAckFail + RevBuffer[2];
                            MessageBox.Show("CMD_NAK Error Code=" + iAckFail.ToString());
                            break;
                        }
                    #endregion
                    default:
                        break;
                }
            }

        }


        #endregion


        #region Streahing Download

        /// <summary>
        /// Listener for the streaming phase. While SDL_Receice_enable is set, it sleeps 1 ms, reads
        /// a frame and, if the frame has any bytes, maps its first byte to
        /// StreamingDLResponse_CurrentState, which CheckPartition polls. The first group of cases
        /// leaves the state unchanged. Reply cases post a state, some only when their status byte
        /// is zero. Block-written replies also drive the progress display.
        /// </summary>
        public void StreamingDLReceviceComportResponse()
        {
            byte[] RevBuffer = new byte[MaxPacketSize];
            uint RevLength = 0;
            int iAckFail = 0;
            while (SDL_Receice_enable)
            {
                for (int i = 0; i < RevBuffer.Length; i++)
                    RevBuffer[i] = 0;
                System.Threading.Thread.Sleep(1);

                // Only frames with at least one byte are examined, so a read timeout that returns
                // 0 leaves the state as it was.
                RevLength = Recevice_packet(ref RevBuffer);
                if (RevLength > 0)
                {
                    switch (RevBuffer[0])
                    {
                        case SDLCMD_Nop:
                            break;
                        case SDLCMD_Nop_Response:
                            break;
                        case SDLCMD_Reset:
                            break;
                        case SDLCMD_Unlock:
                            break;
                        case SDLCMD_Security_Mode:
                            break;
                        case SDLCMD_Partition_Table:
                            break;
                        case SDLCMD_Open_Multi_Image:
                            break;
                        case SDLCMD_BackupQcn:
                            break;
                        case SDLCMD_RestoreQcn:
                            break;
                        case SDLCMD_Error:
                            // The error code is the four bytes after the command, least
                            // significant first, so 01 00 00 00 gives 1. Only the error state is
                            // posted.
                            iAckFail = RevBuffer[4];
                            iAckFail = (iAckFail << 8) + RevBuffer[3];
                            iAckFail = (iAckFail << 8) + RevBuffer[2];
                            iAckFail = (iAckFail << 8) + RevBuffer[1];
                            StreamingDLResponse_CurrentState = SDLCMD_Error;
                            break;
                        case SDLCMD_Log:
                            StreamingDLResponse_CurrentState = SDLCMD_Log;
                            break;
                        case SDLCMD_Closed:
                            StreamingDLResponse_CurrentState = SDLCMD_Closed;
                            break;
                        case SDLCMD_Opened_Multi_Image:
                            // The multi-image reply changes the state only when its status byte is
                            // 0. Any other status leaves the state untouched, so a waiting loop
                            // keeps polling.
                            if (RevBuffer[1] == 0)
                            {
                                StreamingDLResponse_CurrentState = SDLCMD_Opened_Multi_Image;
                            }
                            break;
                        case SDLCMD_Security_Mode_Received:
                            StreamingDLResponse_CurrentState = SDLCMD_Security_Mode_Received;
                            break;
                        case SDLCMD_Partition_Table_Received:
                            // Status 0 posts the received state. Status 1 sets Partition_override
                            // and posts the override query, which CheckPartition turns into true.
                            // Any other status is only shown in the label.
                            if (RevBuffer[1] == 0)
                            {
                                StreamingDLResponse_CurrentState = SDLCMD_Partition_Table_Received;
                            }
                            else if (RevBuffer[1] == 1)//Target Partition different than what is on the device , QPST can overriteparition table.override the content
                            {
                                Partition_override = true;
                                StreamingDLResponse_CurrentState = (byte)StreamingDLResponse.STREAMING_DLOAD_OVERRIDE_PARTITION_QUERY_CMD;
                            }
                            else
                            {
                                Mform.Label2SetText("SDLCMD_Partition_Table_Receive State Code=" + RevBuffer[1].ToString(), groupNum);
                            }
                            break;
                        case SDLCMD_Block_Written:
                            // Bytes 1 to 4 form a little-endian value, so 00 10 00 00 gives 4096.
                            // It is stored in WriteAddressResponse and used as the progress
                            // position.
                            iAckFail = RevBuffer[4];
                            iAckFail = (iAckFail << 8) + RevBuffer[3];
                            iAckFail = (iAckFail << 8) + RevBuffer[2];
                            iAckFail = (iAckFail << 8) + RevBuffer[1];
                            WriteAddressResponse = iAckFail;

                            // With EUU enabled, the bar is updated only once every
                            // EUU_pb_AMSS_DisplasyInterval replies, counted by
                            // EUU_pb_AMSS_IntervalCounter. Otherwise the plain progress bar and
                            // label get the raw value on every reply.
                            if (EUU_Mode.EUU_Flag_Enable == true)
                            {
                                if (EUU_Mode.EUU_pb_AMSS_NowBurning_AMSS == true)
                                {
                                    EUU_Mode.EUU_pb_AMSS_IntervalCounter++;

                                    if (EUU_Mode.EUU_pb_AMSS_IntervalCounter >= EUU_Mode.EUU_pb_AMSS_DisplasyInterval)
                                    {
                                        double Progress;
                                        int TmpProgress;


                                        // The image's progress is the written value divided by
                                        // EUU_pb_AMSS_TotalImgSize, so 4096 of 16384 gives 0.25.
                                        // That fraction is scaled by the AMSS weight, and the full
                                        // weights of the earlier stages are added before it.
                                        Progress = (double)iAckFail / EUU_Mode.EUU_pb_AMSS_TotalImgSize;
                                        TmpProgress = (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_AMSS * Progress);
                                        EUU_Mode.EUU_IMa_ScoreOf_AMSS =
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_HEX_Before) +
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_HEX_Finish) +
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_DBL) +
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_FSBL) +
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_OSBL) +
                                            TmpProgress;
                                        // The overall score is the sum of the four stage scores,
                                        // and only the AMSS score changes here.
                                        EUU_Mode.EUU_IMa_TotalScore =
                                            EUU_Mode.EUU_IMa_ScoreOf_Backup +
                                            EUU_Mode.EUU_IMa_ScoreOf_AMSS +
                                            EUU_Mode.EUU_IMa_ScoreOf_OS +
                                            EUU_Mode.EUU_IMa_ScoreOf_Restore;


                                        Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
                                        EUU_Mode.EUU_pb_AMSS_IntervalCounter = 0;
                                    }
                                }
                                else if (EUU_Mode.EUU_pb_AMSS_NowBurning_DSP1 == true)
                                {
                                    EUU_Mode.EUU_pb_AMSS_IntervalCounter++;

                                    if (EUU_Mode.EUU_pb_AMSS_IntervalCounter >= EUU_Mode.EUU_pb_AMSS_DisplasyInterval)
                                    {
                                        double Progress;
                                        int TmpProgress;


                                        Progress = (double)iAckFail / EUU_Mode.EUU_pb_AMSS_TotalImgSize;
                                        TmpProgress = (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_DSP1 * Progress);
                                        EUU_Mode.EUU_IMa_ScoreOf_AMSS =
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_HEX_Before) +
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_HEX_Finish) +
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_DBL) +
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_FSBL) +
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_OSBL) +
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_AMSS) +
                                            (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_APPSBOOT) +
                                            TmpProgress;
                                        EUU_Mode.EUU_IMa_TotalScore =
                                            EUU_Mode.EUU_IMa_ScoreOf_Backup +
                                            EUU_Mode.EUU_IMa_ScoreOf_AMSS +
                                            EUU_Mode.EUU_IMa_ScoreOf_OS +
                                            EUU_Mode.EUU_IMa_ScoreOf_Restore;


                                        Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
                                        EUU_Mode.EUU_pb_AMSS_IntervalCounter = 0;
                                    }
                                }
                            }
                            else
                            {
                                Mform.progressBar_UpdataProcess(iAckFail, groupNum);
                                Mform.Label3SetText(iAckFail.ToString(), groupNum);
                            }
                            // SDL_CheckOverWrite is reset to 0 on every block-written reply.
                            SDL_CheckOverWrite = 0;
                            StreamingDLResponse_CurrentState = SDLCMD_Block_Written;
                            break;
                        // The remaining replies post their own command byte as the state, with no
                        // further checks.
                        case SDLCMD_Hello_Response:
                            StreamingDLResponse_CurrentState = SDLCMD_Hello_Response;
                            break;
                        case SDLCMD_Reset_Ack:
                            StreamingDLResponse_CurrentState = SDLCMD_Reset_Ack;
                            break;
                        case SDLCMD_Unlocked:
                            StreamingDLResponse_CurrentState = SDLCMD_Unlocked;
                            break;
                        case SDLCMD_BackupQcn_Rsp:
                            StreamingDLResponse_CurrentState = SDLCMD_BackupQcn_Rsp;
                            break;
                        case SDLCMD_RestoreQcn_Rsp:
                            StreamingDLResponse_CurrentState = SDLCMD_RestoreQcn_Rsp;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true when File.Exists finds the path. Otherwise it shows the path in a message
        /// box and returns false, and an exception thrown by the check is shown and also gives
        /// false.
        /// </summary>
        public bool CheckImageFileExist(string path)
        {
            bool ret = false;
            try
            {
                if (File.Exists(path))
                {
                    ret = true;
                }
                else
                {
                    MessageBox.Show("[" + path + "]not existing.", "Read file Error");
                    ret = false;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error Message:" + ex.Message);
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Reads a whole file into data, or sets data to null after a message box if anything
        /// fails, so callers test for null or empty as CheckPartition does. A missing path makes
        /// the FileStream constructor throw, so that case goes through the catch and shows the
        /// error message.
        /// </summary>
        public void OpenBineryFileToByteArray(string path, out byte[] data)
        {
            try
            {
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read);

                if (File.Exists(path))
                {
                    using (BinaryReader br = new BinaryReader(fs))
                    {
                        data = br.ReadBytes((int)br.BaseStream.Length);
                        br.Close();
                    }
                    fs.Close();
                }
                else
                {
                    data = null;
                    MessageBox.Show("[" + path + "]not existing.", "Read file Error");
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Error Message:" + ex.Message);
                data = null;
            }
        }

        /// <summary>
        /// Builds the hello packet: SDLCMD_Hello, the 32 ASCII bytes of the identification string
        /// with no terminator, then the two magic bytes and the version byte. Each char is cut to
        /// its low byte, which leaves ASCII text unchanged.
        /// </summary>
        public void StreamingDL_HelloPacket(ref pkt_buffer pkt)
        {
            string sHelloID = "QCOM fast download protocol host";
            char[] HelloID = sHelloID.ToCharArray();
            byte[] HelloMsg = new byte[HelloID.Length];
            pkt.start_building_packet();
            for (int i = 0; i < HelloID.Length; i++)
            {
                HelloMsg[i] = (byte)(HelloID[i] & 0xFF);
            }
            pkt.add_byte_to_packet(SDLCMD_Hello);
            for (int i = 0; i < HelloMsg.Length; i++)
            {
                pkt.add_byte_to_packet(HelloMsg[i]);
            }
            pkt.add_byte_to_packet(0x03);   //magic Number
            pkt.add_byte_to_packet(0x03);   //magic Number
            pkt.add_byte_to_packet(0x09);   //version number
            pkt.finish_building_packet();
        }

        /// <summary>
        /// A single command byte. CheckPartition writes it after a backup reply and then waits for
        /// SDLCMD_Reset_Ack.
        /// </summary>
        public void StreamingDL_ResetPacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Reset);
            pkt.finish_building_packet();
        }

        /// <summary>
        /// A single command byte. CheckPartition sends it after the hello reply and waits for a
        /// close acknowledgement or a security-mode reply.
        /// </summary>
        public void StreamingDL_ClosePacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Close);
            pkt.finish_building_packet();
        }

        /// <summary>
        /// The argument byte is 0x01 on every call, since nothing here changes it.
        /// </summary>
        public void StreamingDL_SecurityModePacket(ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Security_Mode);
            pkt.add_byte_to_packet(0x01);
            pkt.finish_building_packet();
        }

        /// <summary>
        /// Builds SDLCMD_Partition_Table, then the override byte (0x01 when Override is true, else
        /// 0x00), then the table bytes unchanged and in order. The whole table goes into this
        /// single packet. sourceData is only read, so passing it by ref returns nothing new to the
        /// caller.
        /// </summary>
        public void StreamingDL_PartitionTablePacket(ref byte[] sourceData, ref pkt_buffer pkt, bool Override)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Partition_Table);
            if (Override)
            {
                pkt.add_byte_to_packet(0x01);   //强制更新分区表
            }
            else
            {
                pkt.add_byte_to_packet(0x00);
            }
            foreach (byte tableByte in sourceData)
            {
                pkt.add_byte_to_packet(tableByte);
            }
            pkt.finish_building_packet();
        }

        /// <summary>
        /// Adds the image type as one byte, the enum value cast to byte, after
        /// SDLCMD_Open_Multi_Image. The listener's SDLCMD_Opened_Multi_Image case posts the reply
        /// only when its status byte is 0.
        /// </summary>
        public void StreamingDL_OpenMultiImagePacket(OpenMultiImageType Image, ref pkt_buffer pkt)
        {
            pkt.start_building_packet();
            pkt.add_byte_to_packet(SDLCMD_Open_Multi_Image);
            pkt.add_byte_to_packet((byte)Image);
            pkt.finish_building_packet();
        }
        #endregion
    }
}
