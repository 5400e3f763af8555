/*
 * Holds the fields of one Codesys telegram as plain data; Identity and Index start with fixed
 * defaults and the other fields keep their type defaults until set.
 */
using System;
using Lorralor.Core.Logging;

namespace Lorralor.Assemble.Model.Communication.Codesys
{
    /// <summary>
    ///  Protokoll für Codesys Kommunikation.
    /// </summary>
    public class CTelegram
    {
        public byte[] Identity = new byte[] { 0x00, 0x2d, 0x53, 0x33 };

        public ushort Index = 0x0001;

        public uint ID;

        public ushort SubIndex;

        public ushort Items;

        public ushort Length;

        public ushort Counter;

        public byte Flags;

        public byte Checksum;

        public byte[] Data;
    }
}
