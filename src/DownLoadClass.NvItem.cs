/*
 * Copies NV items from the phone into an XML file through the diagnostic library and writes them
 * back later. Backup first reads item 550 and decodes it into the digit string kept in IMEI_Name,
 * which also names the file. It then reads each number listed in NvItemList.txt and stores the 128
 * bytes as hyphen-separated hex. Restore parses that same layout, so the two methods must keep
 * BitConverter's format. Both take the handle from QLIB.ConnectServer, log failures to DlcWriter
 * and return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

namespace AldeZo
{
    public partial class DownLoadClass
    {
        public const ushort NV_UE_IMEI_I = 550;
        /// <summary>
        /// Every read and write moves exactly this many bytes, whatever the item's real size.
        /// </summary>
        public const int NV_ITEM_SIZE = 128;
        public const ushort NV_DONE_S = 0;
        public const ushort NV_NOTACTIVE_S = 5;

        /// <summary>
        /// Reads the IMEI, then every NV item named in NvItemList.txt, into an XML file named after
        /// the IMEI, which the restore of this run uses. Items the phone does not hold are skipped.
        /// </summary>
        public bool BackupNvItemProcess(IntPtr Handle)
        {
            byte[] data = new byte[NV_ITEM_SIZE];
            ushort status = 0;
            // A library failure (a result other than 1) and a phone status other than done both
            // stop the backup before any file is made.
            if (QLIB.DIAG_NV_READ_F(Handle, NV_UE_IMEI_I, data, NV_ITEM_SIZE, ref status) != 1 || status != NV_DONE_S)
            {
                Debug_log.Log("[Backup] : Read IMEI fail...  status is : " + status, DlcWriter);
                return false;
            }
            // Copies the first Device_QcnFile_IMEI.Length bytes, length byte included, which
            // ImeiToString then decodes.
            Array.Copy(data, Device_QcnFile_IMEI, Device_QcnFile_IMEI.Length);
            IMEI_Name = ImeiToString(Device_QcnFile_IMEI);
            Debug_log.Log("[Backup] : IMEI is : " + IMEI_Name, DlcWriter);

            try
            {
                string qcnDirectory = Mform.ExeFile_Directory() + "\\QCN_File";
                Directory.CreateDirectory(qcnDirectory);
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("NvItems");
                root.SetAttribute("IMEI", IMEI_Name);
                doc.AppendChild(root);
                // A missing list file or a bad number throws here and is caught below, so the
                // backup fails and no file is written. Duplicate numbers are read and stored
                // twice.
                foreach (ushort item in ReadNvItemList())
                {
                    // A fresh buffer each time, so an item never carries over bytes from the item
                    // before it.
                    data = new byte[NV_ITEM_SIZE];
                    if (QLIB.DIAG_NV_READ_F(Handle, item, data, NV_ITEM_SIZE, ref status) != 1)
                    {
                        Debug_log.Log("[Backup] : Read Nv item " + item + " fail...", DlcWriter);
                        return false;
                    }
                    // Items the phone does not hold get no element, so the restore leaves them
                    // untouched.
                    if (status == NV_NOTACTIVE_S) continue;
                    if (status != NV_DONE_S)
                    {
                        Debug_log.Log("[Backup] : Read Nv item " + item + " fail...  status is : " + status, DlcWriter);
                        return false;
                    }
                    XmlElement element = doc.CreateElement("NvItem");
                    element.SetAttribute("id", item.ToString());
                    // Gives 128 two-digit hex pairs joined by '-', e.g. 0A-FF-00-..., which
                    // RestoreNvItemProcess splits back.
                    element.InnerText = BitConverter.ToString(data);
                    root.AppendChild(element);
                }
                // The file is named after the IMEI, so a second backup of the same phone replaces
                // the first file.
                QcnFile_ForThisTimeRestoration_Filename = qcnDirectory + "\\" + IMEI_Name + ".xml";
                doc.Save(QcnFile_ForThisTimeRestoration_Filename);
                Debug_log.Log("[Backup] : Qcn file is : " + QcnFile_ForThisTimeRestoration_Filename, DlcWriter);
            }
            catch (Exception ex)
            {
                Debug_log.Log("[Error] : [Backup] : Exception... " + ex.ToString(), DlcWriter);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes every NV item of the XML file back to the phone; any failed write fails it.
        /// </summary>
        public bool RestoreNvItemProcess(IntPtr Handle, string QcnFile)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(QcnFile);
                Debug_log.Log("[Restore] : IMEI of the Qcn file is : " + doc.DocumentElement.GetAttribute("IMEI"), DlcWriter);
                // Items are written in file order. The first failure stops the rest, and items
                // written before it stay written.
                foreach (XmlElement element in doc.DocumentElement.GetElementsByTagName("NvItem"))
                {
                    ushort item = ushort.Parse(element.GetAttribute("id"));
                    string[] hex = element.InnerText.Split('-');
                    byte[] data = new byte[NV_ITEM_SIZE];
                    // Fewer than 128 pairs leave the tail zero, and extra pairs are ignored. A
                    // pair that is not hex makes Convert.ToByte throw, which is caught below.
                    for (int i = 0; i < hex.Length && i < NV_ITEM_SIZE; i++) data[i] = Convert.ToByte(hex[i], 16);
                    ushort status = 0;
                    if (QLIB.DIAG_NV_WRITE_F(Handle, item, data, NV_ITEM_SIZE, ref status) != 1 || status != NV_DONE_S)
                    {
                        Debug_log.Log("[Restore] : Write Nv item " + item + " fail...  status is : " + status, DlcWriter);
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                Debug_log.Log("[Error] : [Restore] : Exception... " + ex.ToString(), DlcWriter);
                return false;
            }
            return true;
        }

        // NvItemList.txt next to the exe: one item number a line, '#' starts a comment.
        private List<ushort> ReadNvItemList()
        {
            List<ushort> items = new List<ushort>();
            foreach (string line in File.ReadAllLines(Mform.ExeFile_Directory() + "\\NvItemList.txt"))
            {
                // E.g. "550  # IMEI" gives 550, and a line holding only a comment or spaces is
                // skipped. A value outside 0..65535 makes ushort.Parse throw.
                string text = line.Split('#')[0].Trim();
                if (text.Length > 0) items.Add(ushort.Parse(text));
            }
            return items;
        }

        // NV 550: byte 0 is the length, then BCD digits low nibble first; the first nibble is 0xA.
        public static string ImeiToString(byte[] imei)
        {
            StringBuilder digits = new StringBuilder();
            // Byte 0 is never read. Byte 1 gives only its high nibble, skipping the 0xA, and every
            // later byte gives low then high. E.g. bytes 08 4A 09 ... give "4", then "9" and "0".
            // A 9-byte array therefore yields 15 digits.
            for (int i = 1; i < imei.Length; i++)
            {
                if (i > 1) digits.Append((char)('0' + (imei[i] & 0x0F)));
                digits.Append((char)('0' + (imei[i] >> 4)));
            }
            return digits.ToString();
        }
    }
}
