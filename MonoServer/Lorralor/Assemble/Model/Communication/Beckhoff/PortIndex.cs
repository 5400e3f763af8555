namespace Lorralor.Assemble.Model.Communication.Beckhoff
{
    /// <summary>
    /// Address of one port value: index group, byte offset from the image start, and for digital
    /// ports the bit position.
    /// </summary>
    public class PortIndex
    {
        /// <summary>
        /// Gruppe: x000_0000_nnnn_110, Z_IndexGroupI_Read, Index Group zum Lesen ..2 oder x8000_0000_nnnn_ngg Index Group zum Schreiben ;;.. 1
        /// </summary>
        public uint IndexGroup;

        /// <summary>
        /// Offset als Zahlenwert angegeben
        /// </summary>
        public int IndexOffset;

        /// <summary>
        /// Set only for digital ports; other ports leave it 0.
        /// </summary>
        public int PinOffset;
    }
}
