/*
 * Builds the request payloads that move the phone between modes. Each public method hands
 * MakePacket a fixed byte sequence, and MakePacket runs it through the pkt_buffer calls in order:
 * start, add each byte, finish. Diagnostic-side requests are either CMD_DLOAD_SWITCH, alone or
 * with the argument 0x01, or the four-byte FTM subsystem request 0x4B 0x0B, reset code, 0x00.
 * Download-side requests are single SDLCMD bytes. The caller owns the buffer and sends what it
 * holds, as Security_Lock does.
 */
using System;

namespace AldeZo
{
    /// <summary>
    /// Builds the packets that move the phone between its modes. The diagnostic side (OS / FTM
    /// mode) takes diagnostic commands; the download side takes streaming-download commands.
    /// </summary>
    public static class ChangeMode
    {
        public const byte DIAG_SUBSYS_CMD_F = 0x4B;
        public const byte DIAG_SUBSYS_FTM = 0x0B;
        public const byte FTM_RESET_0x64 = 0x64;
        public const byte FTM_RESET_0x51 = 0x51;
        public const byte DLOAD_SWITCH_OS_DOWNLOAD = 0x01;      // argument of CMD_DLOAD_SWITCH: boot into fastboot

        // ---------------- diagnostic side ----------------
        public static void MakePacket_FTM_To_Download(ref pkt_buffer pkt)
        {
            MakePacket(ref pkt, DownLoadClass.CMD_DLOAD_SWITCH);
        }

        public static void MakePacket_FTM_To_OS_Download_Mode(ref pkt_buffer pkt)
        {
            MakePacket(ref pkt, DownLoadClass.CMD_DLOAD_SWITCH, DLOAD_SWITCH_OS_DOWNLOAD);
        }

        public static void MakePacket_FTM_To_Download_ResetCommand(ref pkt_buffer pkt)
        {
            // Sends 4B 0B 64 00. The 0x51 variant below differs only in its third byte.
            MakePacket(ref pkt, DIAG_SUBSYS_CMD_F, DIAG_SUBSYS_FTM, FTM_RESET_0x64, 0x00);
        }

        public static void MakePacket_FTM_To_Download_ResetCommand_0x51(ref pkt_buffer pkt)
        {
            MakePacket(ref pkt, DIAG_SUBSYS_CMD_F, DIAG_SUBSYS_FTM, FTM_RESET_0x51, 0x00);
        }

        // ---------------- download side ----------------
        public static void MakePacket_Download_To_FTM_Backup(ref pkt_buffer pkt)
        {
            MakePacket(ref pkt, DownLoadClass.SDLCMD_BackupQcn);
        }

        public static void MakePacket_Download_To_FTM_Restore(ref pkt_buffer pkt)
        {
            MakePacket(ref pkt, DownLoadClass.SDLCMD_RestoreQcn);
        }

        public static void MakePacket_Download_To_FTM_ResetCommand(ref pkt_buffer pkt)
        {
            MakePacket(ref pkt, DownLoadClass.SDLCMD_Reset);
        }

        /// <summary>
        /// An empty payload still starts and finishes a packet. Through params, callers can pass
        /// bytes inline or a ready array, as Security_Lock does.
        /// </summary>
        public static void MakePacket(ref pkt_buffer pkt, params byte[] payload)
        {
            pkt.start_building_packet();
            foreach (byte b in payload)
            {
                pkt.add_byte_to_packet(b);
            }
            pkt.finish_building_packet();
        }
    }
}
