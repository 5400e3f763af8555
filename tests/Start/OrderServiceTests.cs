using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Lorralor.Assemble.MonoServer.FrameworkConsole.Properties;
using Stubs.OrderService;
using Xunit;

namespace Tests.Start
{
	/// <summary>
	/// The order service client against the SOAP stand-in on loopback: the controller's first
	/// schema and visualisation, and a function code.
	/// </summary>
	[Collection("Schema")]
	public class OrderServiceTests : IDisposable
	{
		private readonly OrderServiceStandIn _service;

		public OrderServiceTests()
		{
			// Binds port 0 to learn a free port, then frees it for the service to bind.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			_service = new OrderServiceStandIn(port, new byte[] { 1, 6, 7, 8 }, new byte[] { 9, 9 });
			// The client takes the service URL from these settings.
			Settings.Default["OrderServiceUrl"] = _service.Url;
			// The controller id file, in the working directory.
			File.WriteAllText("cid", "CID-4711\nsecond line");
		}

		public void Dispose()
		{
			_service.Dispose();
			File.Delete("cid");
			// Also deleted here in case a test fails before the client removes it.
			File.Delete("../initialcode");
		}

		[Fact]
		public void FirstSchemaIsLoadedForTheControllersId()
		{
			string[] loaded = LANRERO.Generator.OrderService.OrderService.LoadSchema();
			Assert.Equal(new byte[] { 1, 6, 7, 8 }, Convert.FromBase64String(loaded[0]));
			Assert.Equal(new byte[] { 9, 9 }, Convert.FromBase64String(loaded[1]));
			Assert.Equal("GetSchemaForController", _service.Calls[0][0]);
			Assert.NotEmpty(_service.Calls[0][1]);
		}

		[Fact]
		public void FunctionCodeIsSentOnceAndWithoutIdNothingIsAsked()
		{
			File.WriteAllText("../initialcode", "FC-1");
			Assert.True(LANRERO.Generator.OrderService.OrderService.ProcessFunctionCode());
			Assert.Equal("FC-1", _service.Calls[0][2]);
			// The client removes the file after sending, so the code is sent only once.
			Assert.False(File.Exists("../initialcode"));

			File.Delete("cid");
			// Without the id file no call is made; xUnit builds a new instance for each test, so
			// Calls holds only the function code call.
			Assert.Null(LANRERO.Generator.OrderService.OrderService.LoadSchema());
			Assert.Single(_service.Calls);
		}
	}
}
