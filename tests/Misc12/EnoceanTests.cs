using System;
using System.IO;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.EnOcean;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Lorralor.Assemble.Model.Serializer;
using Xunit;

namespace Tests.Misc12
{
	/// <summary>
	/// EnOcean gateway on a pty: a schema with a rocker and a temperature port on an EnoceanESP3
	/// interface; the gateway stand-in writes ESP3 telegrams.
	/// </summary>
	[Collection("Schema")]
	public class EnoceanTests
	{
		private const ushort RockerAddress = 1;
		private const ushort TemperatureAddress = 2;

		// Rocker FEF81234: AO pressed, BI pressed, released. Temperature sensor 0181A2B3 (A5-02-05):
		// teach-in telegram, then Db1 = 0x78 (21.18 °C).
		private const string PressedAO = "55 00 07 07 01 7A F6 30 FE F8 12 34 30 03 FF FF FF FF 2D 00 D0";
		private const string PressedBI = "55 00 07 07 01 7A F6 50 FE F8 12 34 30 03 FF FF FF FF 2D 00 D5";
		private const string Released = "55 00 07 07 01 7A F6 00 FE F8 12 34 20 03 FF FF FF FF 2D 00 66";
		private const string TeachIn4BS = "55 00 0A 07 01 EB A5 08 28 0B 80 01 81 A2 B3 00 03 FF FF FF FF 2D 00 8B";
		private const string Data4BS = "55 00 0A 07 01 EB A5 00 00 78 08 01 81 A2 B3 00 03 FF FF FF FF 2D 00 EE";

		internal static SchemaMfc LoadSchema(Action<SchemaMfc, FunctionBlockMfc, AnyModulMfc> build, CommunicationInterfaceTypes type, string com)
		{
			SchemaMfc schema = new SchemaMfc(new PortFactoryMfc()) { ControlSystemGuid = "0123456789ABCDEF0123456789ABCDEF" };
			schema.FunctionBlock = new FunctionBlockMfc(schema) { Name = "Plant" };
			CommunicationInterface ci = new CommunicationInterface(schema, 1) { Type = type };
			ci.AddOrUpdateSetting(InterfaceSettingIndex.COM, com);
			schema.Interfaces.Add(ci);
			AnyModulMfc modul = new AnyModulMfc(ci, 1, 105) { ComPort = new NoComPort { ConnectInfo = ci } };
			schema.AddModul(modul);
			build(schema, schema.FunctionBlock, modul);
			byte[] file;
			using (MemoryStream stream = new MemoryStream())
			{
				schema.Serialize(schema.Serializer, stream);
				schema.Dispose();
				file = stream.ToArray();
			}
			SchemaMfc loaded = new SchemaMfc(new PortFactoryMfc());
			loaded.FunctionBlock = new FunctionBlockMfc(loaded);
			loaded.InterfacesLoaded += s => ((SchemaMfc)s).InitializeAndConnectComPorts();
			using (MemoryStream stream = new MemoryStream(file))
			{
				loaded.DeSerialize(new SerializeMfc(true), stream);
			}
			return loaded;
		}

		internal static void Configure(SchemaMfc schema, ushort fbAddress, ConfigProperties property, byte[] value)
		{
			ConfigPack pack = new ConfigPack();
			pack.Enqueue(new ConfigItem(0, property, value, schema.FunctionBlock.Guid, fbAddress), DateTime.Now.Ticks);
			bool traceNetwork = false, timeChanged = false, restart = false, modbusSlaveRestart = false;
			byte[] newSchema = null, newSchemaRss = null;
			new ConfigPackLoader(pack, schema, schema.Serializer, false).LoadConfigPack(ref traceNetwork, ref timeChanged, ref newSchema, ref newSchemaRss, ref restart, ref modbusSlaveRestart);
		}

		internal static bool WaitFor(Func<bool> condition, int ms)
		{
			DateTime end = DateTime.UtcNow.AddMilliseconds(ms);
			while (!condition() && DateTime.UtcNow < end)
			{
				Thread.Sleep(20);
			}
			return condition();
		}

		private static void Send(PtyPair line, string hex)
		{
			byte[] frame = Convert.FromHexString(hex.Replace(" ", ""));
			line.Device.Write(frame, 0, frame.Length);
		}

		[Fact]
		public void TelegramsOfTheGatewayArriveOnTheSchemasPorts()
		{
			using (PtyPair line = new PtyPair())
			{
				SchemaMfc schema = LoadSchema((s, fb, modul) =>
				{
					fb.AddPort(new EnoceanPortMfc(fb, RockerAddress) { Name = "Rocker", ConfigType = EnoceanPortMfc.Rocker, Modul = modul });
					fb.AddPort(new EnoceanPortMfc(fb, TemperatureAddress) { Name = "Room", ConfigType = EnoceanPortMfc.Temperature, Modul = modul });
				}, CommunicationInterfaceTypes.EnoceanESP3, line.Name);
				try
				{
					EnoceanComPort comPort = Assert.IsType<EnoceanComPort>(schema.ComPorts[0]);
					Assert.True(comPort.IsConnected);
					schema.Start();
					PortBaseMfc rocker = schema.FunctionBlock.FindFBAddress(RockerAddress);
					PortBaseMfc room = schema.FunctionBlock.FindFBAddress(TemperatureAddress);

					// The rocker is assigned by id (module assignment = id * 100), the sensor taught in.
					Configure(schema, RockerAddress, ConfigProperties.ModulAssignment, schema.Serializer.SerializeUlong(0xFEF81234UL * 100));
					Configure(schema, TemperatureAddress, ConfigProperties.TeachInOut, schema.Serializer.SerializeBool(true));
					Send(line, TeachIn4BS);
					Assert.True(WaitFor(() => ((EnoceanPortMfc)room).SenderID != null, 3000));
					Assert.Equal(0x0181A2B3u, ((EnoceanPortMfc)room).SenderID.Value);
					Assert.False(room.Current.Value.HasValue);

					Send(line, Data4BS);
					Send(line, PressedAO);
					Assert.True(WaitFor(() => room.Current.Value.HasValue && rocker.Current.Value.HasValue, 5000));
					Assert.Equal(21.18, room.Current.Value.Value, 2);
					Assert.Equal(2.0, rocker.Current.Value.Value);

					// A frame whose data CRC is wrong is dropped; the next good one is read.
					Send(line, PressedBI.Substring(0, PressedBI.Length - 2) + "D4");
					Send(line, Released);
					Assert.True(WaitFor(() => rocker.Current.Value.Value == 0, 5000));
					Assert.Equal(1, comPort.BadFrames);
				}
				finally
				{
					schema.Dispose();
				}
			}
		}
	}
}
