using System;

namespace AldeZo
{
    /// <summary>
    /// One async-HDLC frame: 0x7E, the escaped payload, the escaped CRC-16 (low byte first), 0x7E.
    /// length is the index of the last byte written, so callers send length + 1 bytes.
    /// </summary>
    public class pkt_buffer
    {
        public const byte ASYNC_HDLC_FLAG = 0x7E;
        public const byte ASYNC_HDLC_ESC = 0x7D;
        public const byte ASYNC_HDLC_ESC_MASK = 0x20;

        public byte[] buf;
        public int length = 0;
        private ushort crc = 0xFFFF;

        public pkt_buffer(int size)
        {
            // Room for every byte escaped, the CRC and both flags.
            buf = new byte[size * 2 + 8];
        }

        public void start_building_packet()
        {
            length = 0;
            crc = 0xFFFF;
            buf[0] = ASYNC_HDLC_FLAG;
        }

        public void add_byte_to_packet(byte data)
        {
            crc = crc16_update(crc, data);
            put_escaped(data);
        }

        public void finish_building_packet()
        {
            ushort fcs = (ushort)~crc;
            put_escaped((byte)(fcs & 0xFF));
            put_escaped((byte)(fcs >> 8));
            buf[++length] = ASYNC_HDLC_FLAG;
        }

        private void put_escaped(byte data)
        {
            if (data == ASYNC_HDLC_FLAG || data == ASYNC_HDLC_ESC)
            {
                buf[++length] = ASYNC_HDLC_ESC;
                buf[++length] = (byte)(data ^ ASYNC_HDLC_ESC_MASK);
            }
            else
            {
                buf[++length] = data;
            }
        }

        // CRC-16/CCITT, reflected polynomial 0x8408.
        public static ushort crc16_update(ushort crc, byte data)
        {
            crc ^= data;
            for (int i = 0; i < 8; i++)
            {
                crc = (ushort)(((crc & 1) != 0) ? ((crc >> 1) ^ 0x8408) : (crc >> 1));
            }
            return crc;
        }
    }
}
