using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Logic
{
	[Collection("Schema")]
	public class AnomalieTests
	{
		/// <summary>
		/// A Parameter feeds Current through a connection; the alarm follows each new Current.
		/// </summary>
		[Fact]
		public void AlarmFollowsItsFedCurrentAgainstLimit()
		{
			using (TestSchema s = new TestSchema(fb =>
			{
				ParameterPortMfc parameter = new ParameterPortMfc(fb, 1);
				fb.AddPort(parameter);
				AnomaliePortMfc anomalie = new AnomaliePortMfc(fb, 2);
				fb.AddPort(anomalie);
				fb.Schema.Connect(parameter.Current, anomalie.Current);
			}).Start())
			{
				PortConnector fed = s.Port<ParameterPortMfc>(1).Current;
				AnomaliePortMfc port = s.Port<AnomaliePortMfc>(2);
				PortConnector alarm = port.FindConnector((byte)AnomaliePortMfc.AnomaliePortConnectors.Alarm);
				PortConnector limit = port.FindConnector((byte)AnomaliePortMfc.AnomaliePortConnectors.Limit);
				limit.Value = 50;
				fed.Value = 60;
				Assert.True(TestSchema.WaitFor(() => alarm.Value.HasValue && alarm.Value.Value == alarm.Max, 2000));
				// Only the fed Current changes.
				fed.Value = 40;
				Assert.True(TestSchema.WaitFor(() => alarm.Value.HasValue && alarm.Value.Value == alarm.Min, 2000));
				// A limit of 0 counts as unset: the alarm is unknown.
				limit.Value = 0;
				Assert.True(TestSchema.WaitFor(() => alarm.Value.NullReason == NullReasons.UNKNOWN, 2000));
			}
		}
	}
}
