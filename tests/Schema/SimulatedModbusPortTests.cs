using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.Modbus;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Ports.Logic;
using Xunit;

namespace Tests.Schema
{
	/// <summary>
	/// Hardware ports on a simulated Modbus interface: a parameter is written to a holding
	/// register by one Modbus port and read back by another on the same register.
	/// </summary>
	[Collection("Schema")]
	public class SimulatedModbusPortTests
	{
		/// <summary>
		/// The port is added to the function block and the module, with one config item on register
		/// 100; writer and reader are linked only through that shared register.
		/// </summary>
		private static ModbusPortMfc AddModbusPort(FunctionBlockMfc fb, ushort address, AnyModulMfc modul, ReadFunctions read, WriteFunctions write)
		{
			ModbusPortMfc port = new ModbusPortMfc(fb, address) { Modul = modul };
			fb.AddPort(port);
			modul.PortListMfc.Add(port);
			ModbusPortConfig config = new ModbusPortConfig();
			config.Create(1);
			config.Items[0].RegisterID = 100;
			config.Items[0].FunctionRead = read;
			config.Items[0].FunctionWrite = write;
			port.LoadModbusConfig(config);
			return port;
		}

		[Fact]
		public void ParameterGoesThroughTheSimulatedRegister()
		{
			SchemaMfc schema = TestSchema.New();
			CommunicationInterface modbus = new CommunicationInterface(schema, 1);
			modbus.Type = CommunicationInterfaceTypes.ModbusIP;
			modbus.AddOrUpdateSetting(InterfaceSettingIndex.IP, "127.0.0.1");
			schema.Interfaces.Add(modbus);
			AnyModulMfc modul = new AnyModulMfc(modbus, 1, 0);
			schema.AddModul(modul);
			ParameterPortMfc parameter = new ParameterPortMfc(schema.FunctionBlock, 1);
			schema.FunctionBlock.AddPort(parameter);
			// The writer only writes (function 6) and the reader only reads (function 3), so a
			// value seen on the reader must have passed through the register.
			ModbusPortMfc writer = AddModbusPort(schema.FunctionBlock, 2, modul, ReadFunctions.None, WriteFunctions.F6_Write_Single_Register);
			ModbusPortMfc reader = AddModbusPort(schema.FunctionBlock, 3, modul, ReadFunctions.F3_Read_Holding_Registers, WriteFunctions.None);
			// Only the writer is wired to the parameter; the reader has no connection in the
			// schema.
			schema.Connect(parameter.Current, writer.FindConnector(ModbusPortMfc.FirstConID));
			// Loaded through SchemaJobTests.Load, so the interface is simulated, then started.
			using (TestSchema run = SchemaJobTests.Load(TestSchema.Serialize(schema)).Start())
			{
				// Ports are taken from the loaded schema; the built ones were disposed by
				// Serialize.
				run.Port<PortBaseMfc>(1).Current.Value = 1234;
				PortConnector read = run.Port<PortBaseMfc>(3).FindConnector(ModbusPortMfc.FirstConID);
				Assert.True(TestSchema.WaitFor(() => read.Value.HasValue && read.Value.Value == 1234, 4000));
			}
		}
	}
}
