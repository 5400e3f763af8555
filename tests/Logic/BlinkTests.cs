using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Logic
{
	[Collection("Schema")]
	public class BlinkTests
	{
		[Fact]
		public void StepsOfTheSelectedSignalDriveTheColourOutputs()
		{
			// Step 0: red blinking 100 ms on, 100 ms off; step 1: steady green.
			Assert.Equal(string.Empty, LEDSignalManager.AddOrUpdateStepsByName("test-lamp", "0|f|255;0;0;100|0;0;0;100,0|f|0;255;0;300|0;0;0;0") ?? string.Empty);
			// A definition that does not parse leaves the set as it was.
			Assert.NotEmpty(LEDSignalManager.AddOrUpdateStepsByName("test-lamp", "0|f|red"));
			using (TestSchema s = new TestSchema(fb => fb.AddPort(new BlinkPortMfc(fb, 1))).Start())
			{
				BlinkPortMfc port = s.Port<BlinkPortMfc>(1);
				port.LEDStepsName.Value = new DoubleN("test-lamp");
				Assert.True(TestSchema.WaitFor(() => port.OutR.Value.HasValue && port.OutR.Value.Value == 255, 2000));
				// The lamp blinks itself (override bits and period); each on/off cycle counts.
				Assert.True(port.RGBOverride.Value.Value > 0);
				Assert.True(TestSchema.WaitFor(() => port.StepRepeat.Value.HasValue && port.StepRepeat.Value.Value >= 2, 2000));
				port.SignalId.Value = 1;
				Assert.True(TestSchema.WaitFor(() => port.OutG.Value.HasValue && port.OutG.Value.Value == 255, 2000));
				Assert.Equal(0.0, port.OutR.Value.Value);
				// 0x00FF00 as one number, green in the 5-6-5 word.
				Assert.Equal(65280.0, port.Current.Value.Value);
				Assert.Equal((double)ConvertExt.Color2Ushort(System.Drawing.Color.FromArgb(0, 255, 0)), port.Out16.Value.Value);
				// A set name that is not known is put back.
				port.LEDStepsName.Value = new DoubleN("no-such-lamp");
				Assert.True(TestSchema.WaitFor(() => port.LEDStepsName.Value.ToString() == "test-lamp", 2000));
			}
		}
	}
}
