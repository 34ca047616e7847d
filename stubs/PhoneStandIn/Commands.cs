// Stand-in for the phone: what it answers on its serial port in each mode (see stubs/PROTOCOL.md):
// diagnostic commands (OS / FTM and recovery), the DMSS RAM-loader protocol (download mode) and
// the streaming download protocol (after GO). Each handler gets one request payload and returns
// the reply payload (null: no reply); the port frames it and sends it ~5 ms later.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PhoneStandIn
{
    public sealed partial class Phone
    {
        // ---------------------------------------------------------------- diagnostic mode
        static readonly ushort[] HeldNvItems = { 550, 10, 441, 453, 946, 1192 };   // 4678, 6828 absent
        const string Imei = "490154203237518";                                     // Luhn-valid
        readonly SortedDictionary<ushort, byte[]> nv = new SortedDictionary<ushort, byte[]>();
        bool locked = true;
        Mode nextResetTarget;           // set by [0x3A] / [0x3A 0x01]

        void InitNv()
        {
            nv.Clear();
            foreach (ushort item in HeldNvItems)
            {
                byte[] data = new byte[128];
                if (item == 550)
                {
                    // IMEI: length 8, first digit in the high nibble of byte 1 (low nibble 0xA),
                    // then two digits a byte, low nibble first.
                    int[] d = Imei.Select(c => c - '0').ToArray();
                    data[0] = 8;
                    data[1] = (byte)((d[0] << 4) | 0xA);
                    for (int i = 1; i < 15; i += 2) data[1 + (i + 1) / 2] = (byte)(d[i] | (d[i + 1] << 4));
                }
                else
                {
                    for (int i = 0; i < data.Length; i++) data[i] = (byte)((item * 31 + i * 7) % 251 + 1);
                }
                StoreNv(item, data);
            }
            Program.Log("store: NV items " + string.Join(", ", nv.Keys) + " (IMEI " + Imei + ")");
        }

        void StoreNv(ushort item, byte[] data)
        {
            nv[item] = data;
            WriteStore("nv_" + item + ".bin", data);
        }

        void ResetDiagState()
        {
            nextResetTarget = Mode.Os;
        }

        byte[] Diag(byte[] p)
        {
            string where = ModeName(mode) + " diag";
            switch (p[0])
            {
                case 0x00:   // DIAG_VERNO_F
                    Program.Log(where + ": version");
                    // This stub always replies with a fixed text, where a real phone reports its
                    // own build strings.
                    return Concat(new byte[] { 0x00 }, Encoding.ASCII.GetBytes("Jan 01 202412:00:00Jan 01 202412:00:00STANDIN1"));
                case 0x41:   // DIAG_SPC_F
                    if (p.Length < 7) break;
                    {
                        // This stub accepts only the code 000000, whereas a real phone compares
                        // the code with the SPC it holds.
                        bool ok = Encoding.ASCII.GetString(p, 1, 6) == "000000";
                        Program.Log(where + ": SPC " + (ok ? "accepted" : "refused"));
                        return new byte[] { 0x41, (byte)(ok ? 1 : 0) };
                    }
                case 0x29:   // DIAG_CONTROL_F
                    if (p.Length < 3) break;
                    {
                        int m = p[1] | (p[2] << 8);
                        Program.Log(where + ": control mode " + m + (m == 1 ? " (offline digital)" : m == 2 ? " (reset)" : ""));
                        if (m == 2) SwitchTo(Mode.Os, 1000, where + " control reset");
                        return new byte[] { 0x29, p[1], p[2] };
                    }
                case 0x26:   // DIAG_NV_READ_F
                case 0x27:   // DIAG_NV_WRITE_F
                    if (p.Length < 3) break;
                    return Nv(where, p);
                case 0x3A:   // mode switch for the next reset
                    nextResetTarget = (p.Length >= 2 && p[1] == 0x01) ? Mode.Fastboot : Mode.Download;
                    Program.Log(where + ": next reset goes to " + ModeName(nextResetTarget));
                    return (byte[])p.Clone();
                case 0x4B:   // FTM subsystem: security lock and reset
                    if (p.Length < 4 || p[1] != 0x0B) break;
                    if (p[2] == 0x70 || p[2] == 0x71)
                    {
                        locked = p[2] == 0x71;
                        WriteStore("lock.txt", locked ? "locked" : "unlocked");
                        Program.Log(where + ": security " + (locked ? "lock" : "unlock"));
                        return new byte[] { p[0], p[1], p[2], p[3] };
                    }
                    if (p[2] == 0x64 || p[2] == 0x51)
                    {
                        SwitchTo(nextResetTarget, 1000, where + string.Format(": reset 0x{0:X2}", p[2]));
                        return new byte[] { p[0], p[1], p[2], p[3] };
                    }
                    break;
            }
            Program.Log(where + string.Format(": bad command 0x{0:X2} ({1} bytes)", p[0], p.Length));
            return Concat(new byte[] { 0x13 }, p);
        }

        // [cmd, item lo, item hi, 128 data, status lo, status hi]
        byte[] Nv(string where, byte[] p)
        {
            ushort item = (ushort)(p[1] | (p[2] << 8));
            byte[] reply = new byte[133];
            reply[0] = p[0];
            reply[1] = p[1];
            reply[2] = p[2];
            byte[] data;
            if (p[0] == 0x27)
            {
                data = new byte[128];
                Array.Copy(p, 3, data, 0, Math.Max(0, Math.Min(128, p.Length - 3)));
                StoreNv(item, data);
                Array.Copy(data, 0, reply, 3, 128);
                Program.Log(where + ": NV write " + item + " -> stored");
            }
            else if (nv.TryGetValue(item, out data))
            {
                Array.Copy(data, 0, reply, 3, 128);
                Program.Log(where + ": NV read " + item + " -> done");
            }
            else
            {
                reply[131] = 5;   // NV_NOTACTIVE_S
                Program.Log(where + ": NV read " + item + " -> not active");
            }
            return reply;
        }

        // ---------------------------------------------------------------- download (DMSS) mode
        readonly SortedDictionary<uint, byte[]> ram = new SortedDictionary<uint, byte[]>();
        bool resetToFtm;                // 0x1D / 0x1F seen: the next reset goes to OS (FTM) mode
        int openImage = -1;             // streaming: image type being written, -1 none
        MemoryStream image;
        byte[] partitionTable;          // kept in the phone's flash across modes

        void ResetDmssState()
        {
            ram.Clear();
            resetToFtm = false;
            openImage = -1;
            image = null;
        }

        byte[] Dmss(byte[] p)
        {
            switch (p[0])
            {
                case 0x0F:   // CMD_WRITE_32BIT [0x0F, addr BE(4), len BE(2), data]
                    if (p.Length < 7) break;
                    {
                        uint addr = BigEndian(p);
                        int len = p[5] << 8 | p[6];
                        if (p.Length < 7 + len)
                        {
                            Program.Log(string.Format("download: write 0x{0:X8} len {1} short ({2} bytes): NAK", addr, len, p.Length));
                            return new byte[] { 0x03, 0x00, 0x03 };   // NAK_INVALID_LEN
                        }
                        byte[] data = new byte[len];
                        Array.Copy(p, 7, data, 0, len);
                        ram[addr] = data;
                        Program.Log(string.Format("download: write 0x{0:X8} len {1}: ACK", addr, len));
                        return new byte[] { 0x02 };
                    }
                case 0x05:   // CMD_GO [0x05, addr BE(4)]
                    if (p.Length < 5) break;
                    {
                        uint addr = BigEndian(p);
                        if (!switching) SaveRam();
                        SwitchTo(Mode.Streaming, 1000, string.Format("download: GO 0x{0:X8}", addr));
                        return new byte[] { 0x02 };
                    }
                case 0x06:   // NOP
                    Program.Log("download: NOP");
                    return new byte[] { 0x02 };
                case 0x1D:
                case 0x1F:
                case 0x0B:
                    return ModeCommand("download", p[0]);
            }
            Program.Log(string.Format("download: unknown command 0x{0:X2}: NAK", p[0]));
            return new byte[] { 0x03, 0x00, 0x05 };   // NAK_INVALID_CMD
        }

        // The RAM loader as one block from the lowest written address (gaps zero).
        void SaveRam()
        {
            if (ram.Count == 0) return;
            uint low = ram.Keys.First();
            long end = ram.Max(kv => (long)kv.Key + kv.Value.Length);
            byte[] all = new byte[end - low];
            foreach (KeyValuePair<uint, byte[]> kv in ram) Array.Copy(kv.Value, 0, all, kv.Key - low, kv.Value.Length);
            string name = string.Format("ram_{0:X8}.bin", low);
            WriteStore(name, all);
            Program.Log("store: " + name + ", " + all.Length + " bytes");
        }

        // 0x1D backup / 0x1F restore: the next reset goes to FTM; 0x0B reset re-enumerates.
        byte[] ModeCommand(string where, byte cmd)
        {
            if (cmd == 0x0B)
            {
                SwitchTo(resetToFtm ? Mode.Os : Mode.Fastboot, 1000, where + ": reset");
                return new byte[] { 0x0C };
            }
            resetToFtm = true;
            Program.Log(where + (cmd == 0x1D ? ": to FTM for backup" : ": to FTM for restore") + ", next reset goes to os");
            return new byte[] { (byte)(cmd + 1) };
        }

        // ---------------------------------------------------------------- streaming download mode
        byte[] Streaming(byte[] p)
        {
            switch (p[0])
            {
                case 0x01:   // hello
                    Program.Log("streaming: hello");
                    return Concat(new byte[] { 0x02 }, Encoding.ASCII.GetBytes("QCOM fast download protocol targ"),
                        new byte[] { 0x03, 0x03, 0x00, 0x04, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x07 },
                        Encoding.ASCII.GetBytes("STANDIN"), new byte[] { 0x01, 0x00, 0x00, 0x00 });
                case 0x15:   // close
                    if (openImage < 0)
                    {
                        Program.Log("streaming: close with no image open: error");
                        return StreamError(0x0C, "No image open");
                    }
                    {
                        string name = string.Format("image_{0:X2}.bin", openImage);
                        WriteStore(name, image.ToArray());
                        Program.Log("streaming: close, store: " + name + ", " + image.Length + " bytes");
                        if (openImage == 0x05)
                        {
                            // New modem firmware starts with an empty NV store; the app restores it.
                            foreach (ushort item in nv.Keys) File.Delete(Path.Combine(StoreDir, "nv_" + item + ".bin"));
                            nv.Clear();
                            Program.Log("store: NV items wiped by the new modem image");
                        }
                        openImage = -1;
                        image = null;
                        return new byte[] { 0x16 };
                    }
                case 0x17:   // security mode
                    if (p.Length < 2) break;
                    Program.Log("streaming: security mode " + p[1]);
                    return new byte[] { 0x18 };
                case 0x19:   // partition table [0x19, override, table...]
                    if (p.Length < 2) break;
                    {
                        byte[] table = new byte[p.Length - 2];
                        Array.Copy(p, 2, table, 0, table.Length);
                        bool same = partitionTable != null && partitionTable.SequenceEqual(table);
                        byte status = (byte)((partitionTable == null || same || p[1] == 1) ? 0 : 1);
                        if (status == 0 && !same)
                        {
                            partitionTable = table;
                            WriteStore("partition.bin", table);
                        }
                        Program.Log("streaming: partition table " + table.Length + " bytes, override " + p[1] + " -> status " + status
                            + (same ? " (same)" : status == 0 ? " (stored)" : " (differs, not stored)"));
                        return new byte[] { 0x1A, status };
                    }
                case 0x1B:   // open multi image [0x1B, type]
                    if (p.Length < 2) break;
                    openImage = p[1];
                    image = new MemoryStream();
                    Program.Log(string.Format("streaming: open image 0x{0:X2}", p[1]));
                    return new byte[] { 0x1C, 0x00 };
                case 0x07:   // stream write [0x07, addr LE(4), data]
                    if (p.Length < 5) break;
                    {
                        uint addr = (uint)(p[1] | p[2] << 8 | p[3] << 16 | p[4] << 24);
                        if (openImage < 0)
                        {
                            Program.Log(string.Format("streaming: write 0x{0:X8} with no image open: error", addr));
                            return StreamError(0x0C, "No image open");
                        }
                        // Data goes into a memory stream at the given offset rather than to flash
                        // as on a real phone. A gap past the current end is zero-filled by
                        // MemoryStream.
                        image.Position = addr;
                        image.Write(p, 5, p.Length - 5);
                        Program.Log(string.Format("streaming: write 0x{0:X8} len {1}", addr, p.Length - 5));
                        return new byte[] { 0x08, p[1], p[2], p[3], p[4] };
                    }
                case 0x1D:
                case 0x1F:
                case 0x0B:
                    return ModeCommand("streaming", p[0]);
            }
            Program.Log(string.Format("streaming: unknown command 0x{0:X2}: error", p[0]));
            return StreamError(0x09, "Invalid command");
        }

        // [0x0D, code LE(4), text]
        static byte[] StreamError(int code, string text)
        {
            return Concat(new byte[] { 0x0D, (byte)code, (byte)(code >> 8), (byte)(code >> 16), (byte)(code >> 24) }, Encoding.ASCII.GetBytes(text));
        }

        // Bytes 1..4 of a request as a big-endian address.
        static uint BigEndian(byte[] p)
        {
            return (uint)(p[1] << 24 | p[2] << 16 | p[3] << 8 | p[4]);
        }

        static byte[] Concat(params byte[][] parts)
        {
            return parts.SelectMany(x => x).ToArray();
        }
    }
}
