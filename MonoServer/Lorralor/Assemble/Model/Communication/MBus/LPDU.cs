using System;

namespace Lorralor.Assemble.Model.Communication.MBus {
    /// <summary>
    /// M-Bus link layer frame (EN 13757-2): single character 0xE5, short frame
    /// 0x10 C A CS 0x16, or long frame 0x68 L L 0x68 C A CI data CS 0x16. CS is the sum of the
    /// bytes from C on, truncated to 8 bits.
    /// </summary>
    public class LPDU {
        public enum MSG_TYPE { NONE, SIMPLE_CHAR, SHORT_MSG, LONG_MSG }

        public static readonly byte[] STARTZEICHEN = { 0x68, 0x10, 0xE5 };

        private readonly byte[] m_frame;
        private MSG_TYPE m_msgType = MSG_TYPE.NONE;
        private byte[] m_apdu = new byte[0];

        public LPDU(byte[] frame) {
            m_frame = frame ?? new byte[0];
        }

        /// <summary>
        /// Checks the frame; returns "" when it is valid, else what is wrong. The type stays NONE
        /// for a frame that is not valid.
        /// </summary>
        public string Parse() {
            m_msgType = MSG_TYPE.NONE;
            if (m_frame.Length == 1 && m_frame[0] == 0xE5) {
                m_msgType = MSG_TYPE.SIMPLE_CHAR;
                return "";
            }
            if (m_frame.Length == 5 && m_frame[0] == 0x10) {
                if (m_frame[4] != 0x16) {
                    return "stop character missing";
                }
                if (Checksum(1, 2) != m_frame[3]) {
                    return "checksum error";
                }
                m_msgType = MSG_TYPE.SHORT_MSG;
                return "";
            }
            if (m_frame.Length < 9 || m_frame[0] != 0x68 || m_frame[3] != 0x68) {
                return "unknown frame";
            }
            int len = m_frame[1];
            if (m_frame[2] != len || len < 3 || m_frame.Length != len + 6) {
                return "length error";
            }
            if (m_frame[len + 5] != 0x16) {
                return "stop character missing";
            }
            if (Checksum(4, len) != m_frame[len + 4]) {
                return "checksum error";
            }
            m_apdu = new byte[len - 2];
            Array.Copy(m_frame, 6, m_apdu, 0, m_apdu.Length);
            m_msgType = MSG_TYPE.LONG_MSG;
            return "";
        }

        private byte Checksum(int start, int count) {
            int sum = 0;
            for (int i = start; i < start + count; i++) {
                sum += m_frame[i];
            }
            return (byte)sum;
        }

        public MSG_TYPE GetMsgType() {
            return m_msgType;
        }

        /// <summary>
        /// CI field and data of a long frame.
        /// </summary>
        public byte[] GetAPDU() {
            return m_apdu;
        }
    }
}
