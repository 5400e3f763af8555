/*
 * Starts the runtime once per test class inside the test process and checks how it answers
 * requests over TCP. RuntimeFixture points its settings at a temporary data folder and a free
 * loopback port, captures the runtime's log in memory and waits until the server accepts
 * connections. Each test sends one or more requests through Exchange, which opens a fresh
 * ProcessDataOnline client per request, or through raw sockets when the framing itself is under
 * test. Tests that need a running schema go through WithSchemaBehindTheGate, which loads and
 * starts a one-parameter schema through SchemaMgr. Its finally block clears SchemaMgr's
 * pending-load state and the global schema, so later tests again find the runtime without a
 * schema.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using log4net;
using log4net.Appender;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Communication.Network.Client;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Points;
using Lorralor.Assemble.Model.Ports;
using Lorralor.Assemble.Model.Ports.Logic;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.MonoServer.FrameworkConsole.Properties;
using Lorralor.Assemble.MonoServer.FrameworkService;
using Xunit;

namespace Tests.Start
{
	/// <summary>
	/// The runtime started in this process as the program starts it (FrameworkService.Start),
	/// its settings pointing at a temp data folder and a free loopback port; stopped afterwards
	/// (Framework.Stop), so its worker leaves the schemas of later tests alone.
	/// </summary>
	public sealed class RuntimeFixture : IDisposable
	{
		/// <summary>
		/// A fresh temporary folder per fixture. The data folder, the backup folder and the network
		/// config file all live under it, and a test checks that FlashMfc.VolumeName ends up equal
		/// to it.
		/// </summary>
		public readonly string DataDir = Directory.CreateTempSubdirectory("start").FullName;
		/// <summary>
		/// Collects every event of the runtime's log repository for the fixture's whole lifetime.
		/// Events are never cleared, so tests that expect a new log line compare Count before and
		/// after instead of calling Logged.
		/// </summary>
		public readonly MemoryAppender Log = new MemoryAppender();

		public RuntimeFixture()
		{
			// Configured on the repository of the assembly that holds LogMfc, so the runtime's
			// loggers write into Log.
			log4net.Config.BasicConfigurator.Configure(LogManager.GetRepository(typeof(LogMfc).Assembly), Log);
			Directory.CreateDirectory(Path.Combine(DataDir, "Network"));
			File.WriteAllText(NetworkConfigFile, "auto eth0\niface eth0 inet static\n      address 127.0.0.5\n      netmask 255.0.0.0\n      gateway 127.0.0.1\n#\n#iface wlan0 inet dhcp\n#\n");
			// Binding to port 0 lets the OS choose a free loopback port. The listener is stopped
			// right away so that port is released before the runtime starts and binds it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			Settings.Default["Port"] = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			Settings.Default["DataDir"] = DataDir;
			Settings.Default["DataBackupDir"] = Path.Combine(DataDir, "Backup");
			// The runtime starts without a schema: none left over from the tests before it.
			GlobalsMfc.Schema = null;
			// Clears any schema load that an earlier test left pending, so the runtime starts with
			// nothing to load.
			SchemaMgr.NewSchema = null;
			SchemaMgr.IsLoadingNewSchema = false;

			new FrameworkService().Start();
			// Waits up to 20 s for the server to accept a connection. The result is not asserted,
			// so a slow start shows up as failing requests in the tests instead.
			TestSchema.WaitFor(CanConnect, 20000);
		}

		public void Dispose()
		{
			Framework.Stop("tests");
			// Resetting the repository removes Log as its appender, so log output from later test
			// classes no longer lands in it.
			LogManager.GetRepository(typeof(LogMfc).Assembly).ResetConfiguration();
		}

		/// <summary>
		/// Taken from the running server rather than from the settings.
		/// </summary>
		public int Port => Framework.ServerPort;

		public string NetworkConfigFile => Path.Combine(DataDir, "Network", "config");

		/// <summary>
		/// Opens and disposes a probe connection. A SocketException while the server is not yet
		/// listening returns false, so WaitFor keeps polling.
		/// </summary>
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
			// ProcessDataOnline takes its target host and port from a schema's ClientHostname and
			// ClientPort. This schema exists only to carry that address.
			var schema = new SchemaMfc(new PortFactoryMfc()) { ClientHostname = "127.0.0.1", ClientPort = (ushort)Port };
			var client = new ProcessDataOnline("test");
			client.SetGlobalSchema(schema);
			client.Start();
			return client;
		}

		public bool Logged(string text) => Count(text) > 0;

		/// <summary>
		/// Matches the text as a substring of each rendered message, over all events since the
		/// fixture started.
		/// </summary>
		public int Count(string text) => Log.GetEvents().Count(e => e.RenderedMessage.Contains(text));

	}

	/// <summary>
	/// Tests in one xUnit collection do not run in parallel, which keeps these tests apart from
	/// other tests that use the global schema.
	/// </summary>
	[Collection("Schema")]
	public class RuntimeTests : IClassFixture<RuntimeFixture>
	{
		private readonly RuntimeFixture _runtime;
		private readonly SerializeMfc _serializer = new SerializeMfc(true);

		public RuntimeTests(RuntimeFixture runtime)
		{
			_runtime = runtime;
		}

		/// <summary>
		/// Sends one message on a new client and stops it. ResponseType and ResponseValue are read
		/// after Stop, so they hold the single answer to this request.
		/// </summary>
		private (MessageType, byte[]) Exchange(MessageType type, byte[] data)
		{
			ProcessDataOnline client = _runtime.Connect();
			client.ProcessType(type, data, string.Empty);
			client.Stop();
			return (client.ResponseType, client.ResponseValue);
		}

		private PointsInformation LicenceInfo()
		{
			// The licence request carries a single byte 1, and its answer is deserialized into
			// PointsInformation.
			var (type, value) = Exchange(MessageType.LicenseRequest, new byte[] { 1 });
			Assert.Equal(MessageType.LicenseAnswer, type);
			var info = new PointsInformation();
			_serializer.DeSerialize(value, info);
			return info;
		}

		private static Socket OpenSocket(int port)
		{
			// A plain TCP socket with no client logic, for tests that write frames themselves with
			// SendPrefix.
			var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			socket.Connect(IPAddress.Loopback, port);
			return socket;
		}

		[Fact]
		public void RuntimeStartsNotActivatedWithItsServerAndWorker()
		{
			Assert.True(_runtime.Logged("Runtime is not activated!"));
			Assert.True(_runtime.Logged("MonoStorageService is started"));
			Assert.True(_runtime.Logged("WorkerThread started!"));
			Assert.Equal(_runtime.DataDir, FlashMfc.VolumeName);
			Assert.True(Framework.ServerThread.IsAlive);
		}

		[Fact]
		public void PingIsAnswered()
		{
			Assert.Equal(MessageType.PingAnswer, Exchange(MessageType.PingRequest, new byte[0]).Item1);
		}

		[Fact]
		public void VersionIsAgreedAndAnUnsupportedVersionGetsAnEmptyAnswer()
		{
			// Version 2 is echoed back in the response. For version 3 the response type is the
			// same, but the value is empty.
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
			// The key is the bytes 1 to 32. The runtime writes them unchanged to License.key but
			// still reports itself not activated. An empty payload is answered with Fail.
			byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
			Assert.Equal(MessageType.Ok, Exchange(MessageType.LicenseKeyRequest, _serializer.SerializeByteArray(key)).Item1);
			Assert.Equal(key, File.ReadAllBytes(Path.Combine(_runtime.DataDir, "License.key")));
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
			// The configuration comes back under the type SetNetworkConfigurationRequest, carrying
			// the fields parsed from the file.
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
			Assert.Contains("address 127.0.0.6", File.ReadAllText(_runtime.NetworkConfigFile));
			// Writing the file succeeds, but bringing the interface down is skipped, as this log
			// line shows.
			Assert.True(_runtime.Logged("eth0 down skipped, interfaces are not managed"));

			// A static eth0 with all three values, then an active static wlan0 up to the end of the file.
			File.WriteAllText(_runtime.NetworkConfigFile, "auto eth0\niface eth0 inet static\n      address 127.0.0.7\n      netmask 255.0.0.0\n      gateway 127.0.0.1\niface wlan0 inet static\n      wpa-ssid site\n      address 192.168.43.7\n      netmask 255.255.255.0\n      gateway 192.168.43.1");
			config = Framework.NetworkManager.ReadConfig();
			Assert.Equal(7, config.IpDPart);
			Assert.Equal("192.168.43.7", config.IPAddressWlan);
		}

		[Fact]
		public void FlashRequestsActOnTheDataFolder()
		{
			// Forty bytes: 0, 3, 6 and so on up to 117. Saving is answered with { 1 }, and reading
			// them back returns the same bytes under the type SaveRssSchemaToFileRequest.
			byte[] rss = Enumerable.Range(0, 40).Select(i => (byte)(i * 3)).ToArray();
			var (type, value) = Exchange(MessageType.SaveRssSchemaToFileRequest, rss);
			Assert.Equal(MessageType.SaveRssSchemaToFileAnswer, type);
			Assert.Equal(new byte[] { 1 }, value);
			(type, value) = Exchange(MessageType.GetRssSchemaRequest, new byte[0]);
			Assert.Equal(MessageType.SaveRssSchemaToFileRequest, type);
			Assert.Equal(rss, value);

			byte[] visualization = Enumerable.Range(0, 20).Select(i => (byte)i).ToArray();
			// Saved directly through ModulIO instead of by message, then fetched with
			// GetSchemaRequest.
			Lorralor.Assemble.Model.Communication.Futus.ModulIO.SaveVisualization(visualization);
			(type, value) = Exchange(MessageType.GetSchemaRequest, new byte[0]);
			Assert.Equal(MessageType.SchemaAnswer, type);
			Assert.Equal(visualization, value);

			// Created first so the test can see ResetFlash delete it.
			Directory.CreateDirectory(FlashMfc.SchemaDirectoryName);
			Assert.Equal(MessageType.ResetFlashAnswer, Exchange(MessageType.ResetFlashRequest, new byte[0]).Item1);
			Assert.False(Directory.Exists(FlashMfc.SchemaDirectoryName));
		}

		[Fact]
		public void SchemaRequestsAreNotReadyWithoutASchema()
		{
			// With no schema loaded, each of these five requests is answered NotReady.
			foreach (MessageType request in new[] { MessageType.ConfigRequest, MessageType.OtherMessagesRequest, MessageType.IsOfflineVisuAvailableRequest, MessageType.FullOfflineDataRequest, MessageType.GetAllFlashDataRequest })
				Assert.Equal(MessageType.NotReady, Exchange(request, new byte[0]).Item1);
		}

		[Fact]
		public void ClockAndWatchdogRequestsAreAcknowledged()
		{
			// The runtime logs the requested time in ISO form and answers Ok.
			Assert.Equal(MessageType.Ok, Exchange(MessageType.SetSystemToD, _serializer.SerializeDateTime(new DateTime(2030, 1, 2, 3, 4, 5))).Item1);
			Assert.True(_runtime.Logged("SetOsTime 2030-01-02T03:04:05"));
			Assert.Equal(MessageType.SetWatchdogIntervalAnswer, Exchange(MessageType.SetWatchdogIntervalRequest, _serializer.SerializeCount(30)).Item1);
		}

		[Fact]
		public void UnknownTypeIsAnErrorAndTheConnectionGoesOn()
		{
			using (Socket socket = OpenSocket(_runtime.Port))
			{
				byte[] empty = new byte[0];
				// Type 250 with an empty payload gets no reply within 1.5 s (Poll takes
				// microseconds). The ping that follows on the same socket shows the connection
				// stayed open.
				ApplicationLayerTransmitionControl.SendPrefix(socket, 250, ref empty);
				Assert.False(socket.Poll(1500000, SelectMode.SelectRead));
				Assert.True(_runtime.Logged("unknown request: 250"));

				ApplicationLayerTransmitionControl.SendPrefix(socket, (byte)MessageType.PingRequest, ref empty);
				Assert.True(socket.Poll(3000000, SelectMode.SelectRead));
				// Receive returns an empty string on success. The first byte left after
				// ExtractIntegratedDataFromBuffer removes the framing is the message type.
				Assert.Equal("", SocketMfc.Receive(socket, 1000, out byte[] answer));
				Assert.Equal((byte)MessageType.PingAnswer, ApplicationLayerTransmitionControl.ExtractIntegratedDataFromBuffer(ref answer)[0]);
			}
		}

		[Fact]
		public void SchemaUploadIsRefusedBehindTheLicence()
		{
			// A baseline count, because earlier tests may already have logged the same refusal.
			int refused = _runtime.Count("OnStart error -12: Service is not activated!");
			using (Socket socket = OpenSocket(_runtime.Port))
			{
				byte[] schema = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
				ApplicationLayerTransmitionControl.SendPrefix(socket, (byte)MessageType.SchemaAnswer, ref schema);
				Assert.True(TestSchema.WaitFor(() => _runtime.Count("OnStart error -12: Service is not activated!") > refused, 4000));
				Assert.False(socket.Poll(100000, SelectMode.SelectRead));
			}
			// The refused upload can leave a pending load in SchemaMgr, so it is cleared here for
			// the tests that follow.
			SchemaMgr.NewSchema = null;
			SchemaMgr.IsLoadingNewSchema = false;
		}

		/// <summary>
		/// A schema with one parameter (address 1), changed by prepare, loaded and started behind
		/// the licence gates (SchemaMgr.LoadSchema, SchemaMgr.Start); the action runs while it runs.
		/// </summary>
		private static void WithSchemaBehindTheGate(Action<SchemaMfc> action, Action<SchemaMfc> prepare = null)
		{
			var schema = TestSchema.New();
			schema.FunctionBlock.AddPort(new ParameterPortMfc(schema.FunctionBlock, 1) { Name = "Setpoint" });
			// Runs before serialization, so prepare's changes go into the schema that gets loaded.
			// The action, by contrast, receives GlobalsMfc.Schema, the instance SchemaMgr loaded.
			prepare?.Invoke(schema);
			Assert.True(SchemaMgr.LoadSchema(TestSchema.Serialize(schema), new ConfigPack()).CanContinue);
			SchemaMgr.Start();
			try
			{
				action(GlobalsMfc.Schema);
			}
			finally
			{
				SchemaMgr.NewSchema = null;
				SchemaMgr.IsLoadingNewSchema = false;
				SchemaMgr.Stop();
				GlobalsMfc.Schema = null;
				Framework.Server.Schema = null;
			}
		}

		[Fact]
		public void WorkerChecksAndReloadsASchemaStartedBehindTheLicenceGate()
		{
			WithSchemaBehindTheGate(schema =>
			{
				// The runtime has no points, so loading reports that points are short. Within 7 s
				// the worker then logs that the schema is not activated.
				Assert.True(_runtime.Logged("Micro: Not enough points available!"));
				Assert.True(TestSchema.WaitFor(() => _runtime.Logged("Micro: Schema is not activated"), 7000));

				string reload = Path.Combine(FlashMfc.SchemaDirectoryName, "Reload");
				Directory.CreateDirectory(FlashMfc.SchemaDirectoryName);
				int refused = _runtime.Count("OnStart error -12: Service is not activated!");
				// An empty Reload file in the schema folder. The worker deletes it and tries to
				// start again, and that start is refused with -12 once more.
				File.WriteAllText(reload, string.Empty);
				Assert.True(TestSchema.WaitFor(() => !File.Exists(reload), 3000));
				Assert.True(TestSchema.WaitFor(() => _runtime.Count("OnStart error -12: Service is not activated!") > refused, 3000));
			});
		}

		[Fact]
		public void OnlineClientSendsTheHistoryOfAConnectorToTheServer()
		{
			using (var server = new OnlineServerStandIn())
			{
				WithSchemaBehindTheGate(schema =>
				{
					// The server turns history on through its config pack.
					Assert.True(TestSchema.WaitFor(() => server.Requests.Any(r => r.Type == MessageType.FunctionBlockPackRequest), 5000));
					var pack = new ConfigPack(schema.FunctionBlock.Guid, schema.ControlSystemGuid);
					pack.Enqueue(new ConfigItem(0, ConfigProperties.SendHistory2Online, _serializer.SerializeBool(true), schema.ControlSystemGuid), DateTime.Now.Ticks);
					var stream = new MemoryStream();
					pack.Serialize(_serializer, stream);
					server.Config = stream.ToArray();

					Assert.True(TestSchema.WaitFor(() => server.Requests.Any(r => r.Type == MessageType.SendOnlineHistoryDataRequest), 8000));
					// The payload is a DataPack header followed by one DataItem, whose Value holds
					// a serialized DoubleN.
					stream = new MemoryStream(server.Requests.First(r => r.Type == MessageType.SendOnlineHistoryDataRequest).Value);
					var history = new DataPack();
					history.DeSerialize(_serializer, stream);
					var item = new DataItem();
					item.DeSerialize(_serializer, stream);
					var value = new DoubleN();
					value.DeSerialize(_serializer, item.Value);
					Assert.Equal(new[] { schema.FunctionBlock.Guid }, history.FBGuids);
					// Function block address 1, the parameter's connector id and the value 7 that
					// prepare set.
					Assert.Equal(((ushort)1, schema.FunctionBlock.FindFBAddress(1).Current.ConID, 7.0), (item.FBAddress, item.ConnectorID, value.Value));
				}, schema =>
				{
					schema.IsOnline = true;
					schema.ClientHostname = "127.0.0.1";
					schema.ClientPort = server.Port;
					PortConnector setpoint = schema.FunctionBlock.FindFBAddress(1).Current;
					setpoint.Value = new DoubleN(7);
					setpoint.GetHistoryInterval1 = 1;
				});
			}
		}

		private byte[] NetSnd(string portName, int hint, double value)
		{
			// Names the receiving port by Name and Hint. The runtime looks the port up by name and
			// corrects a wrong Hint.
			var item = new NetSndItem { Value = new DoubleN(value) };
			item.NetRcvPort.Name = portName;
			item.NetRcvPort.Hint = hint;
			var stream = new MemoryStream();
			item.Serialize(_serializer, stream);
			return stream.ToArray();
		}

		[Fact]
		public void NetSndSetsTheNamedPortAndCorrectsTheHint()
		{
			// With no schema running, NetSnd is answered IdleResponse.
			Assert.Equal(MessageType.IdleResponse, Exchange(MessageType.NetSnd, NetSnd("Setpoint", 0, 7)).Item1);

			WithSchemaBehindTheGate(schema =>
			{
				// Hint 5 is wrong for Setpoint, so the answer echoes the item with Hint 0 and the
				// value is set. Hint 0, already correct, gets IdleResponse, as does a name no port
				// has.
				var (type, value) = Exchange(MessageType.NetSnd, NetSnd("Setpoint", 5, 7));
				Assert.Equal(MessageType.NetSnd, type);
				var answer = new NetSndItem();
				answer.DeSerialize(_serializer, new MemoryStream(value));
				Assert.Equal(0, answer.NetRcvPort.Hint);
				Assert.Equal(7.0, schema.FunctionBlock.FindFBAddress(1).Current.Value.Value);

				Assert.Equal(MessageType.IdleResponse, Exchange(MessageType.NetSnd, NetSnd("Setpoint", 0, 8)).Item1);
				Assert.Equal(MessageType.IdleResponse, Exchange(MessageType.NetSnd, NetSnd("NoSuchPort", 0, 9)).Item1);
			});
		}

		[Fact]
		public void ConfigPackFromTheToolSetsAParameterAndFlashDataComesBack()
		{
			WithSchemaBehindTheGate(schema =>
			{
				FunctionBlockMfc fb = schema.FunctionBlock;
				PortBaseMfc parameter = fb.FindFBAddress(1);
				var pack = new ConfigPack(fb.Guid, schema.ControlSystemGuid);
				// A Value item for function block address 1 and the parameter's connector,
				// carrying 42.5 serialized with the schema's own serializer.
				pack.Enqueue(new ConfigItem(0, ConfigProperties.Value, schema.Serializer.Serialize(new DoubleN(42.5)), fb.Guid, 1, parameter.Current.ConID), DateTime.Now.Ticks);
				var stream = new MemoryStream();
				pack.Serialize(_serializer, stream);

				var (type, value) = Exchange(MessageType.ConfigRequest, stream.ToArray());
				Assert.Equal(MessageType.ConfigResponse, type);
				Assert.Equal(new byte[] { 1 }, value);
				// The value is applied after ConfigResponse has returned, so the test polls for
				// it.
				Assert.True(TestSchema.WaitFor(() => parameter.Current.Value.HasValue && parameter.Current.Value.Value == 42.5, 2000));

				(type, value) = Exchange(MessageType.GetAllFlashDataRequest, new byte[0]);
				// Flash data comes back under the type ConfigRequest, as a ConfigPack whose first
				// item holds the stored 42.5.
				Assert.Equal(MessageType.ConfigRequest, type);
				ConfigPack flash = ConfigPack.Create(_serializer, new MemoryStream(value));
				var item = (ConfigItem)flash.Peek(0);
				var saved = new DoubleN();
				saved.DeSerialize(_serializer, item.Value);
				Assert.Equal(42.5, saved.Value);
			});
		}
	}
}
