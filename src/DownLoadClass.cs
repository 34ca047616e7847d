/*
 * Drives one phone slot, identified by groupNum, through mode changes over serial ports. The
 * constructors load the image folder from a registry subkey and clear the per-slot tables. The
 * Command_ methods build change-mode packets in the shared pkt_ChangeMode buffer and write them to
 * the SerialPort they are given. The WaitPort_ methods poll once a second for a port with a
 * matching USB vendor/product ID pair, fill the NowGet_ tables from what they find, and call the
 * Extract_ methods to pick this device's single port. Progress text goes to the form through
 * Mform.Label2SetText with groupNum, and setting Flg_Wait_Abort ends a wait at the start of its
 * next round.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using System.IO;

namespace AldeZo
{
    public partial class DownLoadClass
    {
        /// <summary>
        /// Win32 CreateFile access, share, creation-disposition and attribute values. The access,
        /// share and attribute masks are bit flags that can be OR-ed together, while CREATE_NEW
        /// through TRUNCATE_EXISTING are exclusive choices numbered 1 to 5.
        /// </summary>
        private const uint GENERIC_READ = 0x80000000;
        private const uint GENERIC_WRITE = 0x40000000;
        private const uint GENERIC_EXECUTE = 0x20000000;
        private const uint GENERIC_ALL = 0x10000000;

        private const uint FILE_SHARE_READ = 0x00000001;
        private const uint FILE_SHARE_WRITE = 0x00000002;
        private const uint FILE_SHARE_DELETE = 0x00000004;

        private const uint CREATE_NEW = 1;
        private const uint CREATE_ALWAYS = 2;
        private const uint OPEN_EXISTING = 3;
        private const uint OPEN_ALWAYS = 4;
        private const uint TRUNCATE_EXISTING = 5;

        private const uint FILE_ATTRIBUTE_READONLY = 0x00000001;
        private const uint FILE_ATTRIBUTE_HIDDEN = 0x00000002;
        private const uint FILE_ATTRIBUTE_SYSTEM = 0x00000004;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
        private const uint FILE_ATTRIBUTE_DEVICE = 0x00000040;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
        private const uint FILE_ATTRIBUTE_TEMPORARY = 0x00000100;
        private const uint FILE_ATTRIBUTE_SPARSE_FILE = 0x00000200;
        private const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x00000400;
        private const uint FILE_ATTRIBUTE_COMPRESSED = 0x00000800;
        private const uint FILE_ATTRIBUTE_OFFLINE = 0x00001000;
        private const uint FILE_ATTRIBUTE_NOT_CONTENT_INDEXED = 0x00002000;
        private const uint FILE_ATTRIBUTE_ENCRYPTED = 0x00004000;

        public const uint FILE_DEVICE_CONTROLLER = 0x00000004;



        /// <summary>
        /// Command codes of the streaming download protocol. Most requests sit at an odd code with
        /// their reply at the next even one (Hello 0x01 to 0x02, Unlock 0x0F to 0x10, Set_ECC 0x21
        /// to 0x22). Error 0x0D and Log 0x0E break that pairing, so a reply code can't be derived
        /// by adding one.
        /// </summary>
        public const byte SDLCMD_Hello = 0x01;
        public const byte SDLCMD_Hello_Response = 0x02;
        public const byte SDLCMD_Read = 0x03;
        public const byte SDLCMD_Read_Data = 0x04;
        public const byte SDLCMD_Simple_Write = 0x05;
        public const byte SDLCMD_Wrote_Okay = 0x06;
        public const byte SDLCMD_Stream_Write = 0x07;
        public const byte SDLCMD_Block_Written = 0x08;
        public const byte SDLCMD_Nop = 0x09;
        public const byte SDLCMD_Nop_Response = 0x0A;
        public const byte SDLCMD_Reset = 0x0B;
        public const byte SDLCMD_Reset_Ack = 0x0C;
        public const byte SDLCMD_Error = 0x0D;
        public const byte SDLCMD_Log = 0x0E;
        public const byte SDLCMD_Unlock = 0x0F;
        public const byte SDLCMD_Unlocked = 0x10;
        public const byte SDLCMD_Power_Off = 0x11;
        public const byte SDLCMD_Powering_Down = 0x12;
        public const byte SDLCMD_Open = 0x13;
        public const byte SDLCMD_Opened = 0x14;
        public const byte SDLCMD_Close = 0x15;
        public const byte SDLCMD_Closed = 0x16;
        public const byte SDLCMD_Security_Mode = 0x17;
        public const byte SDLCMD_Security_Mode_Received = 0x18;
        public const byte SDLCMD_Partition_Table = 0x19;
        public const byte SDLCMD_Partition_Table_Received = 0x1A;
        public const byte SDLCMD_Open_Multi_Image = 0x1B;
        public const byte SDLCMD_Opened_Multi_Image = 0x1C;
        public const byte SDLCMD_BackupQcn = 0x1D;
        public const byte SDLCMD_BackupQcn_Rsp = 0x1E;
        public const byte SDLCMD_RestoreQcn = 0x1F;
        public const byte SDLCMD_RestoreQcn_Rsp = 0x20;
        public const byte SDLCMD_Set_ECC = 0x21;
        public const byte SDLCMD_Set_ECC_Respons = 0x22;

        /// <summary>
        /// Opcodes of the older download protocol, numbered separately from the SDLCMD_ set. Values
        /// 0x01 to 0x13 overlap those codes, so which meaning applies depends on the protocol in
        /// use.
        /// </summary>
        public const byte CMD_WRITE = 0x01;    /* write header to DMSS server */
        public const byte CMD_ACK = 0x02;    /* acknowledge the last received header */
        public const byte CMD_NAK = 0x03;    /* NAK the last received header */
        public const byte CMD_ERASE = 0x04;    /* Erase everything but the Boot Block  */
        public const byte CMD_GO = 0x05;    /* Start execute the flash image */
        public const byte CMD_NOP = 0x06;    /* to synchronizing (PC to HP) */
        public const byte CMD_PREQ = 0x07;    /* request parameter block */
        public const byte CMD_PARAMS = 0x08;    /* Extended ident information (HP to PC) */
        public const byte CMD_DUMP = 0x09;    /* Extended ident information (HP to PC) */
        public const byte CMD_RESET = 0x0A;    /* reset the DMSS soft phone (HP to PC) */
        public const byte CMD_UNLOCK = 0x0B;	/* unlock DMSS soft phone server (PC to HP) */
        public const byte CMD_VERREQ = 0x0C;	/* request version information (PC to HP) */
        public const byte CMD_VERRSP = 0x0D;	/* response with version information (HP to PC) */
        public const byte CMD_PWROFF = 0x0E;	/* power-off DMSS soft phone (PC to HP) */
        public const byte CMD_WRITE_32BIT = 0x0F;    /* write header to DMSS server (support specify write address) */
        public const byte CMD_MEM_DEBUG_QUERY = 0x10;	/* ok to memory debug - used mainly by encrypting app (HP to PC) */
        public const byte CMD_MEM_DEBUG_INFO = 0x11;	/* ok to memory debug - used mainly by encrypting app (HP to PC) */
        public const byte CMD_MEM_READ_REQ = 0x12;	/* request the phone to read some memory - used mainly by monitoring app (PC to HP) */
        public const byte CMD_MEM_READ_RESP = 0x13;	/* response with the requester memory value (HP to PC) */

        public const byte CMD_DLOAD_SWITCH = 0x3A;

        /// <summary>
        /// Windows device-change notification: 537 is 0x219, and the DBT_ values arrive in wParam
        /// of that message to tell arrival, removal and configuration events apart.
        /// </summary>
        public const int WM_DEVICECHANGE = 537;
        public const int DBT_DEVICEARRIVAL = 0x8000;
        public const int DBT_CONFIGCHANGECANCELED = 0x0019;
        public const int DBT_CONFIGCHANGED = 0x0018;
        public const int DBT_CUSTOMEVENT = 0x8006;
        public const int DBT_DEVICEQUERYREMOVE = 0x8001;
        public const int DBT_DEVICEQUERYREMOVEFAILED = 0x8002;
        public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        public const int DBT_DEVICEREMOVEPENDING = 0x8003;
        public const int DBT_DEVICETYPESPECIFIC = 0x8005;
        public const int DBT_DEVNODES_CHANGED = 0x0007;
        public const int DBT_QUERYCHANGECONFIG = 0x0017;
        public const int DBT_USERDEFINED = 0xFFFF;

        /// <summary>
        /// Private window messages: WM_USER + 100 is 0x464 (1124) and WM_USER + 101 is 0x465
        /// (1125). Both lie above WM_USER, so they can't collide with system messages.
        /// </summary>
        public const int WM_USER = 0x400;
        public const int MY_MSG_BEGIN = WM_USER + 100;
        public const int MY_MSG_END   = WM_USER + 101;

        Process CreateProcess = new Process();

        public string Debug_Log_Filename = "";
        public bool Flg_Warning_NeedRestore = false; 
        public bool CheckPartitionResult = true;     // make sure if eMMC need to redownload! 

        private bool Flg_BackupQcn_Success = false;
        private bool Flg_RestoreQcn_Success = false;
        private bool Flg_DownloadMode_Success = false;
        private bool Flg_FastbootMode_Success = false;
        private bool Flg_FinalStep_ResetPhone = false;
        private string QcnFile_ForThisTimeRestoration_Filename = "";
        private byte[] Device_QcnFile_IMEI = new byte[9];
        public int MaxNumber_QcnFile = 6;

        /// <summary>
        /// Checked at the start of every round of the WaitPort_ loops. Once it is true, the loop
        /// breaks and the method returns the success flag it already holds, which is false if no
        /// port was found yet.
        /// </summary>
        public bool Flg_Wait_Abort = false;
        public  ushort GetThisDev_QcnPort;
        private string IMEI_Name = null;
        public string QcnFile_PathAndName = null;
        public string QcnFile_Directory = null;
        private bool QcnFile_GotAFile = false;
        private OpenFileDialog tmpOpDialog;
        private string GetThisDev_DownloadPort = null;
        private int Counter_Time = 0;
        private bool  Flg_Burn_AllImage = true;
        public bool Flg_ProcessNeed_GotoQuitProcess = false;
        private bool Flg_FTM_Reset_0x64 = false;
        
        int groupNum;

        /// <summary>
        /// Single 2048-byte packet buffer shared by every Command_ method. Each MakePacket call
        /// rebuilds it in place, so the bytes written are always those of the latest build.
        /// </summary>
        pkt_buffer pkt_ChangeMode = new pkt_buffer(2048);

        Form1 Mform;

        public bool Connect = false;
        public string ImageFolder = null;

        public IntPtr myConnectHandle = IntPtr.Zero;
        public System.IO.Ports.SerialPort serialPort1 = new System.IO.Ports.SerialPort();

        private string[] HexDataTempSplit = null;
        public bool HexReceive_enable = false;
        public bool HexTransfer_enable = false;
        public bool SDL_Receice_enable = false;
        public bool SDL_Transfer_enable = false;
        public bool Ack_Response = false;
        public bool SDL_enable = false;

        public byte[] HEXFILE_DATA = null;
        public uint HEXFILE_DATA_COUNT = 0;
        public uint DeviceRamStartAddress = 0;
        public bool GetStartAddressOk = false;
        public uint GoStartAddress = 0;

        public byte StreamingDLResponse_CurrentState = 0;

        public int writeaddress_sub = 0;
        public int CurrectSDLWriteAddress = 0;
        public int WriteAddressResponse = 0;
        public int SDL_CheckOverWrite = 0;

        public Thread ReceviceComportThread;
        public Thread HexFileTransferThread;
        public Thread ImageFileTransferThread;
        public Thread StreamingDLReceviceComportThread;
        public Thread ProgramImagePorcessThread;

        public uint IOCTL_IIC_WRITE;
        public uint IOCTL_IIC_READ;
        public uint IOCTL_IIC_SET_CLOCK;
        public uint IOCTL_IIC_GET_CLOCK;

        private string UsbComPort = string.Empty;

        private string BinaryFileFullPath = string.Empty;
        private string BinaryFileCurrentDir = string.Empty;
        private string DecomposeDir = string.Empty;

        public bool Partition_override = false;

        
        /// <summary>
        /// 2048 here equals the capacity given to pkt_ChangeMode.
        /// </summary>
        public int MaxPacketSize= 2048;
        /// <summary>
        /// Async HDLC framing bytes. A frame ends with 0x7E, and a 0x7E or 0x7D inside the data is
        /// sent as 0x7D followed by the byte XOR 0x20. So 0x7E becomes 0x7D 0x5E, and 0x7D becomes
        /// 0x7D 0x5D.
        /// </summary>
        public int ASYNC_HDLC_FLAG = 0x7E;
        public int ASYNC_HDLC_ESC = 0x7D;
        public int ASYNC_HDLC_ESC_MASK = 0x20;


        /// <summary>
        /// Opened by the constructors on a subkey of HKLM\SOFTWARE and kept open for the life of
        /// the object. Its ImageFolder value seeds DLImageFolder and ImageFolder.
        /// </summary>
        public Microsoft.Win32.RegistryKey RegImageConfig = null;
        public string DLImageFolder = null;
        public string GetCurrentDirectory;

        StreamWriter DlcWriter = null;

        #region

        /// <summary>
        /// Records one port number at slot Idx of LastTime_QcnPort. An Idx of 8 or above is refused
        /// with a message box, and nothing is stored.
        /// </summary>
        public void Store_QcnPort(UInt16 PortNum , int Idx){
            if (Idx < 8) LastTime_QcnPort[Idx] = PortNum;                            // write back usb port
            else  MessageBox.Show("exception... in store Qcn port... Index out range!!");
        }  

        /// <summary>
        /// Copies the current scan into the last-time table. The next Extract_QcnPort_ThisDev call
        /// then treats these ports as already known and reports only ports that appear after this
        /// point.
        /// </summary>
        public void Update_LastTime_QcnPort() {
            for (int i = 0; i < 8; i++)  LastTime_QcnPort[i] = NowGet_QcnPort[i];
        }

        /// <summary>
        /// Zero marks an empty slot in both Qcn port tables.
        /// </summary>
        public void Reset_NowGet_QcnPort() {
            for (int i = 0; i < 8; i++) NowGet_QcnPort[i] = 0; 
        }

        public void  Reset_LastTime_QcnPort() {
            for (int i = 0; i < 8; i++) LastTime_QcnPort[i] = 0;
        }

        /// <summary>
        /// Picks this device's port from NowGet_QcnPort, with 9999 meaning none. If the last-time
        /// table holds entries, a port counts as new when it is non-zero and absent from
        /// LastTime_QcnPort, and exactly one new port must exist. Otherwise exactly one non-zero
        /// entry must exist. Example: last {5, 7} and now {5, 7, 9} gives 9; now {5, 7, 9, 11}
        /// gives two new ports, two message boxes and 9999.
        /// </summary>
        public UInt16 Extract_QcnPort_ThisDev() {
            UInt16 Return_Port = 9999;
            int LoopCnt1 , LoopCnt2;
            
            // check if the last time port number is empty
            bool LastTimePort_IsEmpty = true;            
            // Any non-zero slot makes the table non-empty. An all-zero table means no earlier scan
            // was recorded.
            for (LoopCnt1 = 0; LoopCnt1 < 8; LoopCnt1++) if (LastTime_QcnPort[LoopCnt1] != 0) LastTimePort_IsEmpty = false;

            // if lasttime port numer is not empty
            bool FindOutTheNewPort = true;
            int HowManyNew = 0;
            if (!LastTimePort_IsEmpty) {
                for (LoopCnt1 = 0; LoopCnt1 < 8; LoopCnt1++) {
                    // Each slot starts as new if it holds a port. It is set back to not-new when
                    // any non-zero last-time entry matches it, so empty slots never count.
                    FindOutTheNewPort = (NowGet_QcnPort[LoopCnt1] != 0);
                    if (NowGet_QcnPort[LoopCnt1] != 0) {
                        for (LoopCnt2 = 0; LoopCnt2 < 8; LoopCnt2++) {                         // 0x0000 means empty , still not be used
                            if ((LastTime_QcnPort[LoopCnt2] != 0) && (NowGet_QcnPort[LoopCnt1] == LastTime_QcnPort[LoopCnt2]))   // if this time port in last timw port table
                                FindOutTheNewPort = false;
                        }
                    }
                    // Return_Port keeps the last new port seen, which only matters when the count
                    // ends at exactly one.
                    if (FindOutTheNewPort) {
                        HowManyNew++;
                        Return_Port = NowGet_QcnPort[LoopCnt1];
                    }
                }

                // Zero new ports (the device is not yet visible) and several new ports both fall
                // back to 9999 after two message boxes.
                if (HowManyNew != 1) {
                    MessageBox.Show("exception... in extracting usb Qcn port... new items is not 1 ??!!");
                    MessageBox.Show("HowManyNew" + HowManyNew.ToString());
                    Return_Port = 9999;
                }
            }

            // if lasttime port number is empty
            else {
                // With no history, the device is identified only if exactly one port is present at
                // all. Zero or several ports show a message and leave 9999.
                int DevCount = 0 ;
                for (int i = 0; i < 8; i++)
                    if (NowGet_QcnPort[i] != 0) DevCount++;

                if (DevCount == 1) {
                    for (int i = 0; i < 8; i++)
                        if (NowGet_QcnPort[i] != 0) {
                            Return_Port = NowGet_QcnPort[i];
                            break;
                        }
                }
                else {
                    MessageBox.Show("exception... in extracting usb Qcn port");
                }
            }
            return Return_Port;
        }

        /// <summary>
        /// Null marks an empty slot in the download port tables.
        /// </summary>
        public void  Reset_LastTime_DownloadPort() {
            for (int i = 0; i < 8; i++) LastTime_DownloadPort[i] = null;
        }

        public void Reset_NowGet_DownloadPort() {
            for (int i = 0; i < 8; i++) NowGet_DownloadPort[i] = null;
        }
        
        /// <summary>
        /// Same selection as Extract_QcnPort_ThisDev, but over port name strings, returning null
        /// instead of 9999 when no single port can be picked. The == between strings compares their
        /// text, so "COM5" in both tables counts as the same port.
        /// </summary>
        public string Extract_DownloadPort_ThisDev() {
            string Return_Port = null;
            int LoopCnt1 , LoopCnt2;
            
            // check if the last time port number is empty
            bool LastTimePort_IsEmpty = true;
            for (LoopCnt1 = 0; LoopCnt1 < 8; LoopCnt1++) if (LastTime_DownloadPort[LoopCnt1] != null) LastTimePort_IsEmpty = false;

            bool FindOutTheNewPort = true;
            int HowManyNew = 0;
            if (!LastTimePort_IsEmpty) {
                for (LoopCnt1 = 0; LoopCnt1 < 8; LoopCnt1++) {
                    FindOutTheNewPort = (NowGet_DownloadPort[LoopCnt1] != null);
                    if (NowGet_DownloadPort[LoopCnt1] != null) {
                        for (LoopCnt2 = 0; LoopCnt2 < 8; LoopCnt2++) {
                            if ((LastTime_DownloadPort[LoopCnt2] != null) && (NowGet_DownloadPort[LoopCnt1] == LastTime_DownloadPort[LoopCnt2]))
                                // if this time port in last timw port table
                                FindOutTheNewPort = false;
                        }
                    }

                    if (FindOutTheNewPort) {
                        HowManyNew++;
                        Return_Port = NowGet_DownloadPort[LoopCnt1];
                    }
                }

                // Zero or several new names both end in two message boxes and a null result.
                if (HowManyNew != 1) {
                    MessageBox.Show("exception... in extracting download mode port... new items is not 1 ??!!");
                    MessageBox.Show("HowManyNew" + HowManyNew.ToString());
                    Return_Port = null;
                }
            }

            // if lasttime port number is empty
            else {
                int DevCount = 0 ;
                for (int i = 0; i < 8; i++)
                    if (NowGet_DownloadPort[i] != null) DevCount++;

                if (DevCount == 1) {
                    for (int i = 0; i < 8; i++)
                        if (NowGet_DownloadPort[i] != null) {
                            Return_Port = NowGet_DownloadPort[i];
                            break;
                        }
                }
                else {
                    MessageBox.Show("exception... in extracting download mode port");
                }
            }
            return Return_Port;
        }
        #endregion


        /// <summary>
        /// Builds a worker for one slot with a known COM port name, kept in UsbComPort. Apart from
        /// that, its setup matches the two-argument constructor.
        /// </summary>
        public DownLoadClass(string comport, int CgroupNum, Form1 fm) {//This is a construction, it corresponds to a c++ construction, conatins the same name of the class, also can use parameters

            Debug_Log_Filename = "";            
            Flg_Warning_NeedRestore = false;
            CheckPartitionResult = true;
            Flg_Wait_Abort = false;
            GetCurrentDirectory = Directory.GetCurrentDirectory();

            UsbComPort = comport;
            groupNum = CgroupNum;
            Mform = fm;
            // The base key is opened for writing under HKLM, which needs write rights there.
            // CreateSubKey opens the subkey if it exists and creates it otherwise.
            string regKeyPath = @"SOFTWARE\";//Read path to gather images folder

            // Only the SOFTWARE handle is disposed here. The subkey handle in RegImageConfig stays
            // open for later reads and writes.
            using (Microsoft.Win32.RegistryKey SoftwareKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regKeyPath)) {
                RegImageConfig = SoftwareKey.CreateSubKey("AlririoDLToolsConfig");
            }
            // On first run the value is created as an empty string, and DLImageFolder and
            // ImageFolder stay null. On later runs they take the stored text, which can itself be
            // empty.
            if (RegImageConfig.GetValue("ImageFolder", null) is null) {
                RegImageConfig.SetValue("ImageFolder", "", Microsoft.Win32.RegistryValueKind.String);
            }
            else {
                DLImageFolder = RegImageConfig.GetValue("ImageFolder").ToString();
                ImageFolder = DLImageFolder;
            }

            // Clears the eight serial-number slots of the current and last-time tables, so device
            // matching starts from nothing.
            for (int LoopCnt = 0; LoopCnt < 8; LoopCnt++) {
                Record_SN[LoopCnt] = null;
                LastTime_SNTable[LoopCnt] = null;
            }

            Flg_BackupQcn_Success = false;
            Flg_RestoreQcn_Success = false;
            Flg_DownloadMode_Success = false;
            Flg_FastbootMode_Success = false;
            Flg_FinalStep_ResetPhone = false;

            // With zeros in both Qcn port tables, the next Extract_QcnPort_ThisDev call sees no
            // history and takes its single-port branch.
            for (int LoopCnt = 0; LoopCnt < 8; LoopCnt++) {
                NowGet_QcnPort[LoopCnt] = 0;
                LastTime_QcnPort[LoopCnt] = 0;
            }

            Flg_Burn_AllImage = true;
            Counter_Time = 0;
            QcnFile_PathAndName = null;
            IMEI_Name = null;
            Flg_FTM_Reset_0x64 = false;
        }

        /// <summary>
        /// Builds a worker without a COM port, so UsbComPort stays empty. Before anything else it
        /// sets both Security_Lock flags to false, then runs the same registry and table setup as
        /// the other constructor.
        /// </summary>
        public DownLoadClass(int CgroupNum, Form1 fm) {  // add security setting

            // Force to set not need do lock
            Security_Lock.Flg_Security_NeedDoLock_Setting(false);

            Security_Lock.Flg_NowIsInServer_Setting(false);

            Debug_Log_Filename = "";  
            Flg_Warning_NeedRestore = false;
            CheckPartitionResult = true;
            Flg_Wait_Abort = false;
            GetCurrentDirectory = Directory.GetCurrentDirectory();

            groupNum = CgroupNum;
            Mform = fm;
            string regKeyPath = @"SOFTWARE\";//Registers config

            using (Microsoft.Win32.RegistryKey SoftwareKey = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(regKeyPath)) {
                RegImageConfig = SoftwareKey.CreateSubKey("AlririoDLToolsConfig");
            }
            if (RegImageConfig.GetValue("ImageFolder", null) is null) {
                RegImageConfig.SetValue("ImageFolder", "", Microsoft.Win32.RegistryValueKind.String);
            }
            else {
                //This section just reads the path of the config registry, and stores into a string var (DLImageFolder)
                DLImageFolder = RegImageConfig.GetValue("ImageFolder").ToString();//End part of reading the images folder in the registry
                ImageFolder = DLImageFolder;
            }

            for (int LoopCnt = 0; LoopCnt < 8; LoopCnt++) {
                Record_SN[LoopCnt] = null;
                LastTime_SNTable[LoopCnt] = null;
            }

            Flg_BackupQcn_Success = false;
            Flg_RestoreQcn_Success = false;
            Flg_DownloadMode_Success = false;
            Flg_FastbootMode_Success = false;
            Flg_FinalStep_ResetPhone = false;

            for (int LoopCnt = 0; LoopCnt < 8; LoopCnt++) {
                NowGet_QcnPort[LoopCnt] = 0;
                LastTime_QcnPort[LoopCnt] = 0;
            }

            Flg_Burn_AllImage = true;
            Counter_Time = 0;
            QcnFile_PathAndName = null;
            IMEI_Name = null;
            Flg_FTM_Reset_0x64 = false;
        }

        // manage the change modes (Service FTM to DownloadMode OS and Boot Download mode)
        #region
        public void Command_DownloadGotoFtm_Backup(System.IO.Ports.SerialPort SendPort) {
            // A three-second write timeout makes a stalled port raise an exception after 3000 ms
            // instead of blocking. The catch shows the exception, and the sequence carries on.
            SendPort.WriteTimeout = 3000;
            ChangeMode.MakePacket_Download_To_FTM_Backup(ref pkt_ChangeMode);//Function that make the packet

            try {
                // Every change-mode write sends length + 1 bytes from the start of the buffer. The
                // mode packet goes out twice, 100 ms apart.
                SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));//pass the packet to the phone.
                Thread.Sleep(100);
                SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
                Thread.Sleep(100);
            }
            catch (Exception ex) {
                 // A failed write only shows a message, so the reset command below is still built
                 // and sent.
                 MessageBox.Show(ex.Message);
            }

            SDL_Receice_enable = false;//Disable SDL while changing modes

            // One second passes between the mode packet and the reset packet, and another after
            // the reset, before the method returns.
            Thread.Sleep(1000);

            // Rebuilding the shared buffer here replaces the backup packet, so nothing after this
            // point can resend it.
            ChangeMode.MakePacket_Download_To_FTM_ResetCommand(ref pkt_ChangeMode);

            try {
                SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            }
            catch (Exception ex) {
                 MessageBox.Show(ex.Message);
            }

            Thread.Sleep(1000);
        }

        /// <summary>
        /// Same sequence as the backup method; only the first packet built differs, being the
        /// restore variant.
        /// </summary>
        public void Command_DownloadGotoFtm_Restore(System.IO.Ports.SerialPort SendPort) {
            SendPort.WriteTimeout = 3000;
            ChangeMode.MakePacket_Download_To_FTM_Restore(ref pkt_ChangeMode);

            try {
                SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
                Thread.Sleep(100);
                SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
                Thread.Sleep(100);
            }
            catch (Exception ex) {
                 MessageBox.Show(ex.Message);
            }

            SDL_Receice_enable = false;

            Thread.Sleep(1000);

            ChangeMode.MakePacket_Download_To_FTM_ResetCommand(ref pkt_ChangeMode);

            try {
                SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            }
            catch (Exception ex) {
                 MessageBox.Show(ex.Message);
            }

            Thread.Sleep(1000);
        }

        /// <summary>
        /// Unlike the Download-to-FTM methods, this sets no write timeout and catches no exception.
        /// A failed write leaves the method at once, skips the remaining packets and reaches the
        /// caller.
        /// </summary>
        public void Command_FtmGotoOsMode(System.IO.Ports.SerialPort SendPort) {
            ChangeMode.MakePacket_FTM_To_OS_Download_Mode(ref pkt_ChangeMode);
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            Thread.Sleep(100);
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            Thread.Sleep(100);
            // The reset packet is written twice back to back, with no pause between the copies.
            ChangeMode.MakePacket_FTM_To_Download_ResetCommand(ref pkt_ChangeMode);
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
        }

        /// <summary>
        /// Same two-phase send as Command_FtmGotoOsMode, with the FTM-to-Download packet in place
        /// of the OS download one.
        /// </summary>
        public void Command_FtmGotoDownload(System.IO.Ports.SerialPort SendPort) {
            ChangeMode.MakePacket_FTM_To_Download(ref pkt_ChangeMode);
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            Thread.Sleep(100);
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            Thread.Sleep(100);

            ChangeMode.MakePacket_FTM_To_Download_ResetCommand(ref pkt_ChangeMode);
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
        }

        /// <summary>
        /// Identical to Command_FtmGotoDownload, except that the reset packet comes from the _0x51
        /// builder.
        /// </summary>
        public void Command_FtmGotoDownload_0x51(System.IO.Ports.SerialPort SendPort) {
            ChangeMode.MakePacket_FTM_To_Download(ref pkt_ChangeMode);
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            Thread.Sleep(100);
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            Thread.Sleep(100);

            ChangeMode.MakePacket_FTM_To_Download_ResetCommand_0x51(ref pkt_ChangeMode);
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
            SendPort.Write(pkt_ChangeMode.buf, 0, (pkt_ChangeMode.length+1));
        }
        #endregion

        /// <summary>
        /// Polls once a second for an FTM port under three vendor/product ID pairs, tried in order
        /// each round. It returns true once a pair lists a port, with the chosen port in
        /// ThisDevice_FtmPort; otherwise that stays 9999. With WaitTime 3 the rounds run at counts
        /// 3, 2, 1 and 0, so up to four scans. A final round then shows "wait again ~", sleeps one
        /// more second and returns false.
        /// </summary>
        public bool WaitPort_GetFtmPort (int WaitTime , int TryTimesIs , out UInt16 ThisDevice_FtmPort) {
            ThisDevice_FtmPort = 9999;
            bool Flg_GetSuccessful0x64 = false;
            int WaitTimeIs = WaitTime;
            string Label2Str0 = " [Change mode] : \r\nPlease wait ~";
            string Label2Str = "";
            bool got_port_end = false;

            string[] tmpPort_str = null;
            
            // clear port list , to prepare for geting new port
            Reset_LastTime_QcnPort();
            // Both tables are cleared, so Extract_QcnPort_ThisDev takes its no-history branch: a
            // port is returned only when exactly one was listed.
            Reset_NowGet_QcnPort();

            while (!got_port_end) {
                if (Flg_Wait_Abort) {
                    break;
                }
                if (WaitTimeIs >= 0) {
                    // The sleep comes before the scan, so even a port that is already present is
                    // found only after one second.
                    Thread.Sleep(1000);
                    WaitTimeIs--;
                    Label2Str += ".";
                    Mform.Label2SetText(Label2Str0 + Label2Str,groupNum);

                    // The dots grow by one per round and restart after ten.
                    if (Label2Str.Length >= 10) Label2Str="";

                    if (!got_port_end) {

                        // tmpPort_str lists the matching port names. A length of zero means none
                        // were found, and the next ID pair is tried in the same round.
                        usbcom.get_com_FTM(0x18D1 , 0xD00D , out tmpPort_str);
                        if (tmpPort_str.Length >= 1) {
                            got_port_end = true;
                            
                            string[] tmpPortAndString = null;

                            for (int i = 0 ; i < tmpPort_str.Length;i++) {
                                // Splitting on the letters C, O and M, with empty pieces removed,
                                // turns "COM12" into {"12"}, which parses to 12. A name whose
                                // first remaining piece is not a number makes ushort.Parse throw.
                                tmpPortAndString = tmpPort_str[i].Split(new char []{'C' , 'O' ,'M'},StringSplitOptions.RemoveEmptyEntries);
                                NowGet_QcnPort[i] = ushort.Parse(tmpPortAndString[0]);                               
                            }                            
                            ThisDevice_FtmPort = Extract_QcnPort_ThisDev();
                            // Success here means ports were listed. The chosen port can still be
                            // 9999 when several were listed.
                            Flg_GetSuccessful0x64 = true;
                            Mform.Label2SetText(" [Info] [PID set1]: \r\n The Port for using : " + ThisDevice_FtmPort.ToString(),groupNum);
                        }

                    }

                     if (!got_port_end) {
                        
                        // Same listing and parsing for the second ID pair, reached only when the
                        // first pair found nothing this round.
                        usbcom.get_com_FTM(0x0502 , 0x3202 , out tmpPort_str);
                        if (tmpPort_str.Length >= 1) {
                            got_port_end = true;
                            
                            string[] tmpPortAndString = null;

                            for (int i = 0 ; i < tmpPort_str.Length;i++) {
                                tmpPortAndString = tmpPort_str[i].Split(new char []{'C' , 'O' ,'M'},StringSplitOptions.RemoveEmptyEntries);
                                NowGet_QcnPort[i] = ushort.Parse(tmpPortAndString[0]);                               
                            }                            
                            ThisDevice_FtmPort = Extract_QcnPort_ThisDev();
                            Flg_GetSuccessful0x64 = true;
                            Mform.Label2SetText(" [Info] [PID set1]: \r\n The Port for using : " + ThisDevice_FtmPort.ToString(),groupNum);
                        }

                     }

                     if (!got_port_end) {
                        
                        // Third ID pair, tried only when neither earlier pair listed a port this
                        // round.
                        usbcom.get_com_FTM(0x0502 , 0x3203 , out tmpPort_str);
                        if (tmpPort_str.Length >= 1) {
                            got_port_end = true;
                            
                            string[] tmpPortAndString = null;

                            for (int i = 0 ; i < tmpPort_str.Length;i++) {
                                tmpPortAndString = tmpPort_str[i].Split(new char []{'C' , 'O' ,'M'},StringSplitOptions.RemoveEmptyEntries);
                                NowGet_QcnPort[i] = ushort.Parse(tmpPortAndString[0]);                               
                            }                            
                            ThisDevice_FtmPort = Extract_QcnPort_ThisDev();
                            Flg_GetSuccessful0x64 = true;
                            Mform.Label2SetText(" [Info] [PID set1]: \r\n The Port for using : " + ThisDevice_FtmPort.ToString(),groupNum);
                        }
                    }

                } 

                else {
                    // Reached once the countdown drops below zero. It ends the loop with false.
                    Mform.Label2SetText("wait again ~",groupNum);
                    Thread.Sleep(1000);
                    got_port_end = true;
                    Flg_GetSuccessful0x64 = false;
                }
            }

            return Flg_GetSuccessful0x64;
        }

        /// <summary>
        /// Polls once a second for an OS download port under two ID pairs, clearing the Qcn tables
        /// each round. The result comes only from the bool that usbcom.get_com_OSDownload returns,
        /// and ThisDevice_FtmPort stays 9999.
        /// </summary>
        public bool WaitPort_GetOSDownloadPort(int WaitTime, int TryTimesIs, out UInt16 ThisDevice_FtmPort) {//Here's the OS getting port.
            ThisDevice_FtmPort = 9999;

            bool Flg_FoundSupportPort = false;

            int WaitTimeIs = WaitTime;
            string Label2Str0 = "[Change to OS Download mode] : \r\nwait";
            string Label2Str = "";
            bool got_port_end = false;

            while (!got_port_end) {
                if (Flg_Wait_Abort) {
                    break;
                }
                // Here the scan runs before the one-second sleep, so a port that is already
                // present ends the wait at once. WaitTime 2 allows three scans.
                if (WaitTimeIs >= 0) {
                    Label2Str += "~ ";
                    Mform.Label2SetText(Label2Str0 + Label2Str, groupNum);

                    // Each round adds "~ " (two characters), so the text resets after five tildes.
                    if (Label2Str.Length >= 10) Label2Str = "";

                    // clear port list , to prepare for geting new port
                    Reset_LastTime_QcnPort();
                    Reset_NowGet_QcnPort();

                    if (!got_port_end) {
                        got_port_end = usbcom.get_com_OSDownload(0x18D1, 0xD00D);
                    }

                    if (!got_port_end) {
                        // The second pair is asked only when the first returned false this round.
                        got_port_end = usbcom.get_com_OSDownload(0x0502, 0x3201);
                    }

                    // A true from either pair ends the loop and makes the result true.
                    if (got_port_end) Flg_FoundSupportPort = true;

                    Thread.Sleep(1000);
                    WaitTimeIs--;
                }

                else {
                        Mform.Label2SetText("wait again ~" , groupNum);
                        Thread.Sleep(1000);
                        got_port_end = true;
                        Flg_FoundSupportPort = false;
                }
            }

            return Flg_FoundSupportPort;
        }

        /// <summary>
        /// Polls once a second for a download-mode port under two ID pairs. It stores the listed
        /// names in NowGet_DownloadPort and picks one with Extract_DownloadPort_ThisDev. It returns
        /// true once a port was listed, with the name in ThisDevice_DownloadPort, or false with
        /// null after the countdown. Each round and its outcome are written to the debug log
        /// through DlcWriter.
        /// </summary>
        public bool WaitPort_GetDownloadPort(int WaitTime, int TryTimesIs, out string ThisDevice_DownloadPort) {
            ThisDevice_DownloadPort = null;

            bool Flg_FoundSupportPort = false;

            int WaitTimeIs = WaitTime;
            string Label2Str0 = "[Change to Download mode] : \r\nwait";
            string Label2Str = "";
            bool got_port_end = false;

            string[] DownloadPort_SrtTemp = null;

            while (!got_port_end) {
                // An abort returns the current flag and writes no timeout entry to the log.
                if (Flg_Wait_Abort) {
                    break;
                }
                if (WaitTimeIs >= 0) {
                    Debug_log.Log("[AMSS Port] : WaitTime is : " + WaitTimeIs.ToString(), DlcWriter);
                    Label2Str += "~ ";
                    Mform.Label2SetText(Label2Str0 + Label2Str, groupNum);

                    if (Label2Str.Length >= 10) Label2Str = "";

                    // clear port list , to prepare for geting new port
                    Reset_LastTime_DownloadPort();
                    // Both tables are cleared each round, so Extract_DownloadPort_ThisDev uses its
                    // no-history branch: a single listed name is returned, and several give null.
                    Reset_NowGet_DownloadPort();

                    // case Old Pid and Vid
                    if (!got_port_end) {
                        // The loop ends on the bool returned by get_com_DownloadMode, while the
                        // port bookkeeping below depends only on how many names came back. The two
                        // are separate signals.
                        got_port_end = usbcom.get_com_DownloadMode(0x05C6, 0x9002, out DownloadPort_SrtTemp);
                        if (DownloadPort_SrtTemp.Length >= 1) {
                            Debug_log.Log("[AMSS Port] : Old vid and pid was Found", DlcWriter);
                            for (int i = 0; i < DownloadPort_SrtTemp.Length; i++) {
                                NowGet_DownloadPort[i] = DownloadPort_SrtTemp[i];
                            }                   // store to overall database
                            ThisDevice_DownloadPort = Extract_DownloadPort_ThisDev();
                            Flg_FoundSupportPort = true;
                            Mform.Label2SetText(" [Info] : The Port for Download Mode using : " + ThisDevice_DownloadPort, groupNum);
                            Debug_log.Log("[AMSS Port] : AMSS Port is : " + ThisDevice_DownloadPort, DlcWriter);
                        }
                        else {
                            Debug_log.Log("[AMSS Port] : Old vid and pid was NOT Found...", DlcWriter);
                        }
                    }

                    if (!got_port_end) {
                        // The second pair is tried only when the first returned false this round.
                        // Its names overwrite the same NowGet_DownloadPort slots.
                        got_port_end = usbcom.get_com_DownloadMode(0x0502, 0x9002, out DownloadPort_SrtTemp);
                        if (DownloadPort_SrtTemp.Length >= 1) {
                            Debug_log.Log("[AMSS Port] : alririo vid and pid was Found", DlcWriter);
                            for (int i = 0; i < DownloadPort_SrtTemp.Length; i++) {
                                NowGet_DownloadPort[i] = DownloadPort_SrtTemp[i];
                            }                   // store to overall database
                            ThisDevice_DownloadPort = Extract_DownloadPort_ThisDev();
                            Flg_FoundSupportPort = true;
                            Mform.Label2SetText(" [Info] : The Port for Download Mode using : " + ThisDevice_DownloadPort, groupNum);
                            Debug_log.Log("[AMSS Port] : AMSS Port is : " + ThisDevice_DownloadPort, DlcWriter);
                        }
                        else {
                            Debug_log.Log("[AMSS Port] : alririo vid and pid was NOT Found...", DlcWriter);
                        }
                    }

                    Thread.Sleep(1000);
                    WaitTimeIs--;
                }

                else {
                    // Unlike the FTM and OS waits, a timeout here adds no extra sleep or "wait
                    // again" text. It only logs and returns false.
                    got_port_end = true;
                    Flg_FoundSupportPort = false;
                    Debug_log.Log("[AMSS Port] : Re-get AMSS download Port Timeout...", DlcWriter);
                }
            }

            return Flg_FoundSupportPort;
        }
    }
}
