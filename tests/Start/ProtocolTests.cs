using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using log4net;
using log4net.Appender;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Network.Client;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Serializer;
using Xunit;

namespace Tests.Start
{
	/// <summary>
	/// The engineering-tool server on a loopback port with its data folder, wired to the licence,
	/// network and clock handlers as Framework.Start wires them.
	/// </summary>
	public sealed class ServerFixture : IDisposable
	{
		public readonly string DataDir = Directory.CreateTempSubdirectory("start").FullName;
		public readonly MemoryAppender Log = new MemoryAppender();
		public readonly int Port;

		public ServerFixture()
		{
			log4net.Config.BasicConfigurator.Configure(LogManager.GetRepository(typeof(LogMfc).Assembly), Log);
			FlashMfc.VolumeName = DataDir;
			FlashMfc.BackupVolumeName = Path.Combine(DataDir, "Backup");
			Directory.CreateDirectory(Path.Combine(DataDir, "Network"));
			File.WriteAllText(NetworkConfigFile, "auto eth0\niface eth0 inet static\n      address 127.0.0.5\n      netmask 255.0.0.0\n      gateway 127.0.0.1\n#\n#iface wlan0 inet dhcp\n#\n");

			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();

			var server = new CommServerMFTCP(new LinuxNetworkManager { ConfigFile = NetworkConfigFile, ManageInterfaces = false }) { ServerPort = Port };
			server.IsLicenseActiveFunction = LicenseKey.IsValid;
			server.NetworkConfigChanged += config => server.NetworkManager.WriteConfig((NetworkConfiguration)config);
			server.TimeConfigChanged += time => SchemaMfc.SetOsTime((DateTime)time);
			new Thread(server.Start) { IsBackground = true }.Start();
			for (int i = 0; i < 50 && !CanConnect(); i++)
				Thread.Sleep(100);
		}

		public void Dispose()
		{
			LogManager.GetRepository(typeof(LogMfc).Assembly).ResetConfiguration();
		}

		public string NetworkConfigFile => Path.Combine(DataDir, "Network", "config");

		private bool CanConnect()
		{
			using (var probe = new TcpClient())
			{
				try { probe.Connect(IPAddress.Loopback, Port); return true; }
				catch (SocketException) { return false; }
			}
		}

		/// <summary>The runtime's own client side of the framing, pointed at the server.</summary>
		public ProcessDataOnline Connect()
		{
			var schema = new SchemaMfc(new PortFactoryMfc()) { ClientHostname = "127.0.0.1", ClientPort = (ushort)Port };
			var client = new ProcessDataOnline("test");
			client.SetGlobalSchema(schema);
			client.Start();
			return client;
		}

		public bool Logged(string text) => Log.GetEvents().Any(e => e.RenderedMessage.Contains(text));
	}

	[Collection("Schema")]
	public class ProtocolTests : IClassFixture<ServerFixture>
	{
		private readonly ServerFixture _fixture;
		private readonly SerializeMfc _serializer = new SerializeMfc(true);

		public ProtocolTests(ServerFixture fixture)
		{
			_fixture = fixture;
		}

		private (MessageType, byte[]) Exchange(MessageType type, byte[] data)
		{
			ProcessDataOnline client = _fixture.Connect();
			client.ProcessType(type, data, string.Empty);
			client.Stop();
			return (client.ResponseType, client.ResponseValue);
		}

		private PointsInformation LicenceInfo()
		{
			var (type, value) = Exchange(MessageType.LicenseRequest, new byte[] { 1 });
			Assert.Equal(MessageType.LicenseAnswer, type);
			var info = new PointsInformation();
			_serializer.DeSerialize(value, info);
			return info;
		}

		[Fact]
		public void PingIsAnswered()
		{
			Assert.Equal(MessageType.PingAnswer, Exchange(MessageType.PingRequest, new byte[0]).Item1);
		}

		[Fact]
		public void VersionIsAgreedAndAnUnsupportedVersionGetsAnEmptyAnswer()
		{
			var (type, value) = Exchange(MessageType.ComVersionAnswer, _serializer.SerializeCount(2));
			Assert.Equal(MessageType.ComVersionResponse, type);
			Assert.Equal(2u, _serializer.DeSerializeCount(new MemoryStream(value)));

			(type, value) = Exchange(MessageType.ComVersionAnswer, _serializer.SerializeCount(3));
			Assert.Equal(MessageType.ComVersionResponse, type);
			Assert.Empty(value);
		}

		[Fact]
		public void LicenceInfoSaysNotActivated()
		{
			PointsInformation info = LicenceInfo();
			Assert.False(info.IsActivated);
			Assert.Equal(0, info.Points);
		}

		[Fact]
		public void UploadedLicenceKeyIsStoredButTheRuntimeStaysNotActivated()
		{
			byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
			Assert.Equal(MessageType.Ok, Exchange(MessageType.LicenseKeyRequest, _serializer.SerializeByteArray(key)).Item1);
			Assert.Equal(key, File.ReadAllBytes(Path.Combine(_fixture.DataDir, "License.key")));
			Assert.False(LicenceInfo().IsActivated);

			Assert.Equal(MessageType.Fail, Exchange(MessageType.LicenseKeyRequest, new byte[0]).Item1);
		}

		[Fact]
		public void PointPoolUploadIsRefused()
		{
			Assert.Equal(MessageType.Fail, Exchange(MessageType.LicenseAnswer, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 }).Item1);
		}

		[Fact]
		public void NetworkConfigurationIsReadFromAndWrittenToTheDataFolder()
		{
			var (type, value) = Exchange(MessageType.GetNetworkConfigurationRequest, new byte[0]);
			Assert.Equal(MessageType.SetNetworkConfigurationRequest, type);
			var config = new NetworkConfiguration();
			config.DeSerialize(_serializer, new MemoryStream(value));
			Assert.Equal("127.0.0.5", config.IPAddress);
			Assert.Equal("255.0.0.0", config.SubnetMask);

			config.IPAddress = "127.0.0.6";
			var stream = new MemoryStream();
			config.Serialize(_serializer, stream);
			Assert.Equal(MessageType.Ok, Exchange(MessageType.SetNetworkConfigurationRequest, stream.ToArray()).Item1);
			Assert.Contains("address 127.0.0.6", File.ReadAllText(_fixture.NetworkConfigFile));
			Assert.True(_fixture.Logged("eth0 down skipped, interfaces are not managed"));
		}

		[Fact]
		public void FlashRequestsActOnTheDataFolder()
		{
			byte[] rss = Enumerable.Range(0, 40).Select(i => (byte)(i * 3)).ToArray();
			var (type, value) = Exchange(MessageType.SaveRssSchemaToFileRequest, rss);
			Assert.Equal(MessageType.SaveRssSchemaToFileAnswer, type);
			Assert.Equal(new byte[] { 1 }, value);
			(type, value) = Exchange(MessageType.GetRssSchemaRequest, new byte[0]);
			Assert.Equal(MessageType.SaveRssSchemaToFileRequest, type);
			Assert.Equal(rss, value);

			byte[] visualization = Enumerable.Range(0, 20).Select(i => (byte)i).ToArray();
			Lorralor.Assemble.Model.Communication.Futus.ModulIO.SaveVisualization(visualization);
			(type, value) = Exchange(MessageType.GetSchemaRequest, new byte[0]);
			Assert.Equal(MessageType.SchemaAnswer, type);
			Assert.Equal(visualization, value);

			Directory.CreateDirectory(FlashMfc.SchemaDirectoryName);
			Assert.Equal(MessageType.ResetFlashAnswer, Exchange(MessageType.ResetFlashRequest, new byte[0]).Item1);
			Assert.False(Directory.Exists(FlashMfc.SchemaDirectoryName));
		}

		[Fact]
		public void SchemaRequestsAreNotReadyWithoutASchema()
		{
			foreach (MessageType request in new[] { MessageType.ConfigRequest, MessageType.OtherMessagesRequest, MessageType.IsOfflineVisuAvailableRequest, MessageType.FullOfflineDataRequest, MessageType.GetAllFlashDataRequest })
				Assert.Equal(MessageType.NotReady, Exchange(request, new byte[0]).Item1);
		}

		[Fact]
		public void ClockAndWatchdogRequestsAreAcknowledged()
		{
			Assert.Equal(MessageType.Ok, Exchange(MessageType.SetSystemToD, _serializer.SerializeDateTime(new DateTime(2030, 1, 2, 3, 4, 5))).Item1);
			Assert.True(_fixture.Logged("SetOsTime 2030-01-02T03:04:05"));
			Assert.Equal(MessageType.SetWatchdogIntervalAnswer, Exchange(MessageType.SetWatchdogIntervalRequest, _serializer.SerializeCount(30)).Item1);
		}

		[Fact]
		public void UnknownTypeIsAnErrorAndTheConnectionGoesOn()
		{
			using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
			{
				socket.Connect(IPAddress.Loopback, _fixture.Port);
				byte[] empty = new byte[0];
				ApplicationLayerTransmitionControl.SendPrefix(socket, 250, ref empty);
				Assert.False(socket.Poll(1500000, SelectMode.SelectRead));
				Assert.True(_fixture.Logged("unknown request: 250"));

				ApplicationLayerTransmitionControl.SendPrefix(socket, (byte)MessageType.PingRequest, ref empty);
				Assert.True(socket.Poll(3000000, SelectMode.SelectRead));
				Assert.Equal("", SocketMfc.Receive(socket, 1000, out byte[] answer));
				Assert.Equal((byte)MessageType.PingAnswer, ApplicationLayerTransmitionControl.ExtractIntegratedDataFromBuffer(ref answer)[0]);
			}
		}
	}
}
