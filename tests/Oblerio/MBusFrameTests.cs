using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Model.Communication.MBus;
using Xunit;

namespace Tests.Oblerio
{
    public class MBusFrameTests
    {
        // 0x68 L L 0x68 C A CI data CS 0x16
        private static byte[] LongFrame(byte address, params byte[] apdu)
        {
            // L counts C, A and the APDU, so a 5-byte APDU gives L = 7. The checksum is the byte
            // sum from C onward, truncated to 8 bits.
            var frame = new List<byte> { 0x68, (byte)(apdu.Length + 2), (byte)(apdu.Length + 2), 0x68, 0x08, address };
            frame.AddRange(apdu);
            frame.Add((byte)frame.Skip(4).Sum(b => b));
            frame.Add(0x16);
            return frame.ToArray();
        }

        private static VariableDataResponse Decode(byte[] frame)
        {
            var lpdu = new LPDU(frame);
            // Parse returns an empty string on success and the error text otherwise.
            Assert.Equal("", lpdu.Parse());
            Assert.Equal(LPDU.MSG_TYPE.LONG_MSG, lpdu.GetMsgType());
            var response = new VariableDataResponse(5);
            response.Parse(lpdu.GetAPDU());
            return response;
        }

        [Fact]
        public void RspUdFramesDecodeToScaledValues()
        {
            var response = Decode(LongFrame(5,
                0x72, 0x78, 0x56, 0x34, 0x12, 0x24, 0x40, 0x01, 0x07, 0x55, 0x00, 0x00, 0x00,
                0x0C, 0x13, 0x45, 0x23, 0x01, 0x00,       // 8 digit BCD volume, 10^-3 m³
                0x04, 0x86, 0x3B, 0xE8, 0x03, 0x00, 0x00, // int32 energy kWh, with VIFE
                0x02, 0x5A, 0xEB, 0xFF,                   // int16 flow temperature, 10^-1 °C
                0x05, 0x2B, 0x00, 0x00, 0xC0, 0x3F,       // real32 power W
                0x0D, 0xFD, 0x11, 0x03, 0x43, 0x42, 0x41, // text, last character first
                0x2F,
                0x1F));                                   // more records follow
            Assert.True(response.ReadMoreDataRecords);
            Assert.Equal("12345678", response.GetMeterIDString());
            Assert.Equal(MBusDeviceType.Water, response.DeviceType);

            // The second frame has no header. Appending its records clears ReadMoreDataRecords.
            response.Append(Decode(LongFrame(5, 0x78, 0x01, 0xFD, 0x1B, 0x02)));
            Assert.False(response.ReadMoreDataRecords);
            VariableDataBlock[] blocks = response.GetVariableDataBlocks();
            Assert.All(blocks, b => Assert.Equal("", b.Parse(false)));
            // Following the comments above: BCD 00012345 × 10^-3 = 12.345, and int16 −21 × 10^-1 =
            // −2.1.
            Assert.Equal(new object[] { 12.345, 1000000.0, -2.1, 1.5, "ABC", 2.0 }, blocks.Select(b => b.OutputData));
        }

        [Fact]
        public void BrokenFramesAndRecordsAreRejected()
        {
            byte[] frame = LongFrame(5, 0x78, 0x0A, 0x13, 0x1A, 0x00);
            var blocks = Decode(frame).GetVariableDataBlocks();
            Assert.StartsWith("BCD error", blocks[0].Parse(true));

            // Raising the checksum byte gives a checksum error and message type NONE. Cutting off
            // the stop byte gives a length error.
            frame[frame.Length - 2]++;
            var bad = new LPDU(frame);
            Assert.Equal("checksum error", bad.Parse());
            Assert.Equal(LPDU.MSG_TYPE.NONE, bad.GetMsgType());
            Assert.Equal("length error", new LPDU(frame.Take(frame.Length - 1).ToArray()).Parse());

            // A lone 0xE5 is a complete frame on its own.
            var ack = new LPDU(new byte[] { 0xE5 });
            Assert.Equal("", ack.Parse());
            Assert.Equal(LPDU.MSG_TYPE.SIMPLE_CHAR, ack.GetMsgType());
            Assert.Equal("checksum error", new LPDU(new byte[] { 0x10, 0x5B, 0x05, 0x61, 0x16 }).Parse());
            // A truncated APDU throws instead of returning an error text.
            Assert.ThrowsAny<System.Exception>(() => new VariableDataResponse(5).Parse(new byte[] { 0x72, 0x01 }));
        }
    }
}
