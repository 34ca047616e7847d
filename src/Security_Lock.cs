/*
 * Sends the FTM security unlock or lock request on a serial port and reports whether the phone
 * answered with a matching frame. The public commands tie the static Flg_Security_NeedDoLock to
 * the outcome: a confirmed unlock sets it, a confirmed lock clears it, and a failure leaves it as
 * it was. Each command opens and closes its own port. If the port is already held open, Open
 * throws and the command returns false.
 */
using System;
using System.IO.Ports;

namespace AldeZo
{
    /// <summary>
    /// Locks and unlocks the phone's diagnostic link in OS mode. A successful unlock makes the
    /// lock at the end of the run due; going to download mode clears that again.
    /// </summary>
    public static class Security_Lock
    {
        public const byte FTM_SECURITY_UNLOCK = 0x70;
        public const byte FTM_SECURITY_LOCK = 0x71;

        public static bool Security_Lock_Enable = true;
        public static bool Flg_Security_NeedDoLock = false;
        public static bool Flg_NowIsInServer = false;

        public static void Flg_Security_NeedDoLock_Setting(bool value)
        {
            Flg_Security_NeedDoLock = value;
        }

        public static void Flg_NowIsInServer_Setting(bool value)
        {
            Flg_NowIsInServer = value;
        }

        public static bool Command_UnlockCommunication_OS(ushort ComPort)
        {
            bool ok = SendSecurityCommand(ComPort, FTM_SECURITY_UNLOCK);
            if (ok) Flg_Security_NeedDoLock_Setting(true);
            return ok;
        }

        public static bool Command_LockCommunication_OS(ushort ComPort)
        {
            bool ok = SendSecurityCommand(ComPort, FTM_SECURITY_LOCK);
            if (ok) Flg_Security_NeedDoLock_Setting(false);
            return ok;
        }

        // Sends the command and waits for the phone to echo it back in one frame.
        private static bool SendSecurityCommand(ushort ComPort, byte Command)
        {
            // The same four bytes as ChangeMode's FTM requests, with 0x70 or 0x71 as the code. The
            // reply must start with them.
            byte[] request = { ChangeMode.DIAG_SUBSYS_CMD_F, ChangeMode.DIAG_SUBSYS_FTM, Command, 0x00 };
            pkt_buffer pkt = new pkt_buffer(16);
            ChangeMode.MakePacket(ref pkt, request);
            try
            {
                using (SerialPort port = new SerialPort("COM" + ComPort, 115200, Parity.None, 8, StopBits.One))
                {
                    // A silent phone makes ReadByte throw TimeoutException after 3 s, which the
                    // catch below turns into false.
                    port.ReadTimeout = 3000;
                    port.WriteTimeout = 3000;
                    port.Open();
                    // Drops bytes already waiting, so the frame read next belongs to this request.
                    port.DiscardInBuffer();
                    port.Write(pkt.buf, 0, pkt.length + 1);
                    byte[] reply = ReadFrame(port);
                    port.Close();
                    // The reply needs at least the four echoed bytes plus two CRC bytes.
                    if (reply.Length < request.Length + 2) return false;
                    // The CRC starts at 0xFFFF over all but the last two bytes and is then
                    // inverted. The trailer holds it low byte first.
                    ushort crc = 0xFFFF;
                    for (int i = 0; i < reply.Length - 2; i++) crc = pkt_buffer.crc16_update(crc, reply[i]);
                    crc = (ushort)~crc;
                    if (reply[reply.Length - 2] != (byte)crc || reply[reply.Length - 1] != (byte)(crc >> 8)) return false;
                    // Only the first four bytes are compared, so a longer reply still passes.
                    for (int i = 0; i < request.Length; i++)
                    {
                        if (reply[i] != request[i]) return false;
                    }
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        // One unescaped frame between two flags, CRC bytes included.
        private static byte[] ReadFrame(SerialPort port)
        {
            System.Collections.Generic.List<byte> frame = new System.Collections.Generic.List<byte>();
            int val;
            // Anything before the first flag is dropped. A flag right after a flag is skipped, so
            // an empty frame is never returned.
            while ((val = port.ReadByte()) != pkt_buffer.ASYNC_HDLC_FLAG) { }
            while (true)
            {
                val = port.ReadByte();
                if (val == pkt_buffer.ASYNC_HDLC_FLAG)
                {
                    if (frame.Count == 0) continue;
                    return frame.ToArray();
                }
                // An escape byte means the next byte was XORed with the mask, so the XOR is undone
                // here.
                if (val == pkt_buffer.ASYNC_HDLC_ESC) val = port.ReadByte() ^ pkt_buffer.ASYNC_HDLC_ESC_MASK;
                frame.Add((byte)val);
            }
        }
    }
}
