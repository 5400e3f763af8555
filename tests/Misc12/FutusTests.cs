using System;
using System.Threading.Tasks;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Futus;
using Lorralor.Assemble.Model.Connect;
using Xunit;

namespace Tests.Misc12
{
	/// <summary>
	/// Futus interface on a pty: the module stand-in reads the 'M' frames and answers 'S' frames.
	/// </summary>
	[Collection("Schema")]
	public class FutusTests
	{
		private static string Receive(PtyPair line, int count)
		{
			byte[] frame = new byte[count];
			for (int read = 0; read < count; )
			{
				read += line.Device.Read(frame, read, count - read);
			}
			return BitConverter.ToString(frame).Replace("-", " ");
		}

		private static void Answer(PtyPair line, string hex)
		{
			byte[] frame = Convert.FromHexString(hex.Replace(" ", ""));
			line.Device.Write(frame, 0, frame.Length);
		}

		[Fact]
		public void ModulesAnswerTheFramedCommands()
		{
			using (PtyPair line = new PtyPair())
			{
				using (TestSchema run = EnoceanTests.LoadSchema((s, fb, modul) => { }, CommunicationInterfaceTypes.Futus, line.Name))
				{
					IComPortMfc comPort = Assert.IsType<FutusRS485ComPort>(run.Schema.ComPorts[0]);
					Assert.True(comPort.IsConnected);

					// Module 3 gets address 7: 'M', 0, 3, 0x41, 0, 7, checksum 0x0098; module 7 answers.
					Task<ResultInfo> change = Task.Run(() => comPort.ChangeAddress(3, 7));
					Assert.Equal("4D 00 03 41 00 07 00 98", Receive(line, 8));
					Answer(line, "53 00 07 41 00 9B");
					Assert.True(change.Wait(3000));
					Assert.Same(ResultInfo.OK, change.Result);

					// Reset of module 5 answered by module 1 with a wrong checksum: the frame is sent
					// RetriesUntilError (3) times, then the command fails.
					Task<ResultInfo> reset = Task.Run(() => comPort.ResetModul(5));
					for (int attempt = 0; attempt < 3; attempt++)
					{
						Assert.Equal("4D 00 05 FA 00 00 01 4C", Receive(line, 8));
						Answer(line, "53 00 01 FA 01 00");
					}
					Assert.True(reset.Wait(3000));
					Assert.Equal(SystemMessageId.ComPortCommandError, reset.Result.MessageID);
				}
			}
		}
	}
}
