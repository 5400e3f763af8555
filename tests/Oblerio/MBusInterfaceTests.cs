using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Dali;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Communication.MBus;
using Lorralor.Assemble.Model.Communication.Oblerio;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Tests.Misc12;
using Xunit;

namespace Tests.Oblerio
{
	/// <summary>
	/// The M-Bus interface: a schema file with an M-Bus port on an MBus interface, loaded and
	/// started through SchemaMgr (behind the licence gate); a meter stand-in (address 5) on the
	/// other end of a pty pair acknowledges the application reset and answers REQ_UD2 with RSP_UD
	/// frames.
	/// </summary>
	[Collection("Schema")]
	public class MBusInterfaceTests
	{
		private const byte Meter = 5;

		// RSP_UD 1: long header (ID 12345678, water), 12345 l (DIF 04 VIF 13), flow temperature
		// 21.0 °C (DIF 02 VIF 5A), more records follow (1F). RSP_UD 2: no header, 1000 W (DIF 04 VIF 2B).
		private static readonly byte[] First = { 0x72, 0x78, 0x56, 0x34, 0x12, 0x2D, 0x2C, 0x01, 0x07, 0x01, 0x00, 0x00, 0x00, 0x04, 0x13, 0x39, 0x30, 0x00, 0x00, 0x02, 0x5A, 0xD2, 0x00, 0x1F };
		private static readonly byte[] Second = { 0x78, 0x04, 0x2B, 0xE8, 0x03, 0x00, 0x00 };

		private static byte[] RspUd(byte[] apdu, int checksumError = 0)
		{
			List<byte> frame = new List<byte> { 0x68, (byte)(apdu.Length + 2), (byte)(apdu.Length + 2), 0x68, 0x08, Meter };
			frame.AddRange(apdu);
			frame.Add((byte)(frame.Skip(4).Sum(b => b) + checksumError));
			frame.Add(0x16);
			return frame.ToArray();
		}

		/// <summary>
		/// Reads request frames from the line; answers each with answer(C field), nothing for null.
		/// Records the C fields it got.
		/// </summary>
		private static List<byte> AnswerAsMeter(PtyPair line, Func<byte, byte[]> answer)
		{
			List<byte> controls = new List<byte>();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						int start = line.Device.ReadByte();
						byte[] frame = new byte[start == 0x10 ? 5 : 4];
						frame[0] = (byte)start;
						for (int i = 1; i < frame.Length; i++) frame[i] = (byte)line.Device.ReadByte();
						if (start == 0x68)
						{
							Array.Resize(ref frame, frame[1] + 6);
							for (int i = 4; i < frame.Length; i++) frame[i] = (byte)line.Device.ReadByte();
						}
						byte control = frame[start == 0x10 ? 1 : 4];
						lock (controls) controls.Add(control);
						byte[] reply = answer(control);
						if (reply != null) line.Device.Write(reply, 0, reply.Length);
					}
				}
				catch (Exception)
				{
				}
			}) { IsBackground = true }.Start();
			return controls;
		}

		private static SchemaMfc BuildSchema(string com, params int[] ids)
		{
			SchemaMfc schema = TestSchema.New();
			CommunicationInterface mbus = new CommunicationInterface(schema, 1) { Type = CommunicationInterfaceTypes.MBus };
			mbus.AddOrUpdateSetting(InterfaceSettingIndex.COM, com);
			mbus.AddOrUpdateSetting(InterfaceSettingIndex.ReceiveTimeout, 300);
			schema.Interfaces.Add(mbus);
			AnyModulMfc modul = new AnyModulMfc(mbus, 1, 0);
			schema.AddModul(modul);
			MBusPortMfc port = new MBusPortMfc(schema.FunctionBlock, 1) { Name = "Water", Modul = modul };
			port.SetMAddress(Meter);
			MBusPortConfig config = new MBusPortConfig();
			config.Create(ids.Length);
			for (int i = 0; i < ids.Length; i++) config.Items[i].Id = ids[i];
			port.LoadConfig(config);
			schema.FunctionBlock.AddPort(port);
			return schema;
		}

		private static void RunSchema(SchemaMfc built, Action<SchemaMfc, MBusPortMfc> check)
		{
			using (TestSchema run = new TestSchema(built).Start())
			{
				Assert.True(run.Schema.IsRunning);
				check(run.Schema, run.Port<MBusPortMfc>(1));
			}
		}

		[Fact]
		public void MeterValuesArriveOnTheMBusPort()
		{
			using (PtyPair line = new PtyPair())
			{
				List<byte> controls = AnswerAsMeter(line, c => c == 0x53 ? new byte[] { 0xE5 } : c == 0x7B ? RspUd(First) : c == 0x5B ? RspUd(Second) : null);
				RunSchema(BuildSchema(line.Name, 2, 1, 3, 9), (schema, port) =>
				{
					Assert.IsType<MBus>(schema.ComPorts[0]);
					Assert.True(schema.ComPorts[0].IsConnected);
					// The poll the interface's input thread runs once a minute.
					schema.Interfaces[0].ExecuteInputsSimple(null);
					// Each input gets the record its item's Id names (record 9 is missing: -1).
					Assert.Equal(new double[] { 21.0, 12.345, 1000, -1 }, port.MultiInputs.Select(c => Math.Round(c.Value.Value, 3)));
					Assert.Equal(100, port.Current.Value.Value);
					// Application reset, REQ_UD2, then REQ_UD2 with the FCB toggled for the second frame.
					Assert.Equal(new byte[] { 0x53, 0x7B, 0x5B }, controls);
				});
			}
		}

		/// <summary>
		/// An RSP_UD with a wrong checksum is rejected (asked twice), a silent meter gives no
		/// answer: no values, Current 0.
		/// </summary>
		[Fact]
		public void BadFramesAndSilentMetersGiveNoValues()
		{
			using (PtyPair line = new PtyPair())
			{
				bool silent = false;
				List<byte> controls = AnswerAsMeter(line, c => silent ? null : c == 0x53 ? new byte[] { 0xE5 } : RspUd(First.Take(First.Length - 1).ToArray(), 1));
				RunSchema(BuildSchema(line.Name, 1), (schema, port) =>
				{
					ResultInfo result = schema.ComPorts[0].GetPortValue(port);
					Assert.Equal(SystemMessageId.PortGetValueFailed, result.MessageID);
					Assert.Equal("checksum error", result.Info[1]);
					Assert.Equal(new byte[] { 0x53, 0x7B, 0x7B }, controls);
					Assert.False(port.MultiInputs[0].Value.HasValue);
					Assert.Equal(0, port.Current.Value.Value);

					silent = true;
					DateTime start = DateTime.UtcNow;
					result = schema.ComPorts[0].GetPortValue(port);
					Assert.Equal("no answer", result.Info[1]);
					// Reset, SND_NKE and REQ_UD2, each sent twice.
					Assert.Equal(new byte[] { 0x53, 0x53, 0x40, 0x40, 0x7B, 0x7B }, controls.Skip(3));
					Assert.True(DateTime.UtcNow - start < TimeSpan.FromSeconds(3));
				});
			}
		}

		/// <summary>
		/// The DALI and Oblerio interfaces have no protocol in this runtime: their drivers report
		/// that they cannot connect.
		/// </summary>
		[Fact]
		public void DaliAndOblerioInterfacesReportTheyCannotConnect()
		{
			SchemaMfc schema = new SchemaMfc(new PortFactoryMfc());
			using (PtyPair line = new PtyPair())
			{
				foreach ((CommunicationInterfaceTypes type, Type driver) in new[]
				{
					(CommunicationInterfaceTypes.DaliIP, typeof(DaliComPort)), (CommunicationInterfaceTypes.DaliRS232, typeof(DaliComPort)),
					(CommunicationInterfaceTypes.Oblerio, typeof(OblerioComPort)), (CommunicationInterfaceTypes.OblerioSRC, typeof(SRCComPort)),
					(CommunicationInterfaceTypes.OblerioSRCExtension, typeof(OblerioSrcExtComPort)), (CommunicationInterfaceTypes.OblerioSRCDali, typeof(OblerioSrcDaliComPort)),
				})
				{
					CommunicationInterface ci = new CommunicationInterface(schema, 1) { Type = type };
					ci.AddOrUpdateSetting(InterfaceSettingIndex.COM, line.Name);
					IComPortMfc comPort = ci.ToComPort();
					Assert.IsType(driver, comPort);
					Assert.Equal(SystemMessageId.CantConnect, comPort.Connect(ci).MessageID);
					Assert.False(comPort.IsConnected);
				}
			}
		}
	}
}
