using System;
using Lorralor.Assemble.Model.BECKHOFF;
using Xunit;

namespace Tests.Drivers7
{
    public class AdsTests
    {
        [Fact]
        public void ManagerReadsAndWritesThePlcImages()
        {
            using (StandInPlc plc = new StandInPlc("127.0.0.2"))
            {
                plc.Images[0xF020] = new byte[] { 1, 2, 3, 4 };
                plc.Images[0xF030] = new byte[4];
                BeckhoffAdsManager ads = BeckhoffAdsRouter.Connect("plc2", "127.0.0.2.1.1", 851);
                byte[] inputs = new byte[4];
                ads.Read(0xF020, 0, inputs);
                ads.Write(0xF030, 1, new byte[] { 9, 8 });
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, inputs);
                Assert.Equal(new byte[] { 0, 9, 8, 0 }, plc.Images[0xF030]);
                Assert.Throws<InvalidOperationException>(() => ads.Read(0x4040, 0, inputs));
                ads.Dispose();
            }
        }
    }
}
