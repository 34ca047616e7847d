/*
 * Runs one phone through a full update in sequence: an NV-item backup over the FTM port, a switch
 * to download mode, a hex file transfer and AMSS image programming, a fastboot pass over the OS
 * images, and an NV restore from a QCN XML file. Each stage records its outcome in a shared
 * Flg_*_Success field. The local quitProcess and abortProcess flags keep later stages from
 * starting once one stage fails or Flg_Wait_Abort is seen. Mode changes are synchronised through
 * Mform wait events, which are reset before the command that triggers the change and then waited
 * on with no timeout. Progress goes to the per-group labels on Mform, to the EUU bar when EUU mode
 * is on, and to a timestamped log through DlcWriter, which is closed at the end.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;
namespace AldeZo
{
	public partial class DownLoadClass
	{
		/// <summary>
		/// Blocks its caller for the whole update. That includes fixed sleeps of up to 25 seconds,
		/// thread joins, and event waits with no timeout, so it returns only after every stage has
		/// finished or been skipped.
		/// </summary>
		public void FlowStep()
		{
			// groupNum picks which set of labels and progress controls on Mform belongs to this
			// run. Every Label*SetText and progressBar call below passes it.
			Mform.Label1SetText(UsbComPort + ":", groupNum);
			// Set when a stage fails. Later stages are skipped, but the final block still runs: it
			// relocks the phone if needed, reports failure and closes the log.
			bool quitProcess = false;
			// Set when Flg_Wait_Abort ends a wait. It skips both the later stages and the final
			// success or failure report, so only the abort block near the end updates the screen.
			bool abortProcess = false;
			// In AMSS download mode the phone is taken to be already in download mode. The backup
			// and the OS-to-download switch are skipped, and the flow goes straight to the
			// download-port wait.
			if (Mform.GetIsDownloadFromAMSS())
			{
				// No backup is made in this mode, so the flag is set true up front. Otherwise the
				// final four-flag check could never report success.
				Flg_BackupQcn_Success = true;
				try
				{
					DateTime now = DateTime.Now;
					// The name follows the pattern MMdd_HHmm_ss with no year, in the Log_File
					// folder next to the executable. StreamWriter(path) overwrites an existing
					// file, so a second AMSS run started within the same second replaces the first
					// log.
					Debug_Log_Filename = Mform.ExeFile_Directory() + "\\Log_File\\" + now.Month.ToString("D2") + now.Day.ToString("D2") + "_" + now.Hour.ToString("D2") + now.Minute.ToString("D2") + "_" + now.Second.ToString("D2") + "__AMSS-COM";
					DlcWriter = new StreamWriter(Debug_Log_Filename + ".txt");
					// With AutoFlush on, each Log line reaches the file as soon as it is written.
					// The log is therefore complete up to the last step even if the run stops part
					// way or the application exits at the end.
					DlcWriter.AutoFlush = true;
					Debug_log.Log("//=======================================================//", DlcWriter);
					Debug_log.Log("//================== Debug Log Start!! ==================//", DlcWriter);
					Debug_log.Log("//=======================================================//", DlcWriter);
					Debug_log.Log("[Info] : Program version is : " + Mform.Text, DlcWriter);
					Debug_log.Log("[Warning] : Process started in AMSS Download mode", DlcWriter);
					Debug_log.Log("", DlcWriter);
					Debug_log.Log("", DlcWriter);
					Debug_log.Log("", DlcWriter);
				}
				catch (Exception ex)
				{
					// A failure here only shows the message. The run carries on, and DlcWriter
					// keeps whatever value it had before this call.
					MessageBox.Show(ex.Message);
				}
			}
			else
			{
				// Counter_Time is a shared attempt counter. Each of the port waits in this method
				// resets it to 0 before its own loop.
				Counter_Time = 0;
				// The loop ends when the FTM port is found, when the third attempt fails, or when
				// Flg_Wait_Abort becomes true.
				while (!Flg_Wait_Abort)
				{
					if (!Flg_Wait_Abort)
					{
						// The call reports whether a port was found and writes the port number
						// into GetThisDev_QcnPort. The backup and the OS-to-download switch below
						// use that number.
						bool foundFtmPort = WaitPort_GetFtmPort(10, 0, out GetThisDev_QcnPort);
						Counter_Time++;
						if (foundFtmPort)
						{
							break;
						}
						if (EUU_Mode.EUU_Flag_Enable)
						{
							Mform.EuuShowInfo_Callback_SetText_Function("Make sure the Phone is in OS mode and Connected to PC by USB cable.");
						}
						// Counter_Time goes 1, 2, 3, so the stage gives up after the third failed
						// wait.
						if (Counter_Time >= 3)
						{
							Mform.Label2SetText("[Error] : The phone is not in OS mode\r\nNow, Quit the process.", groupNum);
							// The error text stays on screen for 7 seconds before the timeout log
							// is written and the stage ends.
							Thread.Sleep(7000);
							Flg_BackupQcn_Success = false;
							DateTime now = DateTime.Now;
							// A separate log with the __RecoveryTimeout suffix is opened with
							// append set to false, so any file of the same name is overwritten.
							// This writer is the one the final block closes.
							DlcWriter = new StreamWriter(Mform.ExeFile_Directory() + "\\Log_File\\" + now.Month.ToString("D2") + now.Day.ToString("D2") + "_" + now.Hour.ToString("D2") + now.Minute.ToString("D2") + "_" + now.Second.ToString("D2") + "__RecoveryTimeout.txt", false);
							DlcWriter.AutoFlush = true;
							Debug_log.Log("[Error] : OS mode not found...   Quit Process now", DlcWriter);
							// Nothing on the phone has been changed yet, so the final report must
							// not ask for a restore.
							Flg_Warning_NeedRestore = false;
							quitProcess = true;
							break;
						}
						continue;
					}
					Flg_BackupQcn_Success = false;
					break;
				}
				if (!quitProcess)
				{
					// The loop ended because of the abort flag. Marking the backup failed and
					// setting abortProcess skips every later stage.
					if (Flg_Wait_Abort)
					{
						Flg_BackupQcn_Success = false;
						abortProcess = true;
					}
					else
					{
						// This text tells the user not to unplug. From here on the phone is
						// touched.
						Mform.ImportantInformation_Set_Text("Processing ~ , Do NOT Remove USB Cable!!");
						if (EUU_Mode.EUU_Flag_Enable)
						{
							// The EUU bar runs from 0 to 1000. Every EUU_IMa_TotalScore value sent
							// later is drawn against this maximum.
							Mform.EuuBar_Callback_MaximumValue_Function(1000);
							Mform.EuuBar_Callback_UpdataProcess_Function(1);
							Mform.EuuShowInfo_Callback_SetText_Function("Processing... , Do NOT Remove USB Cable!!");
						}
						// 9999 is treated as no usable port. The per-port log is opened and the
						// backup attempted only for other values.
						if (GetThisDev_QcnPort != 9999)
						{
							try
							{
								DateTime now = DateTime.Now;
								// The port number becomes the file suffix. For example, port 7
								// gives a name ending in __COM7 with .txt added below.
								Debug_Log_Filename = Mform.ExeFile_Directory() + "\\Log_File\\" + now.Month.ToString("D2") + now.Day.ToString("D2") + "_" + now.Hour.ToString("D2") + now.Minute.ToString("D2") + "_" + now.Second.ToString("D2") + "__COM" + GetThisDev_QcnPort;
								DlcWriter = new StreamWriter(Debug_Log_Filename + ".txt");
								DlcWriter.AutoFlush = true;
								Debug_log.Log("//=======================================================//", DlcWriter);
								Debug_log.Log("//================== Debug Log Start!! ==================//", DlcWriter);
								Debug_log.Log("//=======================================================//", DlcWriter);
								Debug_log.Log("[Info] : Program version is : " + Mform.Text, DlcWriter);
								Debug_log.Log("[Info] : Merged file is     : " + Mform.BinaryFileFullPath, DlcWriter);
								Debug_log.Log("", DlcWriter);
								Debug_log.Log("", DlcWriter);
								Debug_log.Log("", DlcWriter);
							}
							catch (Exception ex)
							{
								MessageBox.Show(ex.Message);
							}
						}
						Debug_log.Log("[Info] : Port for Backup is : COM" + GetThisDev_QcnPort, DlcWriter);
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("", DlcWriter);
						Mform.Information_Set_Text("[Info] : Wait USB state to be stable.");
						// Communication is unlocked through the OS port before the QLIB connection
						// is made. The lock block at the end relocks it when Security_Lock asks
						// for it.
						Security_Lock.Command_UnlockCommunication_OS(GetThisDev_QcnPort);
						Mform.Information_Set_Text("Process : Nv Items Backup");
						if (GetThisDev_QcnPort != 9999)
						{
							Debug_log.Log("-----------------------------------------------------------", DlcWriter);
							Debug_log.Log("---------------- [Info] : Backup Start !! -----------------", DlcWriter);
							Debug_log.Log("-----------------------------------------------------------", DlcWriter);
							// The handle is kept in the myConnectHandle field. The final lock
							// block uses the same field to disconnect if a server session is still
							// marked open.
							myConnectHandle = QLIB.ConnectServer(GetThisDev_QcnPort);
							// Two timeout settings are applied to the new connection, each with
							// the value 15000.
							QLIB.ConfigureTimeOut(myConnectHandle, 2, 15000);
							QLIB.ConfigureTimeOut(myConnectHandle, 1, 15000);
							// Marks a QLIB server session as open. Every exit from the chain below
							// clears the mark after DisconnectServer, so the final lock block only
							// disconnects again if this stage was left another way.
							Security_Lock.Flg_NowIsInServer_Setting(true);
							// The backup needs four steps to pass in order: phone connected, SPC
							// unlocked, offline-digital mode entered, NV items backed up. Any
							// failure disconnects, marks the backup failed and clears the restore
							// warning, because nothing has been written to the phone yet.
							if (QLIB.IsPhoneConnected(myConnectHandle) == 1)
							{
								Debug_log.Log("[Backup] : Pass IsPhoneConnected()", DlcWriter);
								if (UnLockSpc(myConnectHandle))
								{
									Debug_log.Log("[Backup] : Pass UnLockSpc()", DlcWriter);
									Mform.Label2SetText("[Info] : UnLock SPC ~ Pass!", groupNum);
									if (EnterIntoOfflineDigital(myConnectHandle))
									{
										Debug_log.Log("[Backup] : Pass EnterIntoOfflineDigital()", DlcWriter);
										Mform.Label2SetText("[Info] : Offline-Digital mode ~ Pass!", groupNum);
										// Reads the NV items through the open handle. Its result
										// alone decides whether the backup stage passed.
										bool backupOk = BackupNvItemProcess(myConnectHandle);
										if (backupOk)
										{
											Debug_log.Log("[Backup] : Backup Success !!", DlcWriter);
											Flg_BackupQcn_Success = true;
											QLIB.DisconnectServer(myConnectHandle);
											Mform.Label2SetText("[Info] : Nv Items Backup Succeed!", groupNum);
											// On the success path only, the NV definitions and
											// values held for this handle are cleared after the
											// disconnect.
											QLIB.NV_ClearNVDefinition(myConnectHandle);
											QLIB.NV_ClearNVValues(myConnectHandle);
											Security_Lock.Flg_NowIsInServer_Setting(false);
										}
										else
										{
											Debug_log.Log("[Error] : Backup Failed...  goto Quit_Process now", DlcWriter);
											QLIB.DisconnectServer(myConnectHandle);
											Mform.Label2SetText("[Error] : Nv Items Backup fail.", groupNum);
											Flg_BackupQcn_Success = false;
											Security_Lock.Flg_NowIsInServer_Setting(false);
											Flg_Warning_NeedRestore = false;
										}
									}
									else
									{
										Debug_log.Log("[Error] : Fail... EnterIntoOfflineDigital()  goto Quit_Process now", DlcWriter);
										QLIB.DisconnectServer(myConnectHandle);
										Mform.Label2SetText("[Error] : Offline-Digital mode fail.", groupNum);
										Flg_BackupQcn_Success = false;
										Security_Lock.Flg_NowIsInServer_Setting(false);
										Flg_Warning_NeedRestore = false;
									}
								}
								else
								{
									Debug_log.Log("[Error] : Fail... UnLockSpc()  goto Quit_Process now", DlcWriter);
									QLIB.DisconnectServer(myConnectHandle);
									Mform.Label2SetText("[Error] : UnLock SPC fail.", groupNum);
									Flg_BackupQcn_Success = false;
									Security_Lock.Flg_NowIsInServer_Setting(false);
									Flg_Warning_NeedRestore = false;
								}
							}
							else
							{
								Debug_log.Log("[Error] : Fail... IsPhoneConnected()  goto Quit_Process now", DlcWriter);
								QLIB.DisconnectServer(myConnectHandle);
								Mform.Label2SetText("[Error] : Server Connection fail.", groupNum);
								Flg_BackupQcn_Success = false;
								Security_Lock.Flg_NowIsInServer_Setting(false);
								Flg_Warning_NeedRestore = false;
							}
						}
						else
						{
							Debug_log.Log("[Error] : Port for Backup is not valid... goto Quit_Process now", DlcWriter);
							Mform.Label2SetText("[Error] : Qcn Port was not found.", groupNum);
							Flg_BackupQcn_Success = false;
							Flg_Warning_NeedRestore = false;
						}
						// A failed backup ends the run before any mode change, so the phone stays
						// in OS mode with nothing rewritten.
						if (!Flg_BackupQcn_Success)
						{
							quitProcess = true;
						}
						else
						{
							Debug_log.Log("-----------------------------------------------------------", DlcWriter);
							Debug_log.Log("--------------- [Info] : Backup Finished!! ----------------", DlcWriter);
							Debug_log.Log("-----------------------------------------------------------", DlcWriter);
							Debug_log.Log("", DlcWriter);
							Debug_log.Log("", DlcWriter);
							Debug_log.Log("[Info] : Change mode Start! (OS to AMSS Download mode)", DlcWriter);
							Mform.Information_Set_Text("Change mode, please wait. \r\n[OS mode => Download mode]");
							// The event is reset before the mode command is sent. A signal left
							// over from an earlier run then cannot release the WaitOne below
							// before this phone has changed mode.
							Mform.Wait_OS_to_AMSS_Event.Reset();
							// Cleared first, so only the exception handler below can set it during
							// this switch.
							Flg_ProcessNeed_GotoQuitProcess = false;
							// A separate SerialPort is opened on the FTM port number at 115200
							// baud, 8 data bits, no parity and one stop bit. The using block
							// disposes it on both the normal and the exception path.
							using (SerialPort serialPort = new SerialPort("COM" + GetThisDev_QcnPort, 115200, Parity.None, 8, StopBits.One))
							{
								Thread.Sleep(200);
								Mform.Label2SetText("[Command] : OS mode to Download mode.", groupNum);
								try
								{
									if (serialPort.IsOpen)
									{
										serialPort.Close();
										serialPort.Dispose();
										Thread.Sleep(200);
									}
									serialPort.Open();
									Debug_log.Log("[Info] : Port is Open", DlcWriter);
									Thread.Sleep(200);
									// Sends the OS-to-download command. The port is then closed
									// and disposed straight away, with 200 ms pauses around each
									// open and close.
									Command_FtmGotoDownload(serialPort);
									serialPort.Close();
									serialPort.Dispose();
									Thread.Sleep(200);
									Debug_log.Log("[Info] : Port is Disposed", DlcWriter);
									// Clearing the need-lock flag means the lock block at the end
									// does nothing, unless the flag is set true again before that
									// point.
									Security_Lock.Flg_Security_NeedDoLock_Setting(false);
								}
								catch (Exception ex)
								{
									// An exception during the switch fails the download stage. It
									// does not raise the restore warning, because the backup has
									// been made and nothing has been written yet.
									Mform.Label2SetText("[Error]:[Command]: change mode exception...", groupNum);
									Debug_log.Log("[Error] : [OS => AMSS Download] : [Command Exception] : " + ex.ToString(), DlcWriter);
									if (serialPort.IsOpen)
									{
										serialPort.Close();
										serialPort.Dispose();
										Debug_log.Log("[Port Info] : [In Exception] : Close and Dispose is executed !", DlcWriter);
										Thread.Sleep(200);
									}
									Flg_ProcessNeed_GotoQuitProcess = true;
									Flg_DownloadMode_Success = false;
									Flg_Warning_NeedRestore = false;
								}
							}
							if (Flg_ProcessNeed_GotoQuitProcess)
							{
								quitProcess = true;
							}
							else
							{
								// Waits without a timeout until Mform signals that the phone left
								// OS mode, then gives it 3 more seconds before looking for the
								// download port.
								Mform.Wait_OS_to_AMSS_Event.WaitOne();
								Thread.Sleep(3000);
							}
						}
					}
				}
			}
			// Both the normal path and the AMSS-mode path reach this point. It runs only if
			// neither a failure nor an abort has happened so far.
			if (!quitProcess && !abortProcess)
			{
				Counter_Time = 0;
				Mform.ImportantInformation_Set_Text("Processing ~ , Do NOT Remove USB Cable!!");
				Debug_log.Log("[Info] : Get AMSS Download Port Start!", DlcWriter);
				// This wait has no attempt limit. Counter_Time is counted but not checked, so the
				// loop ends only when the download port is found or Flg_Wait_Abort is set.
				while (!Flg_Wait_Abort)
				{
					// The found port number is written into GetThisDev_DownloadPort.
					bool foundDownloadPort = WaitPort_GetDownloadPort(15, 3, out GetThisDev_DownloadPort);
					Counter_Time++;
					if (foundDownloadPort)
					{
						// Set once download mode is reached. After a successful restore it decides
						// whether the phone is reset, and it also decides whether the final
						// message is shown when no restore runs.
						Flg_FTM_Reset_0x64 = true;
						Debug_log.Log("[Info] : Port for AMSS Download is : " + GetThisDev_DownloadPort, DlcWriter);
						break;
					}
				}
				if (Flg_Wait_Abort)
				{
					Flg_DownloadMode_Success = false;
					abortProcess = true;
				}
				else
				{
					// Both remembered download-port values are reset before UsbComPort is switched
					// over to the newly found port.
					Reset_LastTime_DownloadPort();
					Reset_NowGet_DownloadPort();
					Mform.Information_Set_Text("Process : AMSS Start !!");
					// From here on UsbComPort names the download port instead of the port shown in
					// the label at the start.
					UsbComPort = GetThisDev_DownloadPort;
					Thread.Sleep(200);
					Debug_log.Log("[Info] : Beginning to Open AMSS COM Port : UsbConnect()", DlcWriter);
					// Cleared before UsbConnect. It is read right after the call and again after
					// the hex transfer, so any failure raised in between ends the download stage.
					Flg_ProcessNeed_GotoQuitProcess = false;
					UsbConnect();
					if (!Flg_ProcessNeed_GotoQuitProcess)
					{
						Thread.Sleep(200);
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("-----------------------------------------------------------", DlcWriter);
						Debug_log.Log("--------------- [Info] : Hex file Start !! ----------------", DlcWriter);
						Debug_log.Log("-----------------------------------------------------------", DlcWriter);
						if (EUU_Mode.EUU_Flag_Enable)
						{
							// The AMSS share is truncated by the int cast. For example, a total of
							// 333 with a fraction of 0.1 gives 33. EUU_IMa_TotalScore is always
							// rebuilt as the sum of the four phase scores, so each phase can be
							// updated on its own.
							EUU_Mode.EUU_IMa_ScoreOf_AMSS = (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_HEX_Before);
							EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
							Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
						}
						// All four transfer-enable flags and the re-get-port flag on Mform are
						// cleared before the transfer. The checks below then only see values set
						// during this run.
						HexTransfer_enable = false;
						HexReceive_enable = false;
						SDL_Receice_enable = false;
						SDL_Transfer_enable = false;
						Mform.tmpFlg_ReGetAMSSPort = false;
						// The hex transfer runs only when SDL_enable is false. Otherwise the flow
						// goes straight to the checks that follow it.
						if (!SDL_enable)
						{
							// OpenFileSplit fills HexDataTempSplit. A false return and an empty
							// result both end the run with a message box that blocks this path
							// until it is closed.
							if (OpenFileSplit())
							{
								if (HexDataTempSplit.Length > 0)
								{
									HexTransfer_enable = true;
									HexReceive_enable = true;
									// The receiver thread is started first, so it is already
									// running when the transfer thread begins sending.
									ReceviceComportThread = new Thread(ReceviceComportResponse);
									ReceviceComportThread.Start();
									Debug_log.Log("[Hex] : Receiver thread is ready !", DlcWriter);
									// ReconnectLock is held for the whole transfer, up to the
									// Join. Any other code that locks it waits until the transfer
									// thread has finished, and the finally releases the lock even
									// if Join throws.
									Monitor.Enter(ReconnectLock);
									try
									{
										HexFileTransferThread = new Thread(HexFileTransferToUart);
										HexFileTransferThread.Start();
										Debug_log.Log("[Hex] : Transfer thread is ready !", DlcWriter);
										HexFileTransferThread.Join();
									}
									finally
									{
										Monitor.Exit(ReconnectLock);
									}
								}
								else
								{
									MessageBox.Show("HEX FILE SIZE ERROR");
									Flg_DownloadMode_Success = false;
									quitProcess = true;
								}
							}
							else
							{
								MessageBox.Show("Hex File Split Error...");
								Flg_DownloadMode_Success = false;
								quitProcess = true;
							}
						}
						if (!quitProcess)
						{
							// A quit request raised during UsbConnect or the hex transfer fails
							// the download stage without a restore warning.
							if (Flg_ProcessNeed_GotoQuitProcess)
							{
								Flg_DownloadMode_Success = false;
								Flg_Warning_NeedRestore = false;
							}
							else
							{
								if (EUU_Mode.EUU_Flag_Enable)
								{
									EUU_Mode.EUU_IMa_ScoreOf_AMSS = (int)(EUU_Mode.EUU_pb_TotalScore_AMSS * EUU_Mode.EUU_pb_AMSS_HEX_Finish);
									EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
									Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
								}
								// tmpFlg_ReGetAMSSPort was cleared before the transfer. The stage
								// continues only if it became true during the transfer; otherwise
								// the download stage fails here.
								if (!Mform.tmpFlg_ReGetAMSSPort)
								{
									Debug_log.Log("[Error] : Re-get COM port fail... (after Hex)", DlcWriter);
									Mform.Label2SetText("[Error] : Re-get COM port fail...", groupNum);
									Flg_DownloadMode_Success = false;
									Flg_Warning_NeedRestore = false;
								}
								else
								{
									Debug_log.Log("-----------------------------------------------------------", DlcWriter);
									Debug_log.Log("------------- [Info] : Hex file Finished !! ---------------", DlcWriter);
									Debug_log.Log("-----------------------------------------------------------", DlcWriter);
									Debug_log.Log("", DlcWriter);
									Debug_log.Log("", DlcWriter);
									Debug_log.Log("-----------------------------------------------------------", DlcWriter);
									Debug_log.Log("---------------- [Info] : AMSS  Start !! ------------------", DlcWriter);
									Debug_log.Log("-----------------------------------------------------------", DlcWriter);
									HexTransfer_enable = false;
									HexReceive_enable = false;
									// The streaming write address and its expected response are
									// both zeroed before the streaming receiver starts, so the
									// programming step begins from address 0.
									CurrectSDLWriteAddress = 0;
									WriteAddressResponse = 0;
									// The guard stops a second streaming receiver thread from
									// being started if the receive flag is already set.
									if (!SDL_Receice_enable)
									{
										SDL_Receice_enable = true;
										SDL_Transfer_enable = true;
										StreamingDLReceviceComportThread = new Thread(StreamingDLReceviceComportResponse);
										StreamingDLReceviceComportThread.Start();
										Debug_log.Log("[AMSS] : AMSS Receiver Ready !", DlcWriter);
									}
									Thread.Sleep(500);
									// The partition result is set true here, which selects the
									// branch that sets Flg_Warning_NeedRestore. From this point
									// any failure ends with the restore-needed message, and the
									// restore path later follows from the same value.
									CheckPartitionResult = true;
									if (!CheckPartitionResult)
									{
										Debug_log.Log("[AMSS] : No matter the partition table is the same or diff, Restoration is always needed !", DlcWriter);
										Flg_Warning_NeedRestore = false;
										Mform.Information_Set_Text("Partition table is the same. We are going to update AMSS and OS.");
										Thread.Sleep(1800);
									}
									else
									{
										Debug_log.Log("[AMSS] : No matter the partition table is the same or diff, Restoration is always needed !", DlcWriter);
										Flg_Warning_NeedRestore = true;
										Mform.Information_Set_Text("No matter the partition table is the same or diff, Restoration is always needed. We are going to update AMSS, OS and restore Nv items.");
									}
									Mform.Information_Set_Text("Process : Update AMSS");
									// Flg_Burn_AllImage is cleared before Program_Image starts.
									Flg_Burn_AllImage = false;
									Debug_log.Log("[AMSS] : AMSS Start !", DlcWriter);
									// Program_Image runs on its own thread but is joined at once,
									// so this method waits for AMSS programming to finish before
									// it goes on.
									ProgramImagePorcessThread = new Thread(Program_Image);
									ProgramImagePorcessThread.Start();
									ProgramImagePorcessThread.Join();
									SDL_enable = false;
									Debug_log.Log("-----------------------------------------------------------", DlcWriter);
									Debug_log.Log("--------------- [Info] : AMSS Finished !! -----------------", DlcWriter);
									Debug_log.Log("-----------------------------------------------------------", DlcWriter);
									Debug_log.Log("", DlcWriter);
									Debug_log.Log("", DlcWriter);
									if (EUU_Mode.EUU_Flag_Enable)
									{
										EUU_Mode.EUU_IMa_ScoreOf_AMSS = EUU_Mode.EUU_pb_TotalScore_AMSS;
										EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
										Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
									}
									// The OS stage runs only when the image flags on Mform record
									// at least one OS image. Otherwise the fastboot stage fails
									// here and the run ends with a red label.
									if (Mform.ReturnFlagValue_FileFlg("AtLeastOne_OsImage"))
									{
										Mform.Information_Set_Text("Change mode, please wait. \r\n[Download mode => OS download mode]");
										Debug_log.Log("[Info] : Change mode Start! (AMSS Download to Fastboot mode)", DlcWriter);
										Mform.Label2SetText("[Command] : AMSS mode to OS Download mode.", groupNum);
										// Builds the download-to-fastboot command into
										// pkt_ChangeMode. The write below sends length + 1 bytes
										// from its buffer over serialPort1.
										ChangeMode.MakePacket_Download_To_FTM_ResetCommand(ref pkt_ChangeMode);
										Thread.Sleep(100);
										Debug_log.Log("[Info] : Command is ready. (AMSS Download to Fastboot mode)", DlcWriter);
										// Reset before the write, so that only a signal raised by
										// this mode change can release the WaitOne below.
										Mform.Wait_AMSS_to_Fastboot_Event.Reset();
										try
										{
											serialPort1.Write(pkt_ChangeMode.buf, 0, pkt_ChangeMode.length + 1);
											// After the command is written, the download-mode USB
											// link is closed through
											// UsbAbort_InDownloadMode_NoReset.
											UsbAbort_InDownloadMode_NoReset();
											Thread.Sleep(200);
										}
										catch (Exception ex)
										{
											Flg_ProcessNeed_GotoQuitProcess = true;
											Mform.Label2SetText("[Error]:[AMSS => Fastboot] : Exception...", groupNum);
											Debug_log.Log("[Error] : [In Exception] : AMSS => Fastboot ...  : " + ex.ToString(), DlcWriter);
										}
										if (Flg_ProcessNeed_GotoQuitProcess)
										{
											Flg_FastbootMode_Success = false;
										}
										else
										{
											Debug_log.Log("[Info] : Close AMSS com port", DlcWriter);
											// Waits with no timeout until Mform signals that the
											// phone left download mode, then allows 3 more seconds
											// before fastboot detection starts.
											Mform.Wait_AMSS_to_Fastboot_Event.WaitOne();
											Thread.Sleep(3000);
											Debug_log.Log("", DlcWriter);
											Debug_log.Log("", DlcWriter);
											Debug_log.Log("-----------------------------------------------------------", DlcWriter);
											Debug_log.Log("------------- [Info] : Updating OS Start !! ---------------", DlcWriter);
											Debug_log.Log("-----------------------------------------------------------", DlcWriter);
											string imageDirectory = Mform.ImageFile_Directory();
											string str_FastbootArgs;
											bool fastbootPortFound = false;
											int result = 0;
											// flashedCount counts the images flashed in the
											// current attempt and is reset in state 1. errorCount
											// counts failed attempts across retries and is never
											// reset inside this loop.
											int flashedCount = 0;
											int errorCount = 0;
											int totalImages;
											Flg_FastbootMode_Success = false;
											int state = 0;
											// The state machine steps through states 0 to 11.
											// State 0 detects the port, 1 sets up counters, 2
											// erases setupdata and cache, and 3 to 9 flash boot,
											// system, userdata, recovery, splash1, dinfo and touch
											// in that order. State 10 leaves fastboot and 11
											// records success. A failed flash goes to state 13,
											// which restarts from state 0 and redoes detection,
											// counters and every image. The loop stops on state 12
											// for success or state 14 for giving up.
											while (state != 12 && state != 14)
											{
												switch (state)
												{
													default:
														Debug_log.Log("[Fastboot] : In default...... ??!!", DlcWriter);
														Debug_log.Log("[Error] : Should Not run into here...", DlcWriter);
														state = 14;
														break;
													case 0:
														// Retry limit trace: each failure raises errorCount
														// by one before returning here. After the fifth
														// failed attempt errorCount is 5, 5 > 4 holds, and
														// the run gives up, so the stage makes five attempts
														// in total.
														if (errorCount > 4)
														{
															Mform.Information_Set_Text("[Error] : error occured too many times, now, quit process, process failed...");
															Debug_log.Log("[Error] : Error occured too many times, now, quit process, process failed...", DlcWriter);
															Thread.Sleep(5000);
															state = 14;
														}
														else
														{
															Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_DetectAndWait", DlcWriter);
															Counter_Time = 0;
															fastbootPortFound = false;
															while (!fastbootPortFound)
															{
																// Each call reports whether the fastboot port is
																// present and writes its number into
																// GetThisDev_QcnPort.
																bool portFound = WaitPort_GetOSDownloadPort(20, 0, out GetThisDev_QcnPort);
																Counter_Time++;
																if (portFound)
																{
																	Debug_log.Log("[Fastboot] : Find Fastboot mode!!", DlcWriter);
																	fastbootPortFound = true;
																	state = 1;
																}
																else if (Counter_Time >= 4)
																{
																	Mform.Information_Set_Text("[Download mode => OS Download mode] : The phone may have some problems to change mode. Now, Quit process, process failed...");
																	Debug_log.Log("[Error] : Wait too long, Now, Quit Process...  process failed...", DlcWriter);
																	Thread.Sleep(5000);
																	state = 14;
																	break;
																}
															}
														}
														break;
													case 1:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_SettingVar", DlcWriter);
														Mform.Label2SetText(" [Process] : Fastboot ~~~ ", groupNum);
														result = 0;
														flashedCount = 0;
														// One image is added when Flg_dinfo is set. This
														// matches state 8, which flashes dinfo only under
														// that flag.
														totalImages = Mform.GetTotalOSImages();
														if (Mform.Flg_dinfo)
														{
															totalImages++;
														}
														Mform.progressBar_UpdataMaximumValue(totalImages, groupNum);
														Mform.progressBar_UpdataProcess(flashedCount, groupNum);
														Mform.Label3SetText("0", groupNum);
														Mform.Label5SetText(totalImages.ToString(), groupNum);
														state = 2;
														if (EUU_Mode.EUU_Flag_Enable)
														{
															// Partial OS progress is added with +=. State 13
															// resets the OS score to 0, so a retry does not
															// count a step twice.
															EUU_Mode.EUU_IMa_ScoreOf_OS += (int)(EUU_Mode.EUU_pb_TotalScore_OS * EUU_Mode.EUU_pb_OS_SettingVar);
															EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
															Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
														}
														break;
													case 2:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_Erase_SetupData", DlcWriter);
														Thread.Sleep(600);
														Debug_log.Log("[Fastboot] : [Erase] : [setupdata]", DlcWriter);
														str_FastbootArgs = "erase setupdata";
														// A result of 0 means success. Erase results are
														// only logged: a failed erase does not change the
														// state, here or in the image states below. Only the
														// flash result decides whether an image step passes.
														result = FastbootDLImage_Initial(str_FastbootArgs);
														if (result == 0)
														{
															Mform.Label2SetText("[Info] : Clean checksum data OK!!", groupNum);
															Debug_log.Log("[Fastboot] : [Erase] : [setupdata] : Okay", DlcWriter);
														}
														Debug_log.Log("", DlcWriter);
														Thread.Sleep(600);
														Debug_log.Log("[Fastboot] : [Erase] : [cache]", DlcWriter);
														str_FastbootArgs = "erase cache";
														result = FastbootDLImage_Initial(str_FastbootArgs);
														if (result == 0)
														{
															Mform.Label2SetText("[Info] : Clean cache OK!!", groupNum);
															Debug_log.Log("[Fastboot] : [Erase] : [cache] : Okay", DlcWriter);
														}
														Debug_log.Log("", DlcWriter);
														if (EUU_Mode.EUU_Flag_Enable)
														{
															EUU_Mode.EUU_IMa_ScoreOf_OS += (int)(EUU_Mode.EUU_pb_TotalScore_OS * EUU_Mode.EUU_pb_OS_EraseSetupData);
															EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
															Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
														}
														state = 3;
														break;
													case 3:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_Boot", DlcWriter);
														// Each image state checks its file flag on Mform. An
														// absent image moves straight to the next state and
														// is not counted.
														if (!Mform.ReturnFlagValue_FileFlg("boot"))
														{
															state = 4;
														}
														else
														{
															Thread.Sleep(600);
															Debug_log.Log("[Fastboot] : [boot.img] : Beginning", DlcWriter);
															Debug_log.Log("[Fastboot] : [Erase] : [boot]", DlcWriter);
															str_FastbootArgs = "erase boot";
															result = FastbootDLImage_Initial(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText("[Info] : erase boot OK!!", groupNum);
																Debug_log.Log("[Fastboot] : [Erase] : [boot] : Okay", DlcWriter);
															}
															Thread.Sleep(600);
															str_FastbootArgs = "flash boot \"" + imageDirectory + "\\boot.img\"";
															Debug_log.Log("[Fastboot] : [boot.img] : arg is : " + str_FastbootArgs, DlcWriter);
															Mform.Label2SetText(" [Info] : Fastboot, flash boot.img...", groupNum);
															// Flashing goes through FastbootDLImage_NewArch03
															// and erasing through FastbootDLImage_Initial. For
															// both, 0 means success, and any other value sends
															// the machine to state 13.
															result = FastbootDLImage_NewArch03(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText(" [Info] : Fastboot, flash boot.img OK", groupNum);
																Mform.progressBar_UpdataProcess(++flashedCount, groupNum);
																Mform.Label3SetText(flashedCount.ToString(), groupNum);
																Debug_log.Log("[Fastboot] : [boot.img] : Okay", DlcWriter);
																Debug_log.Log("", DlcWriter);
																if (EUU_Mode.EUU_Flag_Enable)
																{
																	EUU_Mode.EUU_IMa_ScoreOf_OS += (int)(EUU_Mode.EUU_pb_TotalScore_OS * EUU_Mode.EUU_pb_OS_Boot);
																	EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
																	Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
																}
																state = 4;
															}
															else
															{
																Mform.Label2SetText(" [Error] : Fastboot is Failed... ", groupNum);
																Debug_log.Log("[Fastboot] : [boot.img] : Fail...", DlcWriter);
																Debug_log.Log("", DlcWriter);
																state = 13;
															}
														}
														break;
													case 4:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_System", DlcWriter);
														if (!Mform.ReturnFlagValue_FileFlg("system"))
														{
															state = 5;
														}
														else
														{
															Thread.Sleep(600);
															Debug_log.Log("[Fastboot] : [system.img] : Beginning", DlcWriter);
															Debug_log.Log("[Fastboot] : [Erase] : [system]", DlcWriter);
															str_FastbootArgs = "erase system";
															result = FastbootDLImage_Initial(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText("[Info] : erase system OK!!", groupNum);
																Debug_log.Log("[Fastboot] : [Erase] : [system] : Okay", DlcWriter);
															}
															Thread.Sleep(600);
															if (EUU_Mode.EUU_Flag_Enable)
															{
																// The system-burning flag is true only for the
																// duration of the system flash call. It is cleared
																// right after the call, whatever the result.
																EUU_Mode.EUU_pb_OS_NowBurning_System = true;
															}
															str_FastbootArgs = "flash system \"" + imageDirectory + "\\system.img\"";
															Debug_log.Log("[Fastboot] : [system.img] : arg is : " + str_FastbootArgs, DlcWriter);
															Mform.Label2SetText(" [Info] : Fastboot, flash system.img...", groupNum);
															result = FastbootDLImage_NewArch03(str_FastbootArgs);
															if (EUU_Mode.EUU_Flag_Enable)
															{
																EUU_Mode.EUU_pb_OS_NowBurning_System = false;
															}
															if (result == 0)
															{
																Mform.Label2SetText(" [Info] : Fastboot, flash system.img OK", groupNum);
																Mform.progressBar_UpdataProcess(++flashedCount, groupNum);
																Mform.Label3SetText(flashedCount.ToString(), groupNum);
																Debug_log.Log("[Fastboot] : [system.img] : Okay", DlcWriter);
																Debug_log.Log("", DlcWriter);
																if (EUU_Mode.EUU_Flag_Enable)
																{
																	// After system.img the OS score is rebuilt as an
																	// absolute sum of four truncated shares, not added
																	// to. For example, a total of 500 with fractions
																	// 0.02, 0.04, 0.1 and 0.5 gives 10 + 20 + 50 + 250 =
																	// 330. The boot share is included even when boot was
																	// skipped.
																	EUU_Mode.EUU_IMa_ScoreOf_OS =
																		(int)(EUU_Mode.EUU_pb_TotalScore_OS * EUU_Mode.EUU_pb_OS_SettingVar) + (int)(EUU_Mode.EUU_pb_TotalScore_OS *
																		EUU_Mode.EUU_pb_OS_EraseSetupData) + (int)(EUU_Mode.EUU_pb_TotalScore_OS * EUU_Mode.EUU_pb_OS_Boot) + (int)(EUU_Mode.EUU_pb_TotalScore_OS *
																		EUU_Mode.EUU_pb_OS_System);
																	EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
																	Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
																}
																state = 5;
															}
															else
															{
																Mform.Label2SetText(" [Error] : Fastboot is Failed... ", groupNum);
																Debug_log.Log("[Fastboot] : [system.img] : Fail...", DlcWriter);
																Debug_log.Log("", DlcWriter);
																state = 13;
															}
														}
														break;
													case 5:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_UserData", DlcWriter);
														if (!Mform.ReturnFlagValue_FileFlg("userdata"))
														{
															state = 6;
														}
														else
														{
															Thread.Sleep(600);
															Debug_log.Log("[Fastboot] : [userdata.img] : Beginning", DlcWriter);
															Debug_log.Log("[Fastboot] : [Erase] : [userdata]", DlcWriter);
															str_FastbootArgs = "erase userdata";
															result = FastbootDLImage_Initial(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText("[Info] : erase userdata OK!!", groupNum);
																Debug_log.Log("[Fastboot] : [Erase] : [userdata] : Okay", DlcWriter);
															}
															Thread.Sleep(600);
															str_FastbootArgs = "flash userdata \"" + imageDirectory + "\\userdata.img\"";
															Debug_log.Log("[Fastboot] : [userdata.img] : arg is : " + str_FastbootArgs, DlcWriter);
															Mform.Label2SetText(" [Info] : Fastboot, flash userdata.img...", groupNum);
															result = FastbootDLImage_NewArch03(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText(" [Info] : Fastboot, flash userdata.img OK", groupNum);
																Mform.progressBar_UpdataProcess(++flashedCount, groupNum);
																Mform.Label3SetText(flashedCount.ToString(), groupNum);
																Debug_log.Log("[Fastboot] : [userdata.img] : Okay", DlcWriter);
																Debug_log.Log("", DlcWriter);
																if (EUU_Mode.EUU_Flag_Enable)
																{
																	EUU_Mode.EUU_IMa_ScoreOf_OS += (int)(EUU_Mode.EUU_pb_TotalScore_OS * EUU_Mode.EUU_pb_OS_UserData);
																	EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
																	Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
																}
																state = 6;
															}
															else
															{
																Mform.Label2SetText(" [Error] : Fastboot is Failed... ", groupNum);
																Debug_log.Log("[Fastboot] : [userdata.img] : Fail...", DlcWriter);
																Debug_log.Log("", DlcWriter);
																state = 13;
															}
														}
														break;
													case 6:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_Recovery", DlcWriter);
														if (!Mform.ReturnFlagValue_FileFlg("recovery"))
														{
															state = 7;
														}
														else
														{
															Thread.Sleep(600);
															Debug_log.Log("[Fastboot] : [recovery.img] : Beginning", DlcWriter);
															Debug_log.Log("[Fastboot] : [Erase] : [recovery]", DlcWriter);
															str_FastbootArgs = "erase recovery";
															result = FastbootDLImage_Initial(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText("[Info] : erase recovery OK!!", groupNum);
																Debug_log.Log("[Fastboot] : [Erase] : [recovery] : Okay", DlcWriter);
															}
															Thread.Sleep(600);
															str_FastbootArgs = "flash recovery \"" + imageDirectory + "\\recovery.img\"";
															Debug_log.Log("[Fastboot] : [recovery.img] : arg is : " + str_FastbootArgs, DlcWriter);
															Mform.Label2SetText(" [Info] : Fastboot, flash recovery.img...", groupNum);
															result = FastbootDLImage_NewArch03(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText(" [Info] : Fastboot, flash recovery.img OK", groupNum);
																Mform.progressBar_UpdataProcess(++flashedCount, groupNum);
																Mform.Label3SetText(flashedCount.ToString(), groupNum);
																Debug_log.Log("[Fastboot] : [recovery.img] : Okay", DlcWriter);
																Debug_log.Log("", DlcWriter);
																if (EUU_Mode.EUU_Flag_Enable)
																{
																	EUU_Mode.EUU_IMa_ScoreOf_OS += (int)(EUU_Mode.EUU_pb_TotalScore_OS * EUU_Mode.EUU_pb_OS_Recovery);
																	EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
																	Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
																}
																state = 7;
															}
															else
															{
																Mform.Label2SetText(" [Error] : Fastboot is Failed... ", groupNum);
																Debug_log.Log("[Fastboot] : [recovery.img] : Fail...", DlcWriter);
																Debug_log.Log("", DlcWriter);
																state = 13;
															}
														}
														break;
													case 7:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_Splash1", DlcWriter);
														// The splash1 partition is written from
														// initlogo.rle, and only when the initlogo file flag
														// is set.
														if (!Mform.ReturnFlagValue_FileFlg("initlogo"))
														{
															state = 8;
														}
														else
														{
															Thread.Sleep(600);
															Debug_log.Log("[Fastboot] : [splash1.img] : Beginning", DlcWriter);
															Debug_log.Log("[Fastboot] : [Erase] : [splash1]", DlcWriter);
															str_FastbootArgs = "erase splash1";
															result = FastbootDLImage_Initial(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText("[Info] : erase splash1 OK!!", groupNum);
																Debug_log.Log("[Fastboot] : [Erase] : [splash1] : Okay", DlcWriter);
															}
															Thread.Sleep(600);
															str_FastbootArgs = "flash splash1 \"" + imageDirectory + "\\initlogo.rle\"";
															Debug_log.Log("[Fastboot] : [splash1.img] : arg is : " + str_FastbootArgs, DlcWriter);
															Mform.Label2SetText(" [Info] : Fastboot, flash initlogo.rle...", groupNum);
															result = FastbootDLImage_NewArch03(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText(" [Info] : Fastboot, flash initlogo.rle OK", groupNum);
																Mform.progressBar_UpdataProcess(++flashedCount, groupNum);
																Mform.Label3SetText(flashedCount.ToString(), groupNum);
																Debug_log.Log("[Fastboot] : [initlogo.rle] : Okay", DlcWriter);
																Debug_log.Log("", DlcWriter);
																if (EUU_Mode.EUU_Flag_Enable)
																{
																	EUU_Mode.EUU_IMa_ScoreOf_OS += (int)(EUU_Mode.EUU_pb_TotalScore_OS * EUU_Mode.EUU_pb_OS_Splash1);
																	EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
																	Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
																}
																state = 8;
															}
															else
															{
																Mform.Label2SetText(" [Error] : Fastboot is Failed... ", groupNum);
																Debug_log.Log("[Fastboot] : [initlogo.rle] : Fail...", DlcWriter);
																Debug_log.Log("", DlcWriter);
																state = 13;
															}
														}
														break;
													case 8:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_DevInfo", DlcWriter);
														if (!Mform.Flg_dinfo)
														{
															state = 9;
														}
														else
														{
															Thread.Sleep(600);
															Debug_log.Log("[Fastboot] : [dinfo.bin] : Beginning", DlcWriter);
															Debug_log.Log("[Fastboot] : [Erase] : [dinfo]", DlcWriter);
															str_FastbootArgs = "erase dinfo";
															result = FastbootDLImage_Initial(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText("[Info] : erase dinfo OK!!", groupNum);
																Debug_log.Log("[Fastboot] : [Erase] : [dinfo] : Okay", DlcWriter);
															}
															Thread.Sleep(600);
															// The dinfo image comes from Mform.dinfo_FilePath
															// rather than from the image directory.
															str_FastbootArgs = "flash dinfo \"" + Mform.dinfo_FilePath + "\"";
															Debug_log.Log("[Fastboot] : [dinfo.bin] : arg is : " + str_FastbootArgs, DlcWriter);
															Mform.Label2SetText(" [Info] : Fastboot, flash dinfo.bin...", groupNum);
															result = FastbootDLImage_NewArch03(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText("[Info] : Fastboot, flash devInfo.bin OK", groupNum);
																Mform.progressBar_UpdataProcess(++flashedCount, groupNum);
																Mform.Label3SetText(flashedCount.ToString(), groupNum);
																Debug_log.Log("[Fastboot] : [dinfo.bin] : Okay", DlcWriter);
																Debug_log.Log("", DlcWriter);
																if (EUU_Mode.EUU_Flag_Enable)
																{
																	EUU_Mode.EUU_IMa_ScoreOf_OS += (int)(EUU_Mode.EUU_pb_TotalScore_OS * EUU_Mode.EUU_pb_OS_DevInfo);
																	EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
																	Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
																}
																state = 9;
															}
															else
															{
																Mform.Label2SetText("[Error] : Fastboot is Failed... ", groupNum);
																Debug_log.Log("[Fastboot] : [dinfo.bin] : Fail...", DlcWriter);
																Debug_log.Log("", DlcWriter);
																state = 13;
															}
														}
														break;
													case 9:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_Touch", DlcWriter);
														if (!Mform.ReturnFlagValue_FileFlg("touch"))
														{
															state = 10;
														}
														else
														{
															Thread.Sleep(600);
															Debug_log.Log("[Fastboot] : [touch.bin] : Beginning", DlcWriter);
															// Unlike the other images, touch.bin is flashed
															// without an erase step first.
															str_FastbootArgs = "flash touch \"" + imageDirectory + "\\touch.bin\"";
															Debug_log.Log("[Fastboot] : [touch.bin] : arg is : " + str_FastbootArgs, DlcWriter);
															Mform.Label2SetText("[Info] : Fastboot, flash touch.bin...", groupNum);
															result = FastbootDLImage_NewArch03(str_FastbootArgs);
															if (result == 0)
															{
																Mform.Label2SetText("[Info] : Fastboot, flash touch.bin OK", groupNum);
																Mform.progressBar_UpdataProcess(++flashedCount, groupNum);
																Mform.Label3SetText(flashedCount.ToString(), groupNum);
																Debug_log.Log("[Fastboot] : [touch.bin] : Okay", DlcWriter);
																if (EUU_Mode.EUU_Flag_Enable)
																{
																	EUU_Mode.EUU_IMa_ScoreOf_OS += (int)(EUU_Mode.EUU_pb_TotalScore_OS * EUU_Mode.EUU_pb_OS_Touch);
																	EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
																	Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
																}
																state = 10;
															}
															else
															{
																Mform.Label2SetText("[Error] : Fastboot is Failed... ", groupNum);
																Debug_log.Log("[Fastboot] : [touch.bin] : Fail...", DlcWriter);
																state = 13;
															}
														}
														break;
													case 10:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_GoRecoveryOrOS", DlcWriter);
														// The recovery flags are cleared and the event is
														// reset before the attempt. A failed or skipped
														// attempt then leaves the restore stage on the
														// reboot-and-countdown path.
														Fastboot_State.Fb_Flag_CanGotoRecovery = false;
														Mform.Wait_Fastboot_to_Recovery_Event.Reset();
														Mform.Wait_Flg_Fastboot_to_Recovery_Event = false;
														if (Mform.ReturnFlagValue_FileFlg("recovery"))
														{
															// In user mode 0 a trimmed copy, recovery_real.img,
															// is built from recovery.img. In any other mode the
															// file is copied unchanged, overwriting an older
															// copy.
															if (Mform.TheUserMode == 0)
															{
																int pageMask = 4095;
																int realImageLength;
																using (FileStream input = new FileStream(imageDirectory + "\\recovery.img", FileMode.Open, FileAccess.Read))
																{
																	using (BinaryReader binaryReader = new BinaryReader(input))
																	{
																		// Skipping 20 and then 8 bytes puts the reader at
																		// offset 28. Three little-endian 32-bit sizes are
																		// read at offsets 28, 36 and 44, and the values
																		// between them are skipped.
																		binaryReader.ReadBytes(20);
																		binaryReader.ReadBytes(8);
																		int kernelSize = binaryReader.ReadInt32();
																		binaryReader.ReadInt32();
																		int ramdiskSize = binaryReader.ReadInt32();
																		binaryReader.ReadInt32();
																		int secondSize = binaryReader.ReadInt32();
																		// Each size is rounded up to a 4096-byte page with
																		// (size + 4095) & ~4095, because + binds tighter
																		// than &. One more page is then added. For example,
																		// sizes 5,000,000, 300,000 and 0 give 5,001,216 +
																		// 303,104 + 0 + 4096 = 5,308,416 bytes.
																		realImageLength = (kernelSize + pageMask & ~pageMask) + (ramdiskSize + pageMask & ~pageMask) + (secondSize + pageMask & ~pageMask) + 4096;
																	}
																}
																Thread.Sleep(200);
																using (FileStream input2 = new FileStream(imageDirectory + "\\recovery.img", FileMode.Open, FileAccess.Read))
																{
																	using (BinaryReader binaryReader2 = new BinaryReader(input2))
																	{
																		// The whole file is read into memory before the
																		// trimmed part is written out.
																		byte[] buffer = binaryReader2.ReadBytes((int)binaryReader2.BaseStream.Length);
																		using (FileStream output = new FileStream(imageDirectory + "\\recovery_real.img", FileMode.Create))
																		{
																			BinaryWriter binaryWriter = new BinaryWriter(output);
																			// Copying starts at offset 20, so the first 20 bytes
																			// are dropped. In the new file the three sizes sit
																			// at offsets 8, 16 and 24.
																			binaryWriter.Write(buffer, 20, realImageLength);
																			binaryWriter.Close();
																		}
																		binaryReader2.Close();
																	}
																}
															}
															else
															{
																File.Copy(imageDirectory + "\\recovery.img", imageDirectory + "\\recovery_real.img", true);
															}
															Debug_log.Log("[Fastboot] : [Try goto Recovery Cmd] : Beginning", DlcWriter);
															string kernelCmdLine = "\"console=ttyMSM2,115200n8 androidboot.serialno=recovery lcm_id=2 hw_ver=7\"";
															// fastboot -c sets the kernel command line, and boot
															// loads the given image into RAM and starts it
															// without writing it to flash.
															str_FastbootArgs = "-c " + kernelCmdLine + " boot \"" + imageDirectory + "\\recovery_real.img\"";
															Debug_log.Log("[Fastboot] : [Try goto Recovery Cmd] : arg is : " + str_FastbootArgs, DlcWriter);
															Mform.Label2SetText("[Info] : Fastboot, Try goto Recovery mode now...", groupNum);
															result = FastbootDLImage_NewArch03(str_FastbootArgs);
															// On success the restore stage later waits on
															// Wait_Fastboot_to_Recovery_Event. On failure, or
															// when there is no recovery image, a plain fastboot
															// reboot is used, and the restore stage waits with a
															// countdown instead.
															if (result == 0)
															{
																Mform.Wait_Flg_Fastboot_to_Recovery_Event = true;
																Mform.Label2SetText("[Info] : Can goto Recovery mode!!", groupNum);
																Debug_log.Log("[Fastboot] : Fastboot Can goto Recovery mode !!", DlcWriter);
																Fastboot_State.Fb_Flag_CanGotoRecovery = true;
																state = 11;
															}
															else
															{
																Mform.Label2SetText("[Fastboot] : Can not go into Recovery...", groupNum);
																Debug_log.Log("[Fastboot] : Can not go into Recovery..., Now using Reboot", DlcWriter);
																FastbootReboot();
																Fastboot_State.Fb_Flag_CanGotoRecovery = false;
																state = 11;
															}
														}
														else
														{
															Debug_log.Log("[Warning] : No recovery.img..., Now using Reboot", DlcWriter);
															FastbootReboot();
															Fastboot_State.Fb_Flag_CanGotoRecovery = false;
															state = 11;
														}
														break;
													case 11:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_End", DlcWriter);
														Mform.Label2SetText("[Info] : Fastboot is Successful!!", groupNum);
														Debug_log.Log("[Fastboot] : Success!!!!!", DlcWriter);
														if (EUU_Mode.EUU_Flag_Enable)
														{
															// The OS score is set to its full share once
															// fastboot has succeeded, replacing any partial
															// sums.
															EUU_Mode.EUU_IMa_ScoreOf_OS = EUU_Mode.EUU_pb_TotalScore_OS;
															EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
															Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
														}
														Flg_FastbootMode_Success = true;
														state = 12;
														break;
													case 13:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_Error_ReDo", DlcWriter);
														// A failed attempt is counted, and the machine
														// returns to state 0 after a 12-second pause. State
														// 0 applies the retry limit before it detects the
														// port again.
														errorCount++;
														state = 0;
														Debug_log.Log("[Warning] : Fastboot Re-do now...   TotalErrorTimes is : " + errorCount, DlcWriter);
														if (EUU_Mode.EUU_Flag_Enable)
														{
															EUU_Mode.EUU_IMa_ScoreOf_OS = 0;
															EUU_Mode.EUU_pb_OS_NowBurning_System = false;
														}
														Thread.Sleep(12000);
														break;
													case 14:
														Debug_log.Log("[Fastboot] : In Fastboot_State.Fb_Error_Quit", DlcWriter);
														Debug_log.Log("[Warning] : Fastboot Error_Quit...", DlcWriter);
														Flg_FastbootMode_Success = false;
														break;
													case 12:
														break;
												}
											}
											// Only Flg_FastbootMode_Success, set in state 11,
											// decides the outcome once the loop ends.
											if (!Flg_FastbootMode_Success)
											{
												Mform.Label2SetText(" [Error] : Fastboot is Failed... ", groupNum);
												Debug_log.Log("[Fastboot] : Fail...", DlcWriter);
											}
											else
											{
												Debug_log.Log("-----------------------------------------------------------", DlcWriter);
												Debug_log.Log("----------- [Info] : Updating OS Finished !! --------------", DlcWriter);
												Debug_log.Log("-----------------------------------------------------------", DlcWriter);
												Debug_log.Log("", DlcWriter);
												Debug_log.Log("", DlcWriter);
												if ((!Flg_FastbootMode_Success || !CheckPartitionResult) && !Mform.GetIsDownloadFromAMSS() && !Mform.GetCheckbox_SelectQcnFileManually())
												{
													Debug_log.Log("[Info] : This phone do not need restoration process!!", DlcWriter);
													Flg_RestoreQcn_Success = true;
													if (Flg_FTM_Reset_0x64)
													{
														// When restoration is skipped, the phone is marked
														// for a final reset only if download mode was
														// reached through the port wait.
														Flg_FinalStep_ResetPhone = true;
														Mform.Information_Set_Text("All processes are successful!! \r\nNow, the usb cable can be removed.");
													}
													Debug_log.Log("[Info] : All Processes are succeed. USB Cable can be Removed.", DlcWriter);
												}
												else
												{
													if (CheckPartitionResult)
													{
														Debug_log.Log("[Warning] : Partition table is Different, Need QCN Restoration process !", DlcWriter);
													}
													// Records whether a QCN file is available. The
													// restore goes ahead only if this becomes true
													// below.
													QcnFile_GotAFile = false;
													// With manual selection, or in AMSS mode where this
													// run made no backup, the user picks the file.
													// Otherwise the file named in
													// QcnFile_ForThisTimeRestoration_Filename is used.
													if (Mform.GetCheckbox_SelectQcnFileManually() || Mform.GetIsDownloadFromAMSS())
													{
														Debug_log.Log("[Warning] : OpenFileDialog Window is opened", DlcWriter);
														tmpOpDialog = new OpenFileDialog();
														tmpOpDialog.FileName = "";
														// The dialog lists only .xml files, and
														// RestoreDirectory puts the working directory back
														// after the dialog closes.
														tmpOpDialog.Filter = "Qcn檔(*.xml)|*.xml";
														tmpOpDialog.RestoreDirectory = true;
														if (tmpOpDialog.ShowDialog() == DialogResult.OK)
														{
															QcnFile_PathAndName = tmpOpDialog.FileName;
															Debug_log.Log("[Warning] : A QCN file is selected by user !", DlcWriter);
															Debug_log.Log("[Warning] : Path and Filename is : " + QcnFile_PathAndName, DlcWriter);
															// The directory is everything before the last
															// separator, whichever separator the path uses.
															QcnFile_Directory = Path.GetDirectoryName(QcnFile_PathAndName);
															QcnFile_GotAFile = true;
														}
														else
														{
															// Cancelling leaves QcnFile_GotAFile false, so the
															// restore fails with the No Qcn File message.
															Debug_log.Log("[Warning] : No QCN file is selected by user...", DlcWriter);
														}
													}
													else
													{
														Debug_log.Log("[Warning] : Use Default QCN file for restoration process !", DlcWriter);
														QcnFile_GotAFile = true;
													}
													if (!QcnFile_GotAFile)
													{
														Debug_log.Log("[Warning] : There is No file can be used for restoration...   goto Quit_Process", DlcWriter);
														Mform.Label2SetText("[Error] : No Qcn File selected...", groupNum);
														Thread.Sleep(1600);
														Flg_RestoreQcn_Success = false;
													}
													else
													{
														Mform.Information_Set_Text("Change mode, please wait. \r\n[reboot now]\r\n[Do NOT Remove usb cable");
														if (Fastboot_State.Fb_Flag_CanGotoRecovery)
														{
															// When recovery could be booted, the run waits with
															// no timeout for Mform's signal and then for a
															// further 3 + 25 = 28 seconds before looking for the
															// restore port.
															Mform.Wait_Fastboot_to_Recovery_Event.WaitOne();
															Thread.Sleep(3000);
															Thread.Sleep(25000);
															if (EUU_Mode.EUU_Flag_Enable)
															{
																EUU_Mode.EUU_IMa_ScoreOf_Restore = (int)(EUU_Mode.EUU_pb_TotalScore_Restore * EUU_Mode.EUU_pb_Restore_PreWork);
																EUU_Mode.EUU_IMa_TotalScore = EUU_Mode.EUU_IMa_ScoreOf_Backup + EUU_Mode.EUU_IMa_ScoreOf_AMSS + EUU_Mode.EUU_IMa_ScoreOf_OS + EUU_Mode.EUU_IMa_ScoreOf_Restore;
																Mform.EuuBar_Callback_UpdataProcess_Function(EUU_Mode.EUU_IMa_TotalScore);
															}
														}
														else
														{
															Debug_log.Log("", DlcWriter);
															Debug_log.Log("", DlcWriter);
															Debug_log.Log("[Info] : Wait USB state to be stable!!  Time setting is : " + Mform.WaitTime_HowMuchTimeToDoRestore, DlcWriter);
															Mform.Information_Set_Text("[Info] : Wait USB state to be stable.");
															// The countdown runs from the configured value down
															// to 0 inclusive, one second per step, so a value of
															// 5 takes six seconds. A "~ " is added each second,
															// and the dots are cleared once they reach 20
															// characters, after ten additions.
															int secondsLeft = Mform.WaitTime_HowMuchTimeToDoRestore;
															string progressDots = "";
															while (secondsLeft >= 0)
															{
																Thread.Sleep(1000);
																progressDots += "~ ";
																Mform.Information_Set_Text("[Info] : Wait USB state to be stable.\r\n" + progressDots + "~" + secondsLeft);
																if (progressDots.Length >= 20)
																{
																	progressDots = "";
																}
																secondsLeft--;
															}
														}
														Debug_log.Log("", DlcWriter);
														Debug_log.Log("", DlcWriter);
														Debug_log.Log("-----------------------------------------------------------", DlcWriter);
														Debug_log.Log("--------------- [Info] : Restore Start !! -----------------", DlcWriter);
														Debug_log.Log("-----------------------------------------------------------", DlcWriter);
														Counter_Time = 0;
														// Up to four waits are made for the FTM port. The
														// fourth failure quits with a message that the phone
														// still needs restoration.
														while (!Flg_Wait_Abort)
														{
															if (!Flg_Wait_Abort)
															{
																bool restorePortFound = WaitPort_GetFtmPort(20, 0, out GetThisDev_QcnPort);
																Counter_Time++;
																if (restorePortFound)
																{
																	Debug_log.Log("[Restore] : Port for Restore is : COM" + GetThisDev_QcnPort, DlcWriter);
																	break;
																}
																if (Counter_Time >= 4)
																{
																	Debug_log.Log("[Error] : No Port was gotten for Restore...   goto Quit_Process now", DlcWriter);
																	Mform.Label2SetText("[Phone Reboot Error] :\r\nTIME OUT, Now, Quit the process. Warning, This Phone NEED QCN Restoration", groupNum);
																	Thread.Sleep(3600);
																	Flg_RestoreQcn_Success = false;
																	quitProcess = true;
																	break;
																}
																continue;
															}
															Flg_RestoreQcn_Success = false;
															break;
														}
														if (!quitProcess)
														{
															if (Flg_Wait_Abort)
															{
																Flg_RestoreQcn_Success = false;
																abortProcess = true;
															}
															else
															{
																Mform.Information_Set_Text("Process : Restore Nv ItemsDo NOT Remove usb cable!!");
																// The restore repeats the backup chain: connect,
																// check the phone, unlock SPC, enter offline-digital
																// mode. Unlike the backup it does not set the
																// Security_Lock server mark.
																if (GetThisDev_QcnPort != 9999)
																{
																	myConnectHandle = QLIB.ConnectServer(GetThisDev_QcnPort);
																	QLIB.ConfigureTimeOut(myConnectHandle, 2, 15000);
																	QLIB.ConfigureTimeOut(myConnectHandle, 1, 15000);
																	if (QLIB.IsPhoneConnected(myConnectHandle) == 1)
																	{
																		Debug_log.Log("[Restore] : Pass IsPhoneConnected()", DlcWriter);
																		if (UnLockSpc(myConnectHandle))
																		{
																			Debug_log.Log("[Restore] : Pass UnLockSpc()", DlcWriter);
																			Mform.Label2SetText("[Info] : UnLock SPC ~ Pass!", groupNum);
																			if (EnterIntoOfflineDigital(myConnectHandle))
																			{
																				Debug_log.Log("[Restore] : Pass EnterIntoOfflineDigital()", DlcWriter);
																				Mform.Label2SetText("[Info] : Offline-Digital mode ~ Pass!", groupNum);
																				string qcnFile;
																				if (Mform.GetCheckbox_SelectQcnFileManually() || Mform.GetIsDownloadFromAMSS())
																				{
																					qcnFile = QcnFile_PathAndName;
																					Debug_log.Log("[Restore] : QCN file for restore is : " + qcnFile, DlcWriter);
																				}
																				else
																				{
																					qcnFile = QcnFile_ForThisTimeRestoration_Filename;
																					Debug_log.Log("[Restore] : QCN file for restore is : " + qcnFile, DlcWriter);
																				}
																				// A missing QCN file fails the restore after the
																				// connection has been closed and the NV data
																				// cleared.
																				if (File.Exists(qcnFile))
																				{
																					bool restoreOk = RestoreNvItemProcess(myConnectHandle, qcnFile);
																					if (restoreOk)
																					{
																						Flg_RestoreQcn_Success = true;
																						Debug_log.Log("[Restore] : Restoration Success !!", DlcWriter);
																						// The reset is sent only when the download-port wait
																						// set Flg_FTM_Reset_0x64. Its byte result is only
																						// logged, and the restore counts as successful
																						// either way.
																						if (Flg_FTM_Reset_0x64)
																						{
																							byte resetResult = QLIB.DIAG_CONTROL_F(myConnectHandle, 2);
																							Debug_log.Log("[Restore] : Phone Reset Command was done!   The return value is : " + resetResult, DlcWriter);
																							Flg_FinalStep_ResetPhone = true;
																							QLIB.DisconnectServer(myConnectHandle);
																							QLIB.NV_ClearNVDefinition(myConnectHandle);
																							QLIB.NV_ClearNVValues(myConnectHandle);
																							Thread.Sleep(500);
																							Mform.Label2SetText("[Info] : Phone reset Okay!!", groupNum);
																							Mform.Information_Set_Text("All processes are successful!! \r\nNow, the usb cable can be removed.");
																						}
																						else
																						{
																							// The restore success flag stays true on this path
																							// even though no reset is sent.
																							Debug_log.Log("[Error] : Wrong Reset Command ??!!...  Not 0x64 reset ??", DlcWriter);
																						}
																						Debug_log.Log("-----------------------------------------------------------", DlcWriter);
																						Debug_log.Log("-------------- [Info] : Restore Finished!! ----------------", DlcWriter);
																						Debug_log.Log("-----------------------------------------------------------", DlcWriter);
																						Debug_log.Log("", DlcWriter);
																						Debug_log.Log("", DlcWriter);
																						Debug_log.Log("[Info] : All Processes are succeed. USB Cable can be Removed.", DlcWriter);
																					}
																					else
																					{
																						Debug_log.Log("[Error] : Restoration Failed...  goto Quit_Process now", DlcWriter);
																						QLIB.DisconnectServer(myConnectHandle);
																						Mform.Label2SetText("[Error] : Nv Items Restoration fail...", groupNum);
																						Thread.Sleep(1600);
																						Flg_RestoreQcn_Success = false;
																					}
																				}
																				else
																				{
																					Debug_log.Log("[Error] : QCN file was NOT found...  goto Quit_Process now", DlcWriter);
																					Mform.Label2SetText("[Error] : XML file not found...", groupNum);
																					QLIB.DisconnectServer(myConnectHandle);
																					QLIB.NV_ClearNVDefinition(myConnectHandle);
																					QLIB.NV_ClearNVValues(myConnectHandle);
																					Thread.Sleep(1600);
																					Flg_RestoreQcn_Success = false;
																				}
																			}
																			else
																			{
																				Debug_log.Log("[Error] : Fail... EnterIntoOfflineDigital()  goto Quit_Process now", DlcWriter);
																				QLIB.DisconnectServer(myConnectHandle);
																				Mform.Label2SetText("[Error] : Enter into Offline-Digital mode fail...", groupNum);
																				Thread.Sleep(1600);
																				Flg_RestoreQcn_Success = false;
																			}
																		}
																		else
																		{
																			Debug_log.Log("[Error] : Fail... UnLockSpc()  goto Quit_Process now", DlcWriter);
																			QLIB.DisconnectServer(myConnectHandle);
																			Mform.Label2SetText("[Error] : UnLock SPC fail...", groupNum);
																			Thread.Sleep(1600);
																			Flg_RestoreQcn_Success = false;
																		}
																	}
																	else
																	{
																		Debug_log.Log("[Error] : Fail... IsPhoneConnected()  goto Quit_Process now", DlcWriter);
																		QLIB.DisconnectServer(myConnectHandle);
																		Mform.Label2SetText("[Error] : Server Connection fail...", groupNum);
																		Thread.Sleep(1600);
																		Flg_RestoreQcn_Success = false;
																	}
																}
																else
																{
																	Debug_log.Log("[Error] : Port for Restore is not valid... goto Quit_Process now", DlcWriter);
																	Mform.Label2SetText("[Error] : Do not get the Port for Nv Restoration...", groupNum);
																	Thread.Sleep(1600);
																	Flg_RestoreQcn_Success = false;
																}
															}
														}
													}
												}
											}
										}
									}
									else
									{
										Debug_log.Log("[Error] : No OS images were found...   Updating procedure failed.", DlcWriter);
										Mform.Label2SetText("[Error] : No OS image files.", groupNum);
										Flg_FastbootMode_Success = false;
										Mform.Label2BackColor(Color.Red, groupNum);
										Mform.Information_Set_Text("Now, Quit Process, Updating procedure failed.");
										Thread.Sleep(1600);
									}
								}
							}
						}
					}
				}
			}
			// The relock and the success or failure report run after completion or a stage
			// failure, but not after an abort.
			if (!abortProcess)
			{
				// Relocking happens only when locking is enabled and still needed. A successful
				// OS-to-download switch clears the need-lock flag.
				if (Security_Lock.Security_Lock_Enable && Security_Lock.Flg_Security_NeedDoLock)
				{
					if (!Security_Lock.Flg_NowIsInServer)
					{
						Security_Lock.Command_LockCommunication_OS(GetThisDev_QcnPort);
					}
					else
					{
						// If a QLIB session is still marked open, it is disconnected and its NV
						// data cleared before the lock command goes out over the OS port. The mark
						// is then cleared.
						QLIB.DisconnectServer(myConnectHandle);
						QLIB.NV_ClearNVDefinition(myConnectHandle);
						QLIB.NV_ClearNVValues(myConnectHandle);
						Security_Lock.Command_LockCommunication_OS(GetThisDev_QcnPort);
						Security_Lock.Flg_NowIsInServer_Setting(false);
					}
				}
				// Success needs all four stage flags. In this method Flg_DownloadMode_Success is
				// only ever cleared, never set.
				if (Flg_BackupQcn_Success && Flg_DownloadMode_Success && Flg_FastbootMode_Success && Flg_RestoreQcn_Success)
				{
					// The download-mode serial link is closed through UsbAbort if it is still
					// open.
					if (serialPort1.IsOpen)
					{
						UsbAbort();
					}
					Mform.Label2BackColor(Color.GreenYellow, groupNum);
					// The information text turns green on success, using RGB 0, 168, 0.
					Mform.Information_Set_TextColor(0, 168, 0);
					if (EUU_Mode.EUU_Flag_Enable)
					{
						Mform.EuuShowInfo_Callback_SetText_Function("Process Finished. Now, You can remove USB Cable.");
					}
					Mform.ImportantInformation_Set_Text("Process Finished. Now, You can remove USB Cable.");
					Debug_log.Log("", DlcWriter);
					Debug_log.Log("", DlcWriter);
					Debug_log.Log("[Final] : [In Flg==true] : Debug Log End", DlcWriter);
					if (EUU_Mode.EUU_Flag_Enable)
					{
						string message = "Updating process Success!!";
						string caption = "alririo Download Tool";
						MessageBoxButtons buttons = MessageBoxButtons.OK;
						MessageBoxIcon icon = MessageBoxIcon.Asterisk;
						// The top-most message box is shown only in EUU mode, before the
						// application exits at the end.
						DialogResult dialogResult = TopMostMessageBox.Show(message, caption, buttons, icon);
						do
						{
						}
						while (dialogResult != DialogResult.OK);
					}
				}
				else
				{
					if (serialPort1.IsOpen)
					{
						UsbAbort();
					}
					Mform.Label2BackColor(Color.Red, groupNum);
					Mform.Information_Set_TextColor(255, 0, 0);
					Mform.Information_Set_Text("Process : Quit");
					// The first message is chosen from the backup flag and then from
					// CheckPartitionResult. A failed backup means the phone was never rewritten,
					// so no restore is asked for.
					if (!Flg_BackupQcn_Success)
					{
						if (EUU_Mode.EUU_Flag_Enable)
						{
							Mform.EuuShowInfo_Callback_SetText_Function("Process Finished. Now, You can remove USB Cable.");
						}
						Mform.ImportantInformation_Set_Text("Process Finished. Now, You can remove USB Cable.");
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("[Final] : [In Flg==false] : Debug Log End : Restore Not needed.", DlcWriter);
					}
					else if (CheckPartitionResult)
					{
						if (EUU_Mode.EUU_Flag_Enable)
						{
							Mform.EuuShowInfo_Callback_SetText_Function("Can remove USB Cable. Restoration is needed.");
						}
						Mform.ImportantInformation_Set_Text("Can remove USB Cable. Restoration is needed.");
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("[Final] : [In Flg==false] : Debug Log End : Restore Needed.", DlcWriter);
					}
					else
					{
						if (EUU_Mode.EUU_Flag_Enable)
						{
							Mform.EuuShowInfo_Callback_SetText_Function("Process Finished. Now, You can remove USB Cable.");
						}
						Mform.ImportantInformation_Set_Text("Process Finished. Now, You can remove USB Cable.");
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("[Final] : [In Flg==false] : Debug Log End : Restore Not needed.", DlcWriter);
					}
					// This check runs after the message choice above. When the warning is set, its
					// restore-needed text replaces whatever was shown.
					if (Flg_Warning_NeedRestore)
					{
						if (EUU_Mode.EUU_Flag_Enable)
						{
							Mform.EuuShowInfo_Callback_SetText_Function("Can remove USB Cable. Restoration is needed.");
						}
						Mform.ImportantInformation_Set_Text("Can remove USB Cable. Restoration is needed.");
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("", DlcWriter);
						Debug_log.Log("[Second Check] : [In Flg==false] : This Phone NEED Restoration !!!", DlcWriter);
					}
					if (EUU_Mode.EUU_Flag_Enable)
					{
						string message = "Updating process failed...";
						string caption = "alririo Download Tool Warning";
						MessageBoxButtons buttons = MessageBoxButtons.OK;
						MessageBoxIcon icon = MessageBoxIcon.Hand;
						DialogResult dialogResult = TopMostMessageBox.Show(message, caption, buttons, icon);
						do
						{
						}
						while (dialogResult != DialogResult.OK);
					}
				}
				// The log is closed here, or on the abort path below.
				DlcWriter.Close();
			}
			// This checks Flg_Wait_Abort again rather than abortProcess, so it also runs when the
			// flag was raised after the stages had ended. DlcWriter is checked for null because an
			// abort during the first port wait happens before any log is opened.
			if (Flg_Wait_Abort)
			{
				if (serialPort1.IsOpen)
				{
					UsbAbort();
				}
				Mform.Label2SetText("Waiting for Changing mode --- Abort Now.", groupNum);
				Mform.Label2BackColor(Color.Red, groupNum);
				Mform.Information_Set_TextColor(255, 0, 0);
				Mform.Information_Set_Text("Process : Quit");
				Mform.ImportantInformation_Set_Text("Process Finished. Now, You can remove USB Cable.");
				if (DlcWriter != null)
				{
					DlcWriter.Close();
				}
			}
			// In EUU mode the application ends after every outcome, including an abort.
			if (EUU_Mode.EUU_Flag_Enable)
			{
				Application.Exit();
			}
		}
	}
}
