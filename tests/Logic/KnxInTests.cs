using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Extensions.KNX;
using Xunit;

namespace Tests.Logic
{
	[Collection("Schema")]
	public class KnxInTests
	{
		[Fact]
		public void DatapointTypeSetsRangeAndAlarmWatchesIt()
		{
			using (TestSchema s = new TestSchema(fb =>
			{
				KNXInPortMfc knx = new KNXInPortMfc(fb, 1);
				fb.AddPort(knx);
				// Set before Start, so the type must come through the schema file.
				knx.ConfigType = (byte)DataPointTypes.DPT5;
			}).Start())
			{
				KNXInPortMfc port = s.Port<KNXInPortMfc>(1);
				// The unsigned 8 bit type survives the schema file.
				Assert.Equal(PortConnectorValueTypes.Number, port.Current.ValueType);
				// 255 is the upper limit of an unsigned 8-bit value.
				Assert.Equal(255.0, port.Current.Max);
				PortConnector alarm = port.FindConnector(ConstMfc.ConIDAlarm);
				PortConnector aMax = port.FindConnector(ConstMfc.ConIDAMax);
				port.Current.SetValueFromPin(30, false, true);
				// 30 is above AMax 25, so the alarm is on.
				aMax.Value = 25;
				Assert.True(TestSchema.WaitFor(() => alarm.Value.HasValue && alarm.Value.Value == alarm.Max, 2000));
				// 30 is below AMax 35, so the alarm is off.
				aMax.Value = 35;
				Assert.True(TestSchema.WaitFor(() => alarm.Value.HasValue && alarm.Value.Value == alarm.Min, 2000));
				// A 14 character string has no range: no alarm.
				port.ConfigType = (byte)DataPointTypes.DPT16;
				Assert.Equal(PortConnectorValueTypes.String, port.Current.ValueType);
				Assert.Equal(NullReasons.NoData, alarm.Value.NullReason);
			}
		}
	}
}
