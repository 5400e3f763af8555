using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using Crossplatform.SSL;
using Xunit;

namespace Tests.CrossplatformSSL
{
    /// <summary>A test CA whose list and CRL are served over HTTP on loopback, and TLS servers on loopback.</summary>
    public sealed class SslFixture : IDisposable
    {
        public readonly X509Certificate2 Ca, Leaf, Stranger, SelfSigned;
        public readonly string Url;
        readonly HttpListener http = new HttpListener();
        readonly List<TcpListener> servers = new List<TcpListener>();

        public SslFixture()
        {
            // Url has to be set before Make runs, because each leaf embeds Url + "ca.crl" as its
            // CRL distribution point.
            Url = "http://127.0.0.1:" + FreePort() + "/";
            Ca = Make("Test CA", null, true);
            Leaf = Make("127.0.0.1", Ca, false);
            Stranger = Make("127.0.0.1", Make("Other CA", null, true), false);
            SelfSigned = Make("127.0.0.1", null, false);
            // The served list holds only Ca, so the program trusts Leaf through it but not
            // Stranger.
            byte[] caList = Encoding.ASCII.GetBytes(Ca.ExportCertificatePem() + "\n");
            // This CRL has number 1, no entries and is valid for one day, so a revocation check on
            // Leaf finds it not revoked.
            byte[] crl = new CertificateRevocationListBuilder().Build(Ca, 1, DateTimeOffset.Now.AddDays(1), HashAlgorithmName.SHA256);
            http.Prefixes.Add(Url);
            http.Start();
            Task.Run(async () =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext ctx = await http.GetContextAsync();
                    // Every path except /ca.crl, including /cacert.pem, gets the CA list.
                    byte[] body = ctx.Request.Url.AbsolutePath == "/ca.crl" ? crl : caList;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            });
            // This points the program's CA list download at this listener.
            // CaListFallsBackToTheShippedBundle overrides it and then restores it.
            Environment.SetEnvironmentVariable("SSL_ROOT_CA_URL", Url + "cacert.pem");
        }

        X509Certificate2 Make(string cn, X509Certificate2 issuer, bool ca)
        {
            ECDsa key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            CertificateRequest req = new CertificateRequest("CN=" + cn, key, HashAlgorithmName.SHA256);
            // The constraint is critical. A path length of 0 with no length constraint means no
            // limit.
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(ca, false, 0, true));
            req.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(req.PublicKey, false));
            if (ca)
            {
                req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            }
            else
            {
                SubjectAlternativeNameBuilder san = new SubjectAlternativeNameBuilder();
                san.AddIpAddress(IPAddress.Loopback);
                req.CertificateExtensions.Add(san.Build());
                req.CertificateExtensions.Add(CertificateRevocationListBuilder.BuildCrlDistributionPointExtension(new[] { Url + "ca.crl" }));
            }
            // The start is backdated five minutes so the certificate is already valid when it is
            // checked right after creation.
            DateTimeOffset from = DateTimeOffset.Now.AddMinutes(-5);
            if (issuer == null)
            {
                return req.CreateSelfSigned(from, from.AddDays(1));
            }
            // Create returns a certificate without a private key. The copy with the key is
            // returned so a server can present it, and the keyless one is disposed.
            using (X509Certificate2 cert = req.Create(issuer, from, from.AddDays(1), RandomNumberGenerator.GetBytes(8)))
            {
                return cert.CopyWithPrivateKey(key);
            }
        }

        /// <summary>
        /// Port 0 lets the OS pick a port. The listener is stopped so that HttpListener can bind
        /// the port.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts a TLS server on 127.0.0.1 showing the certificate; returns its port.</summary>
        public string Serve(X509Certificate2 cert)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            servers.Add(listener);
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    // Each connection runs on its own task so the accept loop can take the next
                    // client at once.
                    _ = Task.Run(async () =>
                    {
                        using (client)
                        using (SslStream ssl = new SslStream(client.GetStream()))
                        {
                            // Handshakes fail whenever the client rejects the certificate.
                            // Catching the exception keeps that from faulting the task.
                            try { await ssl.AuthenticateAsServerAsync(cert); } catch (Exception) { }
                        }
                    });
                }
            });
            // The port is returned as a string because it is passed directly as a program
            // argument.
            return ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        }

        public void Dispose()
        {
            // Closing the listener makes the pending GetContextAsync throw, which ends the serving
            // loop. Stopping each TcpListener ends its accept loop the same way.
            http.Close();
            servers.ForEach(s => s.Stop());
        }
    }

    /// <summary>
    /// Tests here change process-wide state (Console.Out and SSL_ROOT_CA_URL), so they must not run
    /// in parallel.
    /// </summary>
    [CollectionDefinition("CrossplatformSSL", DisableParallelization = true)]
    public class SslCollection : ICollectionFixture<SslFixture> { }

    [Collection("CrossplatformSSL")]
    public class CrossplatformSslTests
    {
        readonly SslFixture f;

        public CrossplatformSslTests(SslFixture f)
        {
            this.f = f;
        }

        /// <summary>
        /// This runs the program in-process. Console.Out is restored in finally even when Main
        /// throws.
        /// </summary>
        static string Run(params string[] args)
        {
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>Runs the program itself with its system store read from the given file.</summary>
        static string RunWithSystemStore(string caFile, params string[] args)
        {
            // SSL_CERT_FILE is set only in the child's environment, so the test process keeps its
            // own store.
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(typeof(SSLVerificationUtil).Assembly.Location);
            Array.ForEach(args, psi.ArgumentList.Add);
            psi.Environment["SSL_CERT_FILE"] = caFile;
            using (Process p = Process.Start(psi))
            {
                Task<string> output = p.StandardOutput.ReadToEndAsync();
                // Stderr is drained as well so the child cannot block on a full pipe.
                p.StandardError.ReadToEndAsync();
                // The child gets at most 20 s. If it is killed, the output read so far is still
                // returned.
                if (!p.WaitForExit(20000))
                {
                    p.Kill();
                }
                return output.Result;
            }
        }

        [Fact]
        public void WrongArgumentsPrintUsage()
        {
            // Only two arguments are given, so MODE is missing.
            string output = Run("127.0.0.1", "443");
            Assert.Contains("[HOST] [PORT] [MODE]", output);
            Assert.DoesNotContain("TEST CERTIFICATE", output);
        }

        [Fact]
        public void SystemModeTrustsTheSystemStoreOnly()
        {
            string caFile = Path.GetTempFileName();
            File.WriteAllText(caFile, f.Ca.ExportCertificatePem());
            try
            {
                Assert.Contains("SYSTEM verify => Certificate is VALID", RunWithSystemStore(caFile, "127.0.0.1", f.Serve(f.Leaf), "SYSTEM"));
                string selfSigned = RunWithSystemStore(caFile, "127.0.0.1", f.Serve(f.SelfSigned), "SYSTEM");
                Assert.Contains("SYSTEM verify => Certificate is INVALID", selfSigned);
                // A self-signed certificate forms a chain of the leaf alone.
                Assert.Contains("Number of chain elements: 1", selfSigned);
            }
            finally
            {
                File.Delete(caFile);
            }
        }

        [Fact]
        public void OpenSslModeTrustsTheDownloadedCaListOnly()
        {
            string known = Run("127.0.0.1", f.Serve(f.Leaf), "OPENSSL");
            // Depth 1 is Ca, the issuer found in the downloaded list.
            Assert.Contains("depth: 1, result: X509_V_OK", known);
            Assert.Contains("OpenSSL verify => Certificate is VALID", known);

            string unknown = Run("127.0.0.1", f.Serve(f.Stranger), "OPENSSL");
            Assert.Contains("result: X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE", unknown);
            Assert.Contains("OpenSSL verify => Certificate is INVALID", unknown);

            string selfSigned = Run("127.0.0.1", f.Serve(f.SelfSigned), "OPENSSL");
            Assert.Contains("result: X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT", selfSigned);
            Assert.Contains("OpenSSL verify => Certificate is INVALID", selfSigned);
        }

        [Fact]
        public void CaListFallsBackToTheShippedBundle()
        {
            // Nothing listens on loopback port 1, so the download fails and the shipped bundle is
            // used.
            Environment.SetEnvironmentVariable("SSL_ROOT_CA_URL", "http://127.0.0.1:1/cacert.pem");
            try
            {
                Stopwatch watch = Stopwatch.StartNew();
                X509Certificate2Collection roots = RootCertificateUtil.GetRootCertificates();
                // The fallback must not wait long on the failed download.
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(5));
                Assert.True(roots.Count > 50);
                // Ca comes only from the served list, so it must be absent from the shipped
                // bundle.
                Assert.DoesNotContain(roots, c => c.Subject == f.Ca.Subject);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SSL_ROOT_CA_URL", f.Url + "cacert.pem");
            }
        }

        [Fact]
        public void OtherModeListsStoresOnly()
        {
            string output = Run("127.0.0.1", f.Serve(f.Leaf), "LIST");
            Assert.Contains("Root, LocalMachine has", output);
            Assert.DoesNotContain("Verifying", output);
        }
    }
}
