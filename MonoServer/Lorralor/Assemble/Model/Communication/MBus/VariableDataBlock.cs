using System;
using System.Buffers.Binary;
using System.Text;

namespace Lorralor.Assemble.Model.Communication.MBus {
    /// <summary>
    /// One data record (EN 13757-3). Numbers are scaled by the decimal exponent of the primary VIF
    /// to Wh, J, m³, kg, W, J/h, m³/h, m³/min, m³/s, kg/h, °C, K or bar.
    /// </summary>
    public class VariableDataBlock {
        private readonly byte[] m_header;
        private readonly int m_vifIndex;
        private readonly byte[] m_data;

        internal VariableDataBlock(byte[] header, int vifIndex, byte[] data) {
            m_header = header;
            m_vifIndex = vifIndex;
            m_data = data;
        }

        /// <summary>
        /// Decoded value: a double, a string for text, null for a record without data.
        /// </summary>
        public object OutputData { get; private set; }

        /// <summary>
        /// Decodes the data by the coding in the DIF; returns "" or what could not be decoded.
        /// </summary>
        public string Parse(bool forceTrace) {
            OutputData = null;
            switch (m_header[0] & 0x0F) {
                case 0x00:
                case 0x08:
                    return "";
                case 0x05:
                    OutputData = Scale(BinaryPrimitives.ReadSingleLittleEndian(m_data));
                    return "";
                case 0x09:
                case 0x0A:
                case 0x0B:
                case 0x0C:
                case 0x0E:
                    return Bcd(forceTrace);
                case 0x0D:
                    if (m_data[0] < 0xC0) {
                        // Text is sent last character first.
                        char[] text = Encoding.ASCII.GetChars(m_data, 1, m_data.Length - 1);
                        Array.Reverse(text);
                        OutputData = new string(text);
                        return "";
                    }
                    return Error("variable length number not decoded", forceTrace);
                default:
                    long value = 0;
                    for (int i = m_data.Length - 1; i >= 0; i--) {
                        value = (value << 8) | m_data[i];
                    }
                    if (m_data.Length < 8 && (m_data[m_data.Length - 1] & 0x80) != 0) {
                        value -= 1L << (8 * m_data.Length);
                    }
                    OutputData = Scale(value);
                    return "";
            }
        }

        // BCD, least significant byte first; 0xF as the top digit marks a negative value.
        private string Bcd(bool forceTrace) {
            long value = 0;
            bool negative = false;
            for (int i = m_data.Length - 1; i >= 0; i--) {
                int hi = m_data[i] >> 4;
                int lo = m_data[i] & 0x0F;
                if (i == m_data.Length - 1 && hi == 0x0F) {
                    negative = true;
                    hi = 0;
                }
                if (hi > 9 || lo > 9) {
                    return Error("BCD error", forceTrace);
                }
                value = value * 100 + hi * 10 + lo;
            }
            OutputData = Scale(negative ? -value : value);
            return "";
        }

        private string Error(string text, bool forceTrace) {
            return text + (forceTrace ? ": " + BitConverter.ToString(m_header) + " / " + BitConverter.ToString(m_data) : "");
        }

        private double Scale(double value) {
            int vif = m_header[m_vifIndex] & 0x7F;
            int n = vif & 0x07;
            int exponent;
            switch (vif >> 3) {
                case 0x00: exponent = n - 3; break; // energy Wh
                case 0x01: exponent = n; break;     // energy J
                case 0x02: exponent = n - 6; break; // volume m³
                case 0x03: exponent = n - 3; break; // mass kg
                case 0x05: exponent = n - 3; break; // power W
                case 0x06: exponent = n; break;     // power J/h
                case 0x07: exponent = n - 6; break; // volume flow m³/h
                case 0x08: exponent = n - 7; break; // volume flow m³/min
                case 0x09: exponent = n - 9; break; // volume flow m³/s
                case 0x0A: exponent = n - 3; break; // mass flow kg/h
                case 0x0B:                          // flow and return temperature °C
                case 0x0C: exponent = (n & 0x03) - 3; break; // temperature difference K, external temperature °C
                case 0x0D: exponent = vif < 0x6C ? (n & 0x03) - 3 : 0; break; // pressure bar
                default: exponent = 0; break;
            }
            return exponent < 0 ? value / Math.Pow(10, -exponent) : value * Math.Pow(10, exponent);
        }
    }
}
