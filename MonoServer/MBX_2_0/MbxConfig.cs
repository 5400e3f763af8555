namespace MBX_2_0
{
    /// <summary>
    /// Mailbox settings the sync handshake settles on: number of priorities, mux channels per
    /// priority and window size in bytes (handshake byte included).
    /// </summary>
    public class MbxConfig
    {
        public MbxConfig(byte byPrio, byte byMux, byte byWindowSize)
        {
            Prio = byPrio;
            Mux = byMux;
            WindowSize = byWindowSize;
        }

        public byte Prio { get; }
        public byte Mux { get; }
        public byte WindowSize { get; }
    }
}
