using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Logic
{
	[Collection("Schema")]
	public class BalanceTests
	{
		/// <summary>
		/// Adds a client that registers with balancer 1 and takes at most max.
		/// </summary>
		private static void Client(FunctionBlockMfc fb, ushort address, double max)
		{
			BalanceClientPortMfc client = new BalanceClientPortMfc(fb, address);
			fb.AddPort(client);
			client.FindConnector((byte)BalanceClientPortMfc.Connectors.BalancerID).Value = 1;
			client.FindConnector((byte)BalanceClientPortMfc.Connectors.MAX).Value = max;
		}

		[Fact]
		public void MasterSplitsItsSetpointByStateOfCharge()
		{
			using (TestSchema s = new TestSchema(fb =>
			{
				BalanceMasterPortMfc master = new BalanceMasterPortMfc(fb, 1);
				fb.AddPort(master);
				master.FindConnector((byte)BalanceMasterPortMfc.Connectors.BalancerID).Value = 1;
				Client(fb, 2, 6);
				Client(fb, 3, 6);
				Client(fb, 4, 6);
			}).Start())
			{
				BalanceMasterPortMfc master = s.Port<BalanceMasterPortMfc>(1);
				BalanceClientPortMfc low = s.Port<BalanceClientPortMfc>(2);
				BalanceClientPortMfc high = s.Port<BalanceClientPortMfc>(3);
				BalanceClientPortMfc full = s.Port<BalanceClientPortMfc>(4);
				low.FindConnector((byte)BalanceClientPortMfc.Connectors.SOC).Value = 20;
				high.FindConnector((byte)BalanceClientPortMfc.Connectors.SOC).Value = 60;
				// A full storage takes nothing.
				full.FindConnector((byte)BalanceClientPortMfc.Connectors.SOC).Value = 100;
				// Gives the three SOC values time to arrive before the setpoint is split.
				System.Threading.Thread.Sleep(100);
				master.Current.Value = 10;
				// The lowest SOC is served first up to its MAX, the rest goes to the next.
				Assert.True(TestSchema.WaitFor(() => low.Power == 6 && high.Power == 4, 2000), low.Power + " " + high.Power);
				Assert.Equal(0.0, full.Power);
				// The full storage still counts as registered.
				Assert.Equal(3.0, master.FindConnector((byte)BalanceMasterPortMfc.Connectors.Registered).Value.Value);
			}
		}
	}
}
