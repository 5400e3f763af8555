using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Logic
{
	[Collection("Schema")]
	public class AnomalieTests
	{
		[Fact]
		public void AlarmFollowsCurrentAgainstLimit()
		{
			using (LogicSchema s = new LogicSchema(fb => fb.AddPort(new AnomaliePortMfc(fb, 1))).Start())
			{
				AnomaliePortMfc port = s.Port<AnomaliePortMfc>(1);
				PortConnector alarm = port.FindConnector((byte)AnomaliePortMfc.AnomaliePortConnectors.Alarm);
				PortConnector limit = port.FindConnector((byte)AnomaliePortMfc.AnomaliePortConnectors.Limit);
				port.Current.Value = 60;
				limit.Value = 50;
				Assert.True(LogicSchema.WaitFor(() => alarm.Value.HasValue && alarm.Value.Value == alarm.Max, 2000));
				port.Current.Value = 40;
				limit.Value = 45;
				Assert.True(LogicSchema.WaitFor(() => alarm.Value.HasValue && alarm.Value.Value == alarm.Min, 2000));
				// A limit of 0 counts as unset: the alarm is unknown.
				limit.Value = 0;
				Assert.True(LogicSchema.WaitFor(() => alarm.Value.NullReason == NullReasons.UNKNOWN, 2000));
			}
		}
	}
}
