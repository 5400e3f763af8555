using System;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Tests.Logic
{
	/// <summary>
	/// Stands in for the market price service: answers every GET on 127.0.0.1 with the text given.
	/// </summary>
	internal sealed class PriceServiceStandIn : IDisposable
	{
		private readonly HttpListener listener = new HttpListener();
		public readonly string Url;
		public string Body = string.Empty;

		public PriceServiceStandIn()
		{
			// Port 0 makes the system pick a free port; the probe is stopped again so that
			// HttpListener can bind that same port.
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			int port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			Url = "http://127.0.0.1:" + port + "/v1/marketdata";
			// An HttpListener prefix must end with "/"; this root prefix also covers the
			// /v1/marketdata path in Url.
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Task.Run(Serve);
		}

		private async Task Serve()
		{
			while (listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					// GetContextAsync throws once Dispose has closed the listener, and that ends
					// the loop.
					context = await listener.GetContextAsync();
				}
				catch (Exception)
				{
					return;
				}
				// Body is read for each request, so a test can change the answer between calls.
				byte[] data = Encoding.UTF8.GetBytes(Body);
				context.Response.ContentType = "application/json";
				context.Response.OutputStream.Write(data, 0, data.Length);
				context.Response.Close();
			}
		}

		public void Dispose()
		{
			listener.Close();
		}
	}

	/// <summary>
	/// Stands in for the host of the TLS check on 127.0.0.1:443: a TLS server whose certificate,
	/// made for this run, is trusted by the current user while the stand-in lives.
	/// </summary>
	internal sealed class TlsCheckStandIn : IDisposable
	{
		private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 443);
		private readonly X509Certificate2 certificate;
		private readonly X509Certificate2 trusted;

		public TlsCheckStandIn()
		{
			using (RSA rsa = RSA.Create(2048))
			{
				CertificateRequest request = new CertificateRequest("CN=127.0.0.1", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
				SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
				san.AddIpAddress(IPAddress.Loopback);
				request.CertificateExtensions.Add(san.Build());
				// The certificate is marked as a CA so that, being self-signed, it can act as its
				// own root in the trust store.
				request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
				using (X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
				{
					// The server copy is loaded from the PFX so that it carries the private key.
					// The trusted copy comes from the Cert export, which holds the public part
					// only.
					certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
					trusted = X509CertificateLoader.LoadCertificate(made.Export(X509ContentType.Cert));
				}
			}
			// The store is per user, so the run needs no machine-wide rights. Dispose removes the
			// certificate again.
			using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
			{
				store.Open(OpenFlags.ReadWrite);
				store.Add(trusted);
			}
			listener.Start();
			Task.Run(Serve);
		}

		private async Task Serve()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					// AcceptTcpClientAsync throws after Stop in Dispose, and that ends the loop.
					client = await listener.AcceptTcpClientAsync();
				}
				catch (Exception)
				{
					return;
				}
				try
				{
					using (client)
					using (SslStream stream = new SslStream(client.GetStream()))
					{
						// Only the handshake is served. A failed handshake is swallowed so that
						// the loop keeps accepting.
						await stream.AuthenticateAsServerAsync(certificate);
					}
				}
				catch (Exception)
				{
				}
			}
		}

		public void Dispose()
		{
			listener.Stop();
			using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
			{
				store.Open(OpenFlags.ReadWrite);
				store.Remove(trusted);
			}
		}
	}
}
