using System;
using System.Linq;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Codesys;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Drivers7
{
    /// <summary>
    /// Tests in the "Schema" collection run one at a time, never in parallel with each other.
    /// </summary>
    [Collection("Schema")]
    public class CodesysTests
    {
        /// <summary>
        /// A schema with a Codesys interface to 127.0.0.2 and a port on telegram cobId whose three
        /// items the caller fills.
        /// </summary>
        private static CodesysPortMfc NewPort(ushort cobId, out SchemaMfc schema, out CodesysPortConfig config)
        {
            schema = TestSchema.New();
            CommunicationInterface codesys = new CommunicationInterface(schema, 1) { Type = CommunicationInterfaceTypes.Codesys };
            codesys.AddOrUpdateSetting(InterfaceSettingIndex.IP, "127.0.0.2");
            schema.Interfaces.Add(codesys);
            AnyModulMfc telegram = new AnyModulMfc(codesys, cobId, 0);
            schema.AddModul(telegram);
            config = new CodesysPortConfig();
            config.Create(3);
            return new CodesysPortMfc(schema.FunctionBlock, 1) { Name = "Plc", Modul = telegram };
        }

        [Fact]
        public void PortExchangesNetworkVariablesWithTheController()
        {
            // The controller's telegram 5: Setpoint REAL (its own copy), Temperature INT 215, Running BOOL 1.
            byte[] data = BitConverter.GetBytes(0f).Concat(BitConverter.GetBytes((short)215)).Concat(new byte[] { 1 }).ToArray();
            using (CodesysPeer plc = new CodesysPeer(5, 3, data))
            {
                CodesysPortMfc port = NewPort(5, out SchemaMfc schema, out CodesysPortConfig config);
                config.Items[0].Name = "Setpoint";
                config.Items[0].DataType = CodesysDataTypes.Real;
                // With divisor 10 the setpoint is scaled on the way out: 2.5 is sent as 25f.
                config.Items[0].Divisor = 10;
                config.Items[1].Name = "Temperature";
                config.Items[1].DataType = CodesysDataTypes.Int;
                // Setpoint has no IsOutput, so the port writes it. Temperature and Running are
                // read back into MultiInputs[1] and [2].
                config.Items[1].IsOutput = true;
                config.Items[1].Divisor = 10;
                config.Items[1].Min = -50;
                config.Items[2].Name = "Running";
                config.Items[2].DataType = CodesysDataTypes.Bool;
                config.Items[2].IsOutput = true;
                port.Config = config;
                schema.FunctionBlock.AddPort(port);
                ParameterPortMfc setpoint = new ParameterPortMfc(schema.FunctionBlock, 2) { Name = "Setpoint" };
                schema.FunctionBlock.AddPort(setpoint);
                // Item connectors start at 32, so 32 + 0 is Setpoint.
                schema.Connect(setpoint.Current, port.FindConnector(32));
                using (TestSchema run = new TestSchema(schema).Start())
                {
                    // The running schema holds its own port objects, so the port is looked up
                    // again there.
                    schema = run.Schema;
                    port = (CodesysPortMfc)schema.FunctionBlock.FindFBAddress(1);
                    Assert.IsType<CodesysComPort>(port.Modul.ComPort);
                    // The driver also hears its own telegram (sent before the first read, with 0s).
                    Assert.True(TestSchema.WaitFor(() => port.MultiInputs[1].Value.HasValue && port.MultiInputs[1].Value.Value == 21.5, 5000));
                    // A BOOL of 1 reads as 100.
                    Assert.Equal(100.0, port.MultiInputs[2].Value.Value);

                    schema.FunctionBlock.FindFBAddress(2).Current.Value = 2.5;
                    // Only a telegram carrying 2.5 × 10 = 25f counts, because earlier ones carry
                    // 0s. Its 27 bytes are a 20-byte head plus the 7 data bytes. Received is
                    // filled from another thread, hence the lock.
                    Func<byte[]> sent = () => { lock (plc.Received) return plc.Received.LastOrDefault(t => t.Length == 27 && t[8] == 5 && BitConverter.ToSingle(t, 20) == 25f); };
                    Assert.True(TestSchema.WaitFor(() => sent() != null, 3000));
                    byte[] t = sent();
                    Assert.Equal(new byte[] { 0x00, 0x2D, 0x53, 0x33 }, t.Take(4));
                    // The count at offset 12 matches the three items; offset 14 holds the total
                    // length.
                    Assert.Equal(3, BitConverter.ToUInt16(t, 12));
                    Assert.Equal(27, BitConverter.ToUInt16(t, 14));
                    // The whole item list goes out, so Temperature carries 21.5 × 10 = 215.
                    Assert.Equal(215, BitConverter.ToInt16(t, 24));
                }
            }
        }

        [Fact]
        public void PortListLongerThanOneTelegramIsSentInTwoFragments()
        {
            using (CodesysPeer plc = new CodesysPeer(7, 0, new byte[0]))
            {
                CodesysPortMfc port = NewPort(6, out SchemaMfc schema, out CodesysPortConfig config);
                // 251 + 2 bytes fill the first telegram, the DINT goes into the second.
                config.Items[0].Name = "Text";
                config.Items[0].DataType = CodesysDataTypes.String;
                config.Items[0].FieldLength = 250;
                config.Items[1].Name = "Level";
                config.Items[1].DataType = CodesysDataTypes.Int;
                config.Items[2].Name = "Counter";
                config.Items[2].DataType = CodesysDataTypes.Dint;
                port.Config = config;
                schema.FunctionBlock.AddPort(port);
                ParameterPortMfc counter = new ParameterPortMfc(schema.FunctionBlock, 2) { Name = "Counter" };
                schema.FunctionBlock.AddPort(counter);
                // 32 + 2 is Counter, the third item.
                schema.Connect(counter.Current, port.FindConnector(34));
                using (TestSchema run = new TestSchema(schema).Start())
                {
                    run.Schema.FunctionBlock.FindFBAddress(2).Current.Value = 12345;
                    // Offset 8 holds the telegram number and offset 10 the fragment index; index 1
                    // is the second fragment.
                    Func<byte[]> second = () => { lock (plc.Received) return plc.Received.LastOrDefault(t => t[8] == 6 && BitConverter.ToUInt16(t, 10) == 1); };
                    Assert.True(TestSchema.WaitFor(() => second() != null && BitConverter.ToInt32(second(), 20) == 12345, 3000));
                    // A 20-byte head plus the 4-byte DINT.
                    Assert.Equal(24, second().Length);
                }
            }
        }
    }
}
