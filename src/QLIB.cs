/*
 * Declares P/Invoke entry points into QMSL_MSVC10R.dll, each mapped through EntryPoint to the
 * export with the QLIB_ prefix. ConnectServer yields the context handle that every other call
 * takes, and DisconnectServer ends its use. Results come back as a byte, and values the library
 * writes come out through ref parameters or caller-owned arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace AldeZo
{
    /// <summary>
    /// The phone's diagnostic library, QMSL_MSVC10R.dll. Every function is exported as QLIB_name.
    /// Functions that report a result return 1 on success.
    /// </summary>
    public static class QLIB
    {
        private const string QMSL = "QMSL_MSVC10R.dll";

        [DllImport(QMSL, EntryPoint = "QLIB_ConnectServer")]
        public static extern IntPtr ConnectServer(uint iComPort);

        [DllImport(QMSL, EntryPoint = "QLIB_ConfigureTimeOut")]
        public static extern byte ConfigureTimeOut(IntPtr hResourceContext, uint eTimeOutId, uint iNewValue);

        [DllImport(QMSL, EntryPoint = "QLIB_IsPhoneConnected")]
        public static extern byte IsPhoneConnected(IntPtr hResourceContext);

        [DllImport(QMSL, EntryPoint = "QLIB_DisconnectServer")]
        public static extern void DisconnectServer(IntPtr hResourceContext);

        [DllImport(QMSL, EntryPoint = "QLIB_NV_ClearNVDefinition")]
        public static extern byte NV_ClearNVDefinition(IntPtr hResourceContext);

        [DllImport(QMSL, EntryPoint = "QLIB_NV_ClearNVValues")]
        public static extern byte NV_ClearNVValues(IntPtr hResourceContext);

        [DllImport(QMSL, EntryPoint = "QLIB_DIAG_SPC_F")]
        public static extern byte DIAG_SPC_F(IntPtr hResourceContext, byte[] iSPC, ref byte piSPC_Result);

        [DllImport(QMSL, EntryPoint = "QLIB_DIAG_CONTROL_F")]
        public static extern byte DIAG_CONTROL_F(IntPtr hResourceContext, int eMode);

        /// <summary>
        /// A byte[] is pinned for the call, so the item bytes the library writes land in the
        /// caller's array. The array must hold at least iLength bytes.
        /// </summary>
        [DllImport(QMSL, EntryPoint = "QLIB_DIAG_NV_READ_F")]
        public static extern byte DIAG_NV_READ_F(IntPtr hResourceContext, ushort iItemID, byte[] pItemData, int iLength, ref ushort iStatus);

        [DllImport(QMSL, EntryPoint = "QLIB_DIAG_NV_WRITE_F")]
        public static extern byte DIAG_NV_WRITE_F(IntPtr hResourceContext, ushort iItemID, byte[] pItemData, int iLength, ref ushort iStatus);
    }
}
