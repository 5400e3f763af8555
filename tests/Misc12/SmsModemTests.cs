using System;
using System.Text;
using System.Threading;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.CustomProtocol;
using Lorralor.Assemble.Model.Communication.Interfaces;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Extensions;
using Xunit;

namespace Tests.Misc12
{
	/// <summary>
	/// SMS port on a CustomBusSerial interface with a GSM modem stand-in on a pty that answers
	/// "OK" to each command line ending in CR. A pty has no modem lines: the DTR/RTS the modem
	/// setup raises make the line refuse to open, so no command reaches the stand-in; on a real
	/// line the AT commands and their line end are hidden strings (lookup numbers, no CR) and the
	/// modem does not answer either. Both end in the same place: the setup tries the PDU and the
	/// text mode, gets no answer and reports PortSetValueFailed.
	/// </summary>
	[Collection("Schema")]
	public class SmsModemTests
	{
		private const ushort SmsAddress = 1;

		[Fact]
		public void ModemSetupStopsAtTheHiddenCommands()
		{
			using (PtyPair line = new PtyPair())
			{
				SchemaMfc schema = EnoceanTests.LoadSchema((s, fb, modul) =>
				{
					CommunicationInterface ci = s.Interfaces[0];
					ci.AddOrUpdateSetting(InterfaceSettingIndex.BaudRate, 57600);
					ci.AddOrUpdateSetting(InterfaceSettingIndex.Parity, "None");
					ci.AddOrUpdateSetting(InterfaceSettingIndex.StopBits, "One");
					ci.AddOrUpdateSetting(InterfaceSettingIndex.DataBits, 8);
					ci.AddOrUpdateSetting(InterfaceSettingIndex.SleepTime, 0);
					ci.AddOrUpdateSetting(InterfaceSettingIndex.SendTimeout, 1000);
					ci.AddOrUpdateSetting(InterfaceSettingIndex.ReceiveTimeout, 1000);
					fb.AddPort(new SmsPortMfc(fb, SmsAddress) { Name = "Heating", Modul = modul });
				}, CommunicationInterfaceTypes.CustomBusSerial, line.Name);
				StringBuilder received = new StringBuilder();
				Thread modem = new Thread(() =>
				{
					try
					{
						while (true)
						{
							char c = (char)line.Device.ReadByte();
							lock (received)
							{
								received.Append(c);
							}
							if (c == '\r')
							{
								line.Device.Write("\r\nOK\r\n");
							}
						}
					}
					catch (Exception)
					{
					}
				}) { IsBackground = true };
				modem.Start();
				try
				{
					IComPortMfc comPort = Assert.IsType<CustomComPort>(schema.ComPorts[0]);
					BasicPortBaseMfc sms = (BasicPortBaseMfc)schema.FunctionBlock.FindFBAddress(SmsAddress);
					ResultInfo result = comPort.GetPortValue(sms);

					Assert.Equal(SystemMessageId.PortSetValueFailed, result.MessageID);
					Thread.Sleep(100);
					string sent;
					lock (received)
					{
						sent = received.ToString();
					}
					Assert.Equal(new[] { "-1704796924", "-1704796813" }, result.Info);
					Assert.Equal(string.Empty, sent);
				}
				finally
				{
					schema.Dispose();
				}
			}
		}
	}
}
