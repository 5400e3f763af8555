/*
 * Turns handshake bytes into readable text and writes them to the Trace listeners, for debugging
 * only. LocalDebugOutput and RemoteDebugOutput decode the first byte of a buffer twice: once as a
 * receiver half through its upper bits, and once as a sender half through its lower bits. They
 * then hand the resulting line to MbxOutput. Each method keeps the last buffer it logged and skips
 * a buffer equal to it, so a handshake repeated every cycle is printed once. Nothing is printed
 * until SetDebugOutput(true) is called.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Reflection;

namespace MBX_2_0
{
    class MbxDebugSupporter
    {
        /// <summary>
        /// False by default, so both output methods stay silent until SetDebugOutput turns them on.
        /// </summary>
        private bool m_bDebugOutput;
        /// <summary>
        /// Last buffers logged in each direction; they start empty, so the first non-empty buffer
        /// always differs and is printed.
        /// </summary>
        private byte[] m_lastDebugReadBytes = new byte[0];
        private byte[] m_lastDebugWrittenBytes = new byte[0];
        private string GetHandShakeByteReceiver(byte bval)
        {
            // BitArray indexes bit 0 as the least significant bit, so ba[7] is the top bit (0x80).
            // With it clear, bits 6..4 select the sync response; for example 0x60 gives (0x60 &
            // 0x70) >> 4 = 6, which is ACK_1.
            BitArray ba = new BitArray(new byte[] { bval });
            if (ba[7]) // Data Response
            {
                int toggle = (bval & 0x40) >> 6;
                int channel = (bval & 0x30) >> 4;
                return "Toggle: " + toggle.ToString() + " Channel: " + channel.ToString();
            }
            else // Sync Response
            {
                int response = (bval & 0x70) >> 4;
                string strRes = "";
                switch (response)
                {
                    case 0: strRes = "INVALID"; break;
                    case 1: strRes = "HOLD_ACK"; break;
                    case 2: strRes = "RESET_ACK"; break;
                    case 3: strRes = "PREPARE"; break;
                    case 4: strRes = "ACK_0"; break;
                    case 5: strRes = "NACK_0"; break;
                    case 6: strRes = "ACK_1"; break;
                    case 7: strRes = "NACK_1"; break;
                }
                return "Command: " + strRes;
            }
        }
        private string GetHandShakeByteSender(byte bval, byte data)
        {
            // Bit 3 (0x08) marks a data request, with the toggle in bit 2 and the channel in bits
            // 1..0, so 0x0D reads as toggle 1, channel 1. Otherwise bits 2..0 name the sync
            // request, and for LEN_REQ, MUX_REQ and PRIO_REQ the data byte is appended.
            BitArray ba = new BitArray(new byte[] { bval });
            if (ba[3]) // Data Request
            {
                int toggle = (bval & 0x04) >> 2;
                int channel = bval & 0x03;
                return "Toggle: " + toggle.ToString() + " Channel: " + channel.ToString();
            }
            else // Sync Request
            {
                int request = bval & 0x07;
                string strReq = "";
                switch (request)
                {
                    case 0: strReq = "INVALID"; break;
                    case 1: strReq = "HOLD_REQ"; break;
                    case 2: strReq = "RESET_REQ"; break;
                    case 3: strReq = "ERROR_REQ"; break;
                    case 4: strReq = "LEN_REQ"; strReq += ": " + data.ToString(); break;
                    case 5: strReq = "NO_DATA_REQ"; break;
                    case 6: strReq = "MUX_REQ"; strReq += ": " + data.ToString(); break;
                    case 7: strReq = "PRIO_REQ"; strReq += ": " + data.ToString(); break;
                }
                return "Command: " + strReq;
            }
        }
        /// <summary>
        /// Function to Print debug Messages on the Trace Listeners.
        /// </summary>
        /// <param name="WriteData"></param>
        public void LocalDebugOutput(byte[] WriteData)
        {
            if (m_bDebugOutput && WriteData.Length != 0 && !MbxHelper.ArrayEqual(WriteData, m_lastDebugWrittenBytes))
            {
                string strSender = GetHandShakeByteReceiver(WriteData[0]);
                // A one-byte buffer has no data byte, so 0 is shown for it; the next line replaces
                // this text when a second byte exists.
                string strReceiver = GetHandShakeByteSender(WriteData[0], 0);
                if (WriteData.Length > 1) strReceiver = GetHandShakeByteSender(WriteData[0], WriteData[1]);
                MbxOutput("--> loc. Sender: " + strReceiver + "  || loc. Receiver " + strSender);
                m_lastDebugWrittenBytes = WriteData;
            }
        }
        private void MbxOutput(string strOutString)
        {
            // Handle case in which no Tracelistener has been registered
            // i.e. when dotnetmbx is used stand-alone, no default-registered listeners
            // exist unless registered by user of the dotnetmbx explicitly. This case,
            // create console-out Listener by default
            if (Trace.Listeners.Count == 0)
                Trace.Listeners.AddRange(new TextWriterTraceListener[] { new TextWriterTraceListener(Console.Out) });
            // GetCallingAssembly names the assembly of the method that called MbxOutput, here the
            // one holding these output methods.
            Trace.WriteLine(Assembly.GetCallingAssembly().GetName().Name + ": " + strOutString);
        }
        /// <summary>
        /// Function to Print debug Messages on the Trace Listeners.
        /// </summary>
        /// <param name="ReadData"></param>
        public void RemoteDebugOutput(byte[] ReadData)
        {
            if (m_bDebugOutput && ReadData.Length != 0 && !MbxHelper.ArrayEqual(ReadData, m_lastDebugReadBytes))
            {
                string strHandShakeByteReceiver = "";
                // Without a second byte, 0xff is printed as the data value for requests that carry
                // one.
                if (ReadData.Length > 1)
                    strHandShakeByteReceiver = GetHandShakeByteSender(ReadData[0], ReadData[1]);
                else
                    strHandShakeByteReceiver = GetHandShakeByteSender(ReadData[0], 0xff);
                string strHandSHakeByteSender = GetHandShakeByteReceiver(ReadData[0]);
                MbxOutput("<--rem. Sender: " + strHandShakeByteReceiver + "  || rem. Receiver " + strHandSHakeByteSender);
                m_lastDebugReadBytes = ReadData;
            }
        }
        /// <summary>
        /// Switches the Debug Output on or off
        /// </summary>
        /// <param name="bNewState">New state of the Debug Output</param>
        public void SetDebugOutput(bool bNewState)
        {
            m_bDebugOutput = bNewState;
        }
    }
}
