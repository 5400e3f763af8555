using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Bacnet;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Drivers7
{
    [Collection("Schema")]
    public class BacnetTests
    {
        /// <summary>
        /// A BACnet/IP interface with the device 127.0.0.2:47809 (module address and Custom1); one
        /// BACnet port with AI 1, AO 2 (priority 8, fed by a parameter), BI 3 and AI 99 (unknown).
        /// </summary>
        private static TestSchema StartSchema()
        {
            SchemaMfc schema = TestSchema.New();
            CommunicationInterface bacnet = new CommunicationInterface(schema, 1) { Type = CommunicationInterfaceTypes.BacnetIP };
            bacnet.AddOrUpdateSetting(InterfaceSettingIndex.ID, "1");
            schema.Interfaces.Add(bacnet);
            AnyModulMfc device = new AnyModulMfc(bacnet, 0x7F000002, 0);
            device.Settings[CustomSettingsType.Custom1] = "47809";
            schema.AddModul(device);
            FunctionBlockMfc fb = schema.FunctionBlock;
            BacnetPortMfc port = new BacnetPortMfc(fb, 1) { Name = "Device", Modul = device };
            BacnetPortConfig config = new BacnetPortConfig();
            config.Create(4);
            config.Items[0].ObjectType = BacnetObjectType.Analog_Input;
            config.Items[0].ObjectID = 1;
            config.Items[0].Max = 100;
            config.Items[1].ObjectType = BacnetObjectType.Analog_Output;
            config.Items[1].ObjectID = 2;
            config.Items[1].Max = 100;
            // The peer must record this priority as 8.
            config.Items[1].Priority = BacnetPriority.Manual_Operator;
            config.Items[2].ObjectType = BacnetObjectType.Binary_Input;
            config.Items[2].ObjectID = 3;
            config.Items[3].ObjectType = BacnetObjectType.Analog_Input;
            config.Items[3].ObjectID = 99;
            port.Config = config;
            fb.AddPort(port);
            ParameterPortMfc setpoint = new ParameterPortMfc(fb, 2) { Name = "Setpoint" };
            fb.AddPort(setpoint);
            // As the asserts below use them, Current is item 0, connector 33 is item 1 (AO 2),
            // connector 34 is item 2 (BI 3) and connector 35 is item 3 (AI 99).
            schema.Connect(setpoint.Current, port.FindConnector(33));
            return new TestSchema(schema).Start();
        }

        [Fact]
        public void PortReadsAndWritesThePresentValuesOfTheDevice()
        {
            using (BacnetPeer peer = new BacnetPeer("127.0.0.2", 47809))
            {
                // Keys are (object type, instance): 0 is analog input, 1 analog output, 3 binary
                // input. AI 99 is left out on purpose.
                peer.Objects[(0, 1)] = 21.5f;
                peer.Objects[(1, 2)] = 0;
                peer.Objects[(3, 3)] = 1;
                using (TestSchema run = StartSchema())
                {
                    SchemaMfc schema = run.Schema;
                    BacnetPortMfc port = (BacnetPortMfc)schema.FunctionBlock.FindFBAddress(1);
                    Assert.IsType<BacnetComPort>(port.Modul.ComPort);
                    Assert.True(TestSchema.WaitFor(() => port.Current.Value.HasValue, 3000));
                    Assert.Equal(21.5, port.Current.Value.Value, 3);
                    Assert.True(TestSchema.WaitFor(() => port.FindConnector(34).Value.HasValue, 3000));
                    // Binary input 3 is active (1) and reads as 100.
                    Assert.Equal(100.0, port.FindConnector(34).Value.Value);

                    schema.FunctionBlock.FindFBAddress(2).Current.Value = 55;
                    Assert.True(TestSchema.WaitFor(() => peer.Writes.Count > 0, 3000));
                    // The parameter's 55 arrives on AO 2 with priority 8.
                    Assert.Equal((1u, 2u, 55f, 8), peer.Writes.Last());

                    // AI 99 is not on the device: the read is refused with the device's error.
                    ResultInfo result = port.Modul.ComPort.GetPortValue(port, port.FindConnector(35));
                    Assert.Equal(SystemMessageId.ComPortCommandError, result.MessageID);
                }
            }
        }
    }
}
