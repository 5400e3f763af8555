using System;
using System.Collections.Generic;

namespace Lorralor.Assemble.Model.Communication.MBus {
    /// <summary>
    /// Application data of an RSP_UD frame (EN 13757-3): CI 0x72 with the long header
    /// (identification number BCD, manufacturer, version, medium, access number, status,
    /// signature), CI 0x7A with the short header (access number, status, signature) or CI 0x78
    /// without header, then the data records (DIF, DIFEs, VIF, VIFEs, data).
    /// </summary>
    public class VariableDataResponse {
        private static readonly int[] DATA_LENGTH = { 0, 1, 2, 3, 4, 4, 6, 8, 0, 1, 2, 3, 4, 0, 6 };
        private readonly List<VariableDataBlock> m_blocks = new List<VariableDataBlock>();
        private byte[] m_id = new byte[0];

        public VariableDataResponse(byte address) {
            Address = address;
        }

        public byte Address { get; }

        public MBusDeviceType DeviceType { get; private set; } = MBusDeviceType.Unknown;

        /// <summary>
        /// The records ended with DIF 0x1F: the meter has another frame to read.
        /// </summary>
        public bool ReadMoreDataRecords { get; private set; }

        /// <summary>
        /// Reads the CI field, header and records; throws on an unknown CI or a truncated record.
        /// </summary>
        public void Parse(byte[] apdu) {
            int pos;
            switch (apdu[0]) {
                case 0x72:
                    m_id = new byte[] { apdu[1], apdu[2], apdu[3], apdu[4] };
                    DeviceType = (MBusDeviceType)apdu[8];
                    pos = 13;
                    break;
                case 0x7A:
                    pos = 5;
                    break;
                case 0x78:
                    pos = 1;
                    break;
                default:
                    throw new NotSupportedException("CI field " + apdu[0].ToString("X2"));
            }
            while (pos < apdu.Length) {
                byte dif = apdu[pos++];
                if (dif == 0x2F) {
                    continue; // idle filler
                }
                if ((dif & 0x0F) == 0x0F) {
                    // 0x0F / 0x1F: manufacturer specific data up to the end of the frame
                    ReadMoreDataRecords = dif == 0x1F;
                    break;
                }
                List<byte> header = new List<byte> { dif };
                byte b = dif;
                while ((b & 0x80) != 0) {
                    b = apdu[pos++];
                    header.Add(b); // DIFE
                }
                int vifIndex = header.Count;
                do {
                    b = apdu[pos++];
                    header.Add(b); // VIF, VIFE
                } while ((b & 0x80) != 0);
                if ((header[vifIndex] & 0x7F) == 0x7C) {
                    pos += apdu[pos] + 1; // plain text unit: length, ASCII
                }
                int len = DATA_LENGTH[dif & 0x0F];
                if ((dif & 0x0F) == 0x0D) {
                    // LVAR ahead of the data stays in the block: text, BCD or binary length
                    byte lvar = apdu[pos];
                    len = 1 + (lvar < 0xC0 ? lvar : lvar < 0xE0 ? lvar & 0x0F : lvar < 0xF0 ? lvar - 0xE0 : 4 * (lvar - 0xEC));
                }
                byte[] data = new byte[len];
                Array.Copy(apdu, pos, data, 0, len);
                pos += len;
                m_blocks.Add(new VariableDataBlock(header.ToArray(), vifIndex, data));
            }
        }

        /// <summary>
        /// Adds the records of a following frame of the same meter.
        /// </summary>
        public void Append(VariableDataResponse next) {
            m_blocks.AddRange(next.m_blocks);
            ReadMoreDataRecords = next.ReadMoreDataRecords;
        }

        public VariableDataBlock[] GetVariableDataBlocks() {
            return m_blocks.ToArray();
        }

        /// <summary>
        /// Identification number as its eight BCD digits; empty without long header.
        /// </summary>
        public string GetMeterIDString() {
            string id = "";
            for (int i = m_id.Length - 1; i >= 0; i--) {
                id += m_id[i].ToString("X2");
            }
            return id;
        }

        public override string ToString() {
            return "Address " + Address + " ID " + GetMeterIDString() + " " + DeviceType + " records " + m_blocks.Count;
        }
    }
}
