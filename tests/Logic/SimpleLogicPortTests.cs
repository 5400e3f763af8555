using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Logic
{
	/// <summary>
	/// Logic ports without files or timers of their own, each in a started schema.
	/// </summary>
	[Collection("Schema")]
	public class SimpleLogicPortTests
	{
		/// <summary>
		/// The logic processor takes the connector, not each value: a value set while the last
		/// one still waits replaces it. So each input waits until it is taken.
		/// </summary>
		private static void Feed(PortConnector connector, double value)
		{
			connector.Value = value;
			System.Threading.Thread.Sleep(200);
		}

		private static bool Is(PortConnector connector, double value)
		{
			return TestSchema.WaitFor(() => connector.Value.HasValue && connector.Value.Value == value, 2000);
		}

		[Fact]
		public void EmselPassesTheFirstSelectedInput()
		{
			using (TestSchema s = new TestSchema(fb => fb.AddPort(new EmselPortMfc(fb, 1))).Start())
			{
				EmselPortMfc port = s.Port<EmselPortMfc>(1);
				PortConnector in0 = port.FindConnector((byte)EmselPortMfc.Connectors.MultiInputs);
				PortConnector in1 = port.FindConnector((byte)EmselPortMfc.Connectors.MultiInputs + 1);
				PortConnector sel0 = port.FindConnector((byte)EmselPortMfc.Connectors.MultiSelect);
				PortConnector sel1 = port.FindConnector((byte)EmselPortMfc.Connectors.MultiSelect + 1);
				in0.Value = 10;
				in1.Value = 20;
				sel1.Value = 100;
				Assert.True(Is(port.Current, 20));
				sel0.Value = 100;
				Assert.True(Is(port.Current, 10));
				// An input that is not selected does not reach the output.
				in1.Value = 21;
				in0.Value = 11;
				Assert.True(Is(port.Current, 11));
				sel0.Value = 0;
				Assert.True(Is(port.Current, 21));
				sel1.Value = 0;
				Assert.True(TestSchema.WaitFor(() => port.Current.Value.NullReason == NullReasons.NoValue, 2000));
			}
		}

		[Fact]
		public void DelayKeepsCountMinMaxOfQueuedValues()
		{
			using (TestSchema s = new TestSchema(fb => fb.AddPort(new DelayPortMfc(fb, 1))).Start())
			{
				DelayPortMfc port = s.Port<DelayPortMfc>(1);
				Feed(port.DelayTime, 2);
				Feed(port.Input, 5);
				Assert.True(Is(port.Current, 5));
				Feed(port.Input, 9);
				Assert.True(Is(port.Count, 2));
				Feed(port.Input, 1);
				Assert.True(Is(port.Count, 3));
				// 5 is still shown; the queue holds the three values.
				Assert.Equal(5.0, port.Current.Value.Value);
				Assert.Equal(1.0, port.Min.Value.Value);
				Assert.Equal(9.0, port.Max.Value.Value);
				Assert.True(TestSchema.WaitFor(() => port.Current.Value.Value == 1, 4000));
			}
		}

		/// <summary>
		/// Parameter -> Delay of 2.7 s (taken as 2 s): a value fed right after the start is held
		/// for the delay, and each fed value is queued once.
		/// </summary>
		[Fact]
		public void DelayHoldsAValueFedAtTheStart()
		{
			using (TestSchema s = new TestSchema(fb =>
			{
				ParameterPortMfc parameter = new ParameterPortMfc(fb, 1);
				fb.AddPort(parameter);
				DelayPortMfc delay = new DelayPortMfc(fb, 2);
				fb.AddPort(delay);
				delay.DelayTime.Value = 2.7;
				fb.Schema.Connect(parameter.Current, delay.Input);
			}))
			{
				PortConnector fed = s.Port<ParameterPortMfc>(1).Current;
				DelayPortMfc port = s.Port<DelayPortMfc>(2);
				fed.Value = 5;
				s.Start();
				fed.Value = 7;
				Assert.False(TestSchema.WaitFor(() => port.Current.Value.HasValue && port.Current.Value.Value == 7, 1500));
				Assert.Equal(2.0, port.Count.Value.Value);
				Assert.True(Is(port.Current, 7));
			}
		}

		[Fact]
		public void ParameterIsClampedToItsLimits()
		{
			using (TestSchema s = new TestSchema(fb => fb.AddPort(new ParameterPortMfc(fb, 1))).Start())
			{
				ParameterPortMfc port = s.Port<ParameterPortMfc>(1);
				PortConnector min = port.FindConnector((byte)ParameterPortMfc.Connectors.LimitMin);
				PortConnector max = port.FindConnector((byte)ParameterPortMfc.Connectors.LimitMax);
				port.Current.Value = 15;
				max.Value = 10;
				// The value may be clamped before the port takes the new maximum as its limit.
				Assert.True(Is(port.Current, 10));
				Assert.True(TestSchema.WaitFor(() => port.Current.Max == 10, 2000));
				min.Value = 12;
				Assert.True(Is(port.Current, 12));
			}
		}

		[Fact]
		public void ScaleMapsByValueTableAndNeedsTwoPoints()
		{
			using (TestSchema s = new TestSchema(fb =>
			{
				ScalePortMfc scale = new ScalePortMfc(fb, 1);
				fb.AddPort(scale);
				scale.ScaleList.Create(3);
				scale.ScaleList.Values[1] = new ScaleValue(10, 1);
				scale.ScaleList.Values[2] = new ScaleValue(20, 2);
				scale.ConfigType = (byte)ValueMapTypes.Value;
			}).Start())
			{
				ScalePortMfc port = s.Port<ScalePortMfc>(1);
				port.Input.Value = 15;
				Assert.True(Is(port.Current, 1));
				port.Input.Value = 25;
				Assert.True(Is(port.Current, 2));
				// A table of one point maps nothing.
				port.ScaleList.Create(1);
				port.Input.Value = 5;
				Assert.True(TestSchema.WaitFor(() => port.Current.Value.NullReason == NullReasons.NoInput, 2000));
			}
		}

		[Fact]
		public void SineWithoutItsLimitsGivesNoInput()
		{
			using (TestSchema s = new TestSchema(fb =>
			{
				SinePortMfc sine = new SinePortMfc(fb, 1);
				fb.AddPort(sine);
				sine.TimePeriod.Value = 4;
				sine.MinValue.Value = NullReasons.NoData;
			}).Start())
			{
				SinePortMfc port = s.Port<SinePortMfc>(1);
				Assert.True(TestSchema.WaitFor(() => port.Current.Value.NullReason == NullReasons.NoInput, 3000));
				port.MinValue.Value = 10;
				port.MaxValue.Value = 30;
				// Phase 0 is the middle of the range.
				Assert.True(Is(port.Current, 20));
			}
		}

		[Fact]
		public void SummaryAddsCounterRisesAndGivesTheRate()
		{
			using (TestSchema s = new TestSchema(fb => fb.AddPort(new SummaryPortMfc(fb, 1))).Start())
			{
				SummaryPortMfc port = s.Port<SummaryPortMfc>(1);
				PortConnector impulse = port.FindConnector((byte)SummaryPortMfc.Connectors.Impulse);
				PortConnector summary = port.FindConnector((byte)SummaryPortMfc.Connectors.Summary);
				// A rate over a window of 1 s, per minute; the first window is warm-up.
				Feed(port.FindConnector((byte)SummaryPortMfc.Connectors.DeltaTime), 1);
				System.Threading.Thread.Sleep(1000);
				Feed(impulse, 100);
				Feed(impulse, 103);
				Assert.True(Is(summary, 3));
				Assert.Equal(180.0, port.Current.Value.Value);
				Feed(impulse, 105);
				Assert.True(Is(summary, 5));
				// A counter that drops adds nothing.
				Feed(impulse, 104);
				Feed(impulse, 106);
				Assert.True(Is(summary, 7));
			}
		}

		[Fact]
		public void PidDrivesTheValveTowardsTheSetpoint()
		{
			using (TestSchema s = new TestSchema(fb =>
			{
				PIDPortMfc pid = new PIDPortMfc(fb, 1);
				fb.AddPort(pid);
				pid.Frequence.Value = 20;
				pid.OutputMin.Value = 0;
				pid.OutputMax.Value = 100;
			}).Start())
			{
				PIDPortMfc port = s.Port<PIDPortMfc>(1);
				// Without a measured value the controller leaves the valve at rest.
				port.SollTemp.Value = 40;
				Assert.False(TestSchema.WaitFor(() => port.Ventil.Value.HasValue && port.Ventil.Value.Value > 0, 300));
				port.Current.Value = 20;
				Assert.True(TestSchema.WaitFor(() => port.Ventil.Value.HasValue && port.Ventil.Value.Value > 5, 3000));
				double open = port.Ventil.Value.Value;
				port.Current.Value = 90;
				Assert.True(TestSchema.WaitFor(() => port.Ventil.Value.Value < open - 5, 3000));
			}
		}
	}
}
