using System.IO;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication.Linux;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Tests.Logic
{
	[Collection("Schema")]
	public class FilePortTests
	{
		[Fact]
		public void PinsAreReadAndWrittenThroughTheirFiles()
		{
			using (TestSchema s = new TestSchema(fb =>
			{
				// The pins are read once a second.
				FilePortMfc file = new FilePortMfc(fb, 1) { GetValueInterval = 1 };
				fb.AddPort(file);
				FilePortConfig config = new FilePortConfig();
				config.Create(2);
				config.Items[0].Name = "relay";
				config.Items[0].Direction = PinDirection.Output;
				// Pins are addressed by item order: MultiInputs + 0 is relay, + 1 is level.
				config.Items[0].MultiConfig = MultiPinConfig.GPIO;
				config.Items[1].Name = "level";
				config.Items[1].Direction = PinDirection.Input;
				// One decimal place keeps 42.5 as written.
				config.Items[1].DecimalPlaces = 1;
				file.LoadFilePortConfig(config);
			}).Start())
			{
				FilePortMfc port = s.Port<FilePortMfc>(1);
				string relayFile = Path.Combine(FileConnectionDriver.PinDirectory, "relay");
				string levelFile = Path.Combine(FileConnectionDriver.PinDirectory, "level");
				// The level file only exists once the running port has created it.
				Assert.True(TestSchema.WaitFor(() => File.Exists(levelFile), 2000));
				PortConnector relay = port.FindConnector((byte)FilePortMfc.Connectors.MultiInputs);
				PortConnector level = port.FindConnector((byte)FilePortMfc.Connectors.MultiInputs + 1);
				relay.Value = 100;
				// An output value of 100 is written as "1".
				Assert.True(TestSchema.WaitFor(() => File.ReadAllText(relayFile) == "1", 2000));
				// The trailing newline must not stop the parse.
				File.WriteAllText(levelFile, "42.5\n");
				// 3 s allows for the one-second read interval.
				Assert.True(TestSchema.WaitFor(() => level.Value.HasValue && level.Value.Value == 42.5, 3000));
				// Current at Max after a good read.
				Assert.Equal(port.Current.Max, port.Current.Value.Value);
				// Text that is no number fails the pin and the port's state.
				File.WriteAllText(levelFile, "high");
				Assert.True(TestSchema.WaitFor(() => level.Value.NullReason == NullReasons.Failure, 3000));
				Assert.Equal(port.Current.Min, port.Current.Value.Value);
			}
		}
	}
}
