using System;
using System.Collections.Generic;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.EnOcean;
using Lorralor.Assemble.Model.Communication.EnOcean.Core.Packets;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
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
		private const ushort SmackAddress = 3;

		// Rocker FEF81234: AO pressed, BI pressed, released. Temperature sensor 0181A2B3 (A5-02-05):
		// teach-in telegram, then Db1 = 0x78 (21.18 °C).
		private const string PressedAO = "55 00 07 07 01 7A F6 30 FE F8 12 34 30 03 FF FF FF FF 2D 00 D0";
		private const string PressedBI = "55 00 07 07 01 7A F6 50 FE F8 12 34 30 03 FF FF FF FF 2D 00 D5";
		private const string Released = "55 00 07 07 01 7A F6 00 FE F8 12 34 20 03 FF FF FF FF 2D 00 66";
		private const string TeachIn4BS = "55 00 0A 07 01 EB A5 08 28 0B 80 01 81 A2 B3 00 03 FF FF FF FF 2D 00 8B";
		private const string Data4BS = "55 00 0A 07 01 EB A5 00 00 78 08 01 81 A2 B3 00 03 FF FF FF FF 2D 00 EE";

		// Smart acknowledge: learn mode on for 60 s; the gateway's confirm-learn event for device
		// 05123456 (A5-02-05, postmaster FF9E0080); the reply "learn in"; the teach-out command.
		private const string LearnMode = "55 00 07 00 06 04 01 01 00 00 00 EA 60 10";
		private const string ConfirmLearn = "55 00 11 00 04 D5 02 00 00 0B A5 02 05 40 FF 9E 00 80 05 12 34 56 00 54";
		private const string LearnIn = "55 00 04 00 02 A5 00 00 00 00 00";
		private const string TeachOut = "55 00 0C 00 06 E8 05 01 F4 20 FF 9E 00 80 05 12 34 56 E1";

		/// <summary>
		/// Shared with FutusTests. The schema comes back loaded but not started, with the interface
		/// on the pty named by com.
		/// </summary>
		internal static TestSchema LoadSchema(Action<SchemaMfc, FunctionBlockMfc, AnyModulMfc> build, CommunicationInterfaceTypes type, string com)
		{
			SchemaMfc schema = TestSchema.New();
			CommunicationInterface ci = new CommunicationInterface(schema, 1) { Type = type };
			ci.AddOrUpdateSetting(InterfaceSettingIndex.COM, com);
			schema.Interfaces.Add(ci);
			AnyModulMfc modul = new AnyModulMfc(ci, 1, 105);
			schema.AddModul(modul);
			build(schema, schema.FunctionBlock, modul);
			return new TestSchema(schema);
		}

		/// <summary>
		/// Applies one configuration item through ConfigPackLoader as a configuration download
		/// would. The flags it reports back are ignored.
		/// </summary>
		internal static void Configure(SchemaMfc schema, ushort fbAddress, ConfigProperties property, byte[] value)
		{
			ConfigPack pack = new ConfigPack();
			pack.Enqueue(new ConfigItem(0, property, value, schema.FunctionBlock.Guid, fbAddress), DateTime.Now.Ticks);
			bool traceNetwork = false, timeChanged = false, restart = false, modbusSlaveRestart = false;
			byte[] newSchema = null, newSchemaRss = null;
			new ConfigPackLoader(pack, schema, schema.Serializer, false).LoadConfigPack(ref traceNetwork, ref timeChanged, ref newSchema, ref newSchemaRss, ref restart, ref modbusSlaveRestart);
		}

		private static void Send(PtyPair line, string hex)
		{
			// The spaces in the hex text are removed before parsing.
			byte[] frame = Convert.FromHexString(hex.Replace(" ", ""));
			line.Device.Write(frame, 0, frame.Length);
		}

		private static string Receive(PtyPair line, int count)
		{
			byte[] frame = new byte[count];
			// Read may return fewer bytes than asked, so it is repeated until count bytes arrive.
			// ReadTimeout ends a wait for a missing frame.
			for (int read = 0; read < count; )
			{
				read += line.Device.Read(frame, read, count - read);
			}
			return BitConverter.ToString(frame).Replace("-", " ");
		}

		[Fact]
		public void TelegramsOfTheGatewayArriveOnTheSchemasPorts()
		{
			using (PtyPair line = new PtyPair())
			{
				using (TestSchema run = LoadSchema((s, fb, modul) =>
				{
					fb.AddPort(new EnoceanPortMfc(fb, RockerAddress) { Name = "Rocker", ConfigType = EnoceanPortMfc.Rocker, Modul = modul });
					fb.AddPort(new EnoceanPortMfc(fb, TemperatureAddress) { Name = "Room", ConfigType = EnoceanPortMfc.Temperature, Modul = modul });
				}, CommunicationInterfaceTypes.EnoceanESP3, line.Name))
				{
					SchemaMfc schema = run.Schema;
					// The interface opens its line when the schema is loaded, before Start.
					EnoceanComPort comPort = Assert.IsType<EnoceanComPort>(schema.ComPorts[0]);
					Assert.True(comPort.IsConnected);
					run.Start();
					PortBaseMfc rocker = schema.FunctionBlock.FindFBAddress(RockerAddress);
					PortBaseMfc room = schema.FunctionBlock.FindFBAddress(TemperatureAddress);

					// The rocker is assigned by id (module assignment = id * 100), the sensor taught in.
					Configure(schema, RockerAddress, ConfigProperties.ModulAssignment, schema.Serializer.SerializeUlong(0xFEF81234UL * 100));
					Configure(schema, TemperatureAddress, ConfigProperties.TeachInOut, schema.Serializer.SerializeBool(true));
					// The teach-in telegram is sent only after TeachInOut is switched on.
					Send(line, TeachIn4BS);
					Assert.True(TestSchema.WaitFor(() => ((EnoceanPortMfc)room).SenderID != null, 3000));
					Assert.Equal(0x0181A2B3u, ((EnoceanPortMfc)room).SenderID.Value);
					// A teach-in telegram sets the sender but gives no value.
					Assert.False(room.Current.Value.HasValue);

					Send(line, Data4BS);
					// The two frames go out back to back, so both must be read out of one stream.
					Send(line, PressedAO);
					Assert.True(TestSchema.WaitFor(() => room.Current.Value.HasValue && rocker.Current.Value.HasValue, 5000));
					Assert.Equal(21.18, room.Current.Value.Value, 2);
					Assert.Equal(2.0, rocker.Current.Value.Value);

					// A frame whose data CRC is wrong is dropped; the next good one is read.
					Send(line, PressedBI.Substring(0, PressedBI.Length - 2) + "D4");
					Send(line, Released);
					Assert.True(TestSchema.WaitFor(() => rocker.Current.Value.Value == 0, 5000));
					// Exactly one frame is counted as bad: the good frame that follows is not
					// affected.
					Assert.Equal(1, comPort.BadFrames);

					// Teach-out: the sensor taught in by telegram forgets its sender.
					Configure(schema, TemperatureAddress, ConfigProperties.TeachInOut, schema.Serializer.SerializeBool(false));
					Assert.Null(((EnoceanPortMfc)room).SenderID);
				}
			}
		}

		[Fact]
		public void SmartAcknowledgeTeachesInAndOutThroughTheGateway()
		{
			using (PtyPair line = new PtyPair())
			{
				using (TestSchema run = LoadSchema((s, fb, modul) =>
				{
					fb.AddPort(new EnoceanPortMfc(fb, SmackAddress) { Name = "Smack", ConfigType = EnoceanPortMfc.TemperatureSmack, Modul = modul });
				}, CommunicationInterfaceTypes.EnoceanESP3, line.Name))
				{
					SchemaMfc schema = run.Schema;
					run.Start();
					EnoceanPortMfc port = (EnoceanPortMfc)schema.FunctionBlock.FindFBAddress(SmackAddress);
					Configure(schema, SmackAddress, ConfigProperties.TeachInOut, schema.Serializer.SerializeBool(true));
					// Each length must equal the expected frame, otherwise the read blocks or
					// leaves bytes for the next Receive.
					Assert.Equal(LearnMode, Receive(line, 14));
					Send(line, ConfirmLearn);
					Assert.Equal(LearnIn, Receive(line, 11));
					// By the time the reply has been read, the sender from the confirm-learn event
					// has been taken over.
					Assert.Equal(0x05123456u, port.SenderID.Value);
					Configure(schema, SmackAddress, ConfigProperties.TeachInOut, schema.Serializer.SerializeBool(false));
					Assert.Equal(TeachOut, Receive(line, 19));
				}
			}
		}

		/// <summary>
		/// Bytes before a sync byte and a sync byte with a wrong header CRC are skipped; a frame
		/// that is not complete yet waits for its rest.
		/// </summary>
		[Fact]
		public void FramesAreFoundAfterNoiseAndAcrossReads()
		{
			byte[] good = Convert.FromHexString(PressedAO.Replace(" ", ""));
			// Two noise bytes, then a copy of the good frame's start with its last byte changed.
			List<byte> buffer = new List<byte> { 0x00, 0x11, 0x55, 0x00, 0x07, 0x07, 0x01, 0x7B };
			// Only the first ten bytes of the good frame are in the buffer: Take returns null and
			// keeps them for the next call.
			buffer.AddRange(good[..10]);
			int badFrames = 0;
			Assert.Null(ESP3RawPacket.Take(buffer, ref badFrames));
			buffer.AddRange(good[10..]);
			ESP3RawPacket packet = ESP3RawPacket.Take(buffer, ref badFrames);
			Assert.Equal(ESP3RawPacket.TypeRadio, packet.PacketType);
			Assert.Equal(new byte[] { 0xF6, 0x30, 0xFE, 0xF8, 0x12, 0x34, 0x30 }, packet.Data);
			Assert.Equal(7, packet.OptionalData.Length);
			// The noise, the rejected header and the packet have all been consumed.
			Assert.Empty(buffer);
			// The skipped header is not counted as a bad frame.
			Assert.Equal(0, badFrames);
		}
	}
}
