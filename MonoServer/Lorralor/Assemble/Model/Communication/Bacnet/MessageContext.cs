namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    /// <summary>
    /// Reassembly state of the BACnet/IP message a sender is in the middle of: the BVLC header
    /// (function, length) and the bytes gathered so far.
    /// </summary>
    public class MessageContext
    {
        public bool Started;
        public long TimeoutTicks;
        public byte[] Header = new byte[3];
        public int HdrPos;
        public int? MsgLen;
        public int MsgPos;
        public byte[] MsgBytes;
    }
}
