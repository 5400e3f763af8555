/*
 * Connects to a host over TCP and reports whether its TLS certificate validates, using either the
 * framework SslStream or an OpenSSL-based stream. The OpenSSL stream is checked against root
 * certificates gathered from a downloaded or embedded bundle. TestSSLCertificateValidations first
 * logs the certificate stores, then runs one of the two checks according to the mode text;
 * IsSSLCertificateValid instead picks the OpenSSL check on Mono and the system check elsewhere.
 * Both checks log the chain from their validation callbacks and turn handshake exceptions into a
 * logged false. The OpenSSL path keeps its trust list in static fields that are filled on first
 * use and reused by later calls in the process.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using OpenSSL.Core;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;

namespace Crossplatform.SSL
{
    public static class SSLVerificationUtil
    { 
        /// <summary>
        /// Chooses the verifier by runtime, without the logging headers: on Mono the OpenSSL check
        /// with the bundle's roots, elsewhere the SslStream check that relies on the platform trust
        /// store.
        /// </summary>
        public static bool IsSSLCertificateValid(string host, int port)
        { 
            if (PlatformHelper.IsRunningOnMono())
            {
                return OpenSSLCertificateVerificationUtil.VerifySSLCertificate(host, port);
            }

            return SystemCertificateVerificationUtil.VerifySSLCertificate(host, port);
        }

        /// <summary>
        /// Runs one diagnostic pass. The mode match ignores case, so "OpenSSL" becomes "openssl"
        /// and selects the second branch. Any other text skips both branches, leaving only the
        /// store listing and the closing separator in the log.
        /// </summary>
        public static void TestSSLCertificateValidations(string host, int port, string mode)
        {
            // Both variables are set on the current process before any socket is opened by this
            // method.
            Environment.SetEnvironmentVariable("PREFER_IPv4_STACK", "1");
            Environment.SetEnvironmentVariable("MONO_LOG_LEVEL", "debug");

            TestLogger.Log("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
            TestLogger.Log("TEST CERTIFICATE OF {0}:{1}", host, port);

            TestLogger.Log("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
            TestLogger.Log("CERTIFICATES IN STORE");

            TestLogger.Log("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
            RootCertificateUtil.ListStoreCertificates();

            if (mode.ToLower() == "system")
            {
                TestLogger.Log("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                TestLogger.Log("SYSTEM CLASS VERIFICATION");
                TestLogger.Log("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");

                // The TLS provider variable is logged only on Mono; if it is unset the value is
                // null and prints as empty.
                if (PlatformHelper.IsRunningOnMono())
                {
                    TestLogger.Log("MONO PROVIDER {0}", Environment.GetEnvironmentVariable("MONO_TLS_PROVIDER"));
                }

                bool valid = SystemCertificateVerificationUtil.VerifySSLCertificate(host, port);

                TestLogger.Log("SYSTEM verify => Certificate is {0}", valid ? "VALID" : "INVALID");
            }
            else if (mode.ToLower() == "openssl")
            {
                TestLogger.Log("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
                TestLogger.Log("OPENSSL VERIFICATION");
                TestLogger.Log("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");

                bool valid = OpenSSLCertificateVerificationUtil.VerifySSLCertificate(host, port);

                TestLogger.Log("OpenSSL verify => Certificate is {0}", valid ? "VALID" : "INVALID");
            }

            TestLogger.Log("XXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXXX");
        }
    }

    /// <summary>
    /// Verifies certificates through the OpenSSL wrapper types. The static fields persist across
    /// calls: rootCertificates and CAChain are filled by the first call that finds rootCertificates
    /// empty, and nothing here adds to ClientCertificateList, so no client certificate is offered.
    /// </summary>
    static class OpenSSLCertificateVerificationUtil
    {
        static X509Certificate2Collection rootCertificates = new X509Certificate2Collection();
        static OpenSSL.X509.X509Chain CAChain = new OpenSSL.X509.X509Chain();
        static OpenSSL.X509.X509List ClientCertificateList = new OpenSSL.X509.X509List();

        /// <summary>
        /// Reports whether cert is the very same object as some element of chain, comparing by
        /// reference rather than by content. A null cert or a null chain gives false. The loop does
        /// not stop at the first match, but the result is the same.
        /// </summary>
        static private bool CheckCert(OpenSSL.X509.X509Certificate cert, OpenSSL.X509.X509Chain chain)
        {
            bool isInChain = false;

            if (cert == null || chain == null)
            {
                return isInChain;
            }

            foreach (var itm in chain)
            {
                if (object.ReferenceEquals(cert, itm))
                {
                    isInChain = true;
                }
            }

            return isInChain;
        }

        /// <summary>
        /// Called by the OpenSSL stream during the handshake with OpenSSL's verdict for the
        /// certificate at the given depth; the return value decides whether that certificate is
        /// accepted. It logs the certificate and every chain element, then maps the verdict:
        /// issuer, trust and validity-period errors give false, and X509_V_OK gives true.
        /// </summary>
        static bool OpenSSLRemoteCertificateValidationCallback(object sender, OpenSSL.X509.X509Certificate certificate, OpenSSL.X509.X509Chain chain, int depth, OpenSSL.X509.VerifyResult verificationResult)
        {
            TestLogger.Log("OpenSSLRemoteCertificateValidationCallback {0} depth: {1}, result: {2}", certificate.Subject, depth, verificationResult);

            foreach (var item in chain)
            {
                TestLogger.Log("CHAIN CERT issuer={0} subj={1} serial={2}", item.Issuer, item.Subject, item.SerialNumber);
            }

            switch (verificationResult)
            {
                case OpenSSL.X509.VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT:
                case OpenSSL.X509.VerifyResult.X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN:
                case OpenSSL.X509.VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY:
                case OpenSSL.X509.VerifyResult.X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE:
                case OpenSSL.X509.VerifyResult.X509_V_ERR_CERT_UNTRUSTED:
                    {
                        TestLogger.Log("Certificate CHECK FAILED");
                        return false;
                    }

                case OpenSSL.X509.VerifyResult.X509_V_ERR_CERT_NOT_YET_VALID:
                case OpenSSL.X509.VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_BEFORE_FIELD:
                    {
                        TestLogger.Log("Certificate is not valid yet");
                        return false;
                    }

                case OpenSSL.X509.VerifyResult.X509_V_ERR_CERT_HAS_EXPIRED:
                case OpenSSL.X509.VerifyResult.X509_V_ERR_ERROR_IN_CERT_NOT_AFTER_FIELD:
                    {
                        TestLogger.Log("Certificate is expired");
                        return false;
                    }

                // A self-signed certificate at depth zero is accepted only when CheckCert finds
                // that same certificate object among the chain elements handed to this callback.
                case OpenSSL.X509.VerifyResult.X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
                    {
                        bool certOk = CheckCert(certificate, chain);

                        if (certOk)
                        {
                            TestLogger.Log("Certificate CHECK OK");
                        }
                        else
                        {
                            TestLogger.Log("Certificate CHECK FAILED");
                        }

                        return certOk;
                    }

                case OpenSSL.X509.VerifyResult.X509_V_OK:
                    {
                        TestLogger.Log("Certificate CHECK OK");
                        return true;
                    }

                // Any verdict not listed above, such as a signature error, falls through to the
                // rejection below.
                default:
                    break;
            }

            TestLogger.Log("Certificate CHECK FAILED");
            return false;
        }

        /// <summary>
        /// Opens a TCP connection, wraps it in an OpenSSL stream with the callback above, and
        /// returns whether the client handshake authenticated. Failures inside the stream are
        /// logged by the inner catch, and failures before it by the outer one; both then reach the
        /// final return false. The TcpClient constructor sits outside the try, so a name lookup or
        /// connect failure propagates to the caller.
        /// </summary>
        public static bool VerifySSLCertificate(string host, int port)
        {
            TestLogger.Log("Verifying cerificate for {0}:{1} with OpenSSL classes", host, port);

            using (TcpClient tcpClient = new TcpClient(host, port))         
            {
                try
                {
                    tcpClient.NoDelay = true;
                    NetworkStream networkStream = tcpClient.GetStream();
                    // Reads and writes on the socket each give up after 1000 ms, which bounds how
                    // long a stalled handshake can block.
                    networkStream.ReadTimeout = 1000;
                    networkStream.WriteTimeout = 1000;               

                    using (OpenSSL.SSL.SslStream sslStream = new OpenSSL.SSL.SslStream(networkStream, true, OpenSSLRemoteCertificateValidationCallback))
                    {
                        try
                        {
                            // The trust list is loaded lazily, with each root from
                            // RootCertificateUtil converted from DER into an OpenSSL certificate
                            // and appended to CAChain. If no roots could be loaded, the count
                            // stays zero and the next call tries again. CAChain is never cleared
                            // here.
                            if (rootCertificates.Count == 0)
                            {
                                rootCertificates = RootCertificateUtil.GetRootCertificates();

                                foreach (X509Certificate2 caCertificate in rootCertificates)
                                {
                                    BIO certInMemory = new BIO(caCertificate.GetRawCertData());
                                    OpenSSL.X509.X509Certificate caCert = OpenSSL.X509.X509Certificate.FromDER(certInMemory);
                                    CAChain.Add(caCert);
                                }
                            }

                            // Handshakes with host as the target name, the empty client list,
                            // CAChain as the trusted roots, the Tls protocol setting and all
                            // cipher strengths.
                            sslStream.AuthenticateAsClient(host, ClientCertificateList, CAChain, OpenSSL.SSL.SslProtocols.Tls, OpenSSL.SSL.SslStrength.All, true);
                            return sslStream.IsAuthenticated;
                        }
                        catch(Exception e)
                        {
                            TestLogger.Log("{0} {1}", e.GetType().Name, e.Message);
                            if (e.InnerException != null)
                            {
                                TestLogger.Log("INNER {0} {1}", e.InnerException.GetType().Name, e.InnerException.Message);
                            }
                            TestLogger.Log(e.StackTrace);
                            Console.Error.WriteLine(e);
                        }
                        finally
                        {
                            sslStream.Close();
                        }
                    }
                }
                catch (Exception e)
                {
                    TestLogger.Log("{0} {1}", e.GetType().Name, e.Message);
                    if (e.InnerException != null)
                    {
                        TestLogger.Log("INNER {0} {1}", e.InnerException.GetType().Name, e.InnerException.Message);
                    }
                    TestLogger.Log(e.StackTrace);
                    Console.Error.WriteLine(e);
                }
                finally
                {
                    tcpClient.Close();
                }
            }

            return false;
        }  
    }

    /// <summary>
    /// Verifies with the framework SslStream, which builds the chain itself and reports problems to
    /// the callback as SslPolicyErrors.
    /// </summary>
    static class SystemCertificateVerificationUtil
    {
        /// <summary>
        /// Holds the last server certificate passed to the callback. It is reset to null at the
        /// start of each verification, so it stays null if the handshake never reaches certificate
        /// validation.
        /// </summary>
        static X509Certificate serverCertificate = null;

        /// <summary>
        /// Logs the chain policy, each chain element with its extensions and statuses, and the
        /// overall chain status. It accepts only when the framework reported no policy error, so a
        /// name mismatch, an unavailable certificate or chain errors all lead to rejection.
        /// </summary>
        static bool RemoteCertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            serverCertificate = certificate;

            TestLogger.Log("Certificate error: {0}", sslPolicyErrors);

            TestLogger.Log("Chain revocation flag: {0}", Enum.GetName(typeof(X509RevocationFlag), chain.ChainPolicy.RevocationFlag));
            TestLogger.Log("Chain revocation mode: {0}", Enum.GetName(typeof(X509RevocationMode), chain.ChainPolicy.RevocationMode));
            TestLogger.Log("Chain verification flag: {0}", Enum.GetName(typeof(X509VerificationFlags), chain.ChainPolicy.VerificationFlags));
            TestLogger.Log("Chain verification time: {0} {1}", chain.ChainPolicy.VerificationTime.ToShortDateString(), chain.ChainPolicy.VerificationTime.ToLongTimeString()); 

            TestLogger.Log("Number of chain elements: {0}", chain.ChainElements.Count);
            TestLogger.Log("Chain elements synchronized? {0}", chain.ChainElements.IsSynchronized);           

            var enumerator = chain.ChainElements.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509ChainElement element = enumerator.Current;
                TestLogger.Log("Element issuer={0} subj={1} serial={2} thumb={3}", element.Certificate.Issuer, element.Certificate.Subject, element.Certificate.SerialNumber, element.Certificate.Thumbprint);
                TestLogger.Log("Element certificate valid until: {0}", element.Certificate.NotAfter);
                TestLogger.Log("Element certificate is valid: {0}", element.Certificate.Verify());
                TestLogger.Log("Element information: {0}", element.Information);

                TestLogger.Log("Element extension count: {0}", element.Certificate.Extensions.Count);

                for (int i = 0; i < element.Certificate.Extensions.Count; i++)
                {
                    TestLogger.Log("Element extension {0}: {1} critical={2} data={3}", i, element.Certificate.Extensions[i].Oid.Value, element.Certificate.Extensions[i].Critical, element.Certificate.Extensions[i].RawData);
                }

                // ChainElementStatus is treated as possibly null and counted as zero in that case.
                TestLogger.Log("Element error status length: {0}", element.ChainElementStatus != null ? element.ChainElementStatus.Length : 0);

                if (element.ChainElementStatus != null)
                {
                    for (int i = 0; i < element.ChainElementStatus.Length; i++)
                    {
                        TestLogger.Log("Element Status {0}: {1}", i, element.ChainElementStatus[i].StatusInformation);
                    }
                }
            }

            foreach (var statusItem in chain.ChainStatus)
            {
                TestLogger.Log("Chain Status: {0}", statusItem.StatusInformation);
            }

            if (sslPolicyErrors == SslPolicyErrors.None)
            {
                TestLogger.Log("Certificate CHECK OK");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Connects, runs a TLS 1.2 client handshake with revocation checking, and returns whether
        /// it authenticated. The stream is created with leaveInnerStreamOpen set to true, so the
        /// socket is closed by the TcpClient close in the outer finally.
        /// </summary>
        public static bool VerifySSLCertificate(string host, int port)
        {
            serverCertificate = null;
            TestLogger.Log("Verifying cerificate for {0}:{1} with STANDARD classes.", host, port);

            using (TcpClient tcpClient = new TcpClient(host, port))
            {
                try
                {
                    using (SslStream sslStream = new SslStream(tcpClient.GetStream(), true, RemoteCertificateValidationCallback))
                    {                        
                        try
                        {
                            X509Certificate2Collection clientCertificates = new X509Certificate2Collection();
                            // When the callback returns false, AuthenticateAsClient throws
                            // AuthenticationException instead of returning, so a rejected
                            // certificate reaches the outer catch and the method returns false.
                            sslStream.AuthenticateAsClient(host, clientCertificates, System.Security.Authentication.SslProtocols.Tls12, true);
                            return sslStream.IsAuthenticated;
                        }
                        catch (NotSupportedException e)
                        {
                            TestLogger.Log("UNSUPPORTED - SSL CONNECT FAILED");
                            throw e;
                        }
                        catch (AuthenticationException e)
                        {
                            throw e;
                        }
                        finally
                        {
                            sslStream.Close();
                        }
                    }
                }
                catch(Exception e)
                { 
                    TestLogger.Log("{0} {1}", e.GetType().Name, e.Message);
                    if (e.InnerException != null)
                    {
                        TestLogger.Log("INNER {0} {1}", e.InnerException.GetType().Name, e.InnerException.Message);
                    }
                    TestLogger.Log(e.StackTrace);
                    Console.Error.WriteLine(e);
                }
                finally
                {
                    tcpClient.Close();
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Builds a root certificate collection from a certificate bundle fetched over HTTPS, or from
    /// an embedded resource when the fetch fails. It also lists the machine's certificate stores
    /// for diagnostics.
    /// </summary>
    static class RootCertificateUtil
    {   
        static private string urlToRetrieveRootCAUpdate = "https://curl.haxx.se/ca/cacert.pem";
        /// <summary>
        /// Manifest resource name of the bundled certificate file; GetManifestResourceStream
        /// returns null when no resource has exactly this name.
        /// </summary>
        static private string resourceCA = @"MonoSSLTest.certs.cacert.pem";

        /// <summary>
        /// Turns backslash-separated three-digit octal escapes into bytes. Splitting on the
        /// backslash leaves an empty first part, hence the length minus one and the loop starting
        /// at 1. For example, \101\060 splits into empty, 101 and 060, giving 1*64+0*8+1 = 65 and
        /// 0*64+6*8+0 = 48. Only the first three characters of each part are read.
        /// </summary>
        static private byte[] DecodeOctalString(string s)
        {
            string[] octals = s.Split('\\');
            byte[] raw;

            raw = new byte[octals.Length - 1];

            for (int i = 1; i < octals.Length; i++)
            {
                raw[i - 1] = (byte)(((octals[i][0] - '0') << 6) +
                    ((octals[i][1] - '0') << 3) +
                    (octals[i][2] - '0'));
            }

            return raw;
        }

        /// <summary>
        /// Expects the Base64 body of one PEM certificate with its line breaks already removed.
        /// </summary>
        static private X509Certificate2 DecodePEMCertificate(string s)
        {
            byte[] raw = Convert.FromBase64String(s);

            return new X509Certificate2(raw);
        }

        static private X509Certificate2 DecodeCertificate(string s)
        {
            byte[] raw = DecodeOctalString(s);
            return new X509Certificate2(raw);
        }

        static private Stream GetRootFromResource()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            return assembly.GetManifestResourceStream(resourceCA);
        }

        /// <summary>
        /// Downloads the bundle from the SSL_ROOT_CA_URL environment variable if it is set, or else
        /// from the default address, with a 15 second timeout. Any failure, including a rejected
        /// server certificate, yields null so the caller falls back to the resource.
        /// </summary>
        static private Stream GetRootFromURL()
        {
            Stream stream;
            try
            {
                // The callback is assigned to the process-wide ServicePointManager, so it stays in
                // force for later HttpWebRequest connections too. It accepts the server only when
                // there are no policy errors.
                ServicePointManager.ServerCertificateValidationCallback = delegate (
                    object sender,
                    X509Certificate certificate,
                    X509Chain chain,
                    System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    if (sslPolicyErrors != SslPolicyErrors.None)
                    {
                        Console.Error.WriteLine("WARNING: Downloading the trusted certificate list couldn't be done securely.");
                        return false;
                    }

                    return true;
                };

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Environment.GetEnvironmentVariable("SSL_ROOT_CA_URL") ?? urlToRetrieveRootCAUpdate);
                req.Timeout = 15 * 1000; // 15 seconds
                stream = req.GetResponse().GetResponseStream();
            }
            catch (Exception)
            {
                stream = null;
            }

            return stream;
        }

        /// <summary>
        /// Reads the bundle line by line with a small state machine. Outside a block, a BEGIN
        /// CERTIFICATE line starts a PEM block, setting both begin and reading, while a CKA_VALUE
        /// MULTILINE_OCTAL line starts an octal block, setting reading only. Inside a block, lines
        /// are collected until the matching end line, then decoded and added. When neither source
        /// gives a stream, the result is an empty collection.
        /// </summary>
        static private X509Certificate2Collection DecodeCollection()
        {
            X509Certificate2Collection store = new X509Certificate2Collection();
            StringBuilder sb = new StringBuilder();
            bool begin = false;
            bool reading = false;

            System.IO.Stream rootStream = GetRootFromURL(); // First try to output the result of the request
            if (rootStream == null)
            {
                // NOTE: there is a problem when running with Mono because the embedded resources have
                // name-spaces that are different and not the same as the class names...
                // better use the one provided by Visual Studio which respects the (class name + path(s))
                rootStream = GetRootFromResource(); // on error try with the cached file
            }

            if (rootStream == null)
            {
                // on error return no certificate
                return store;
            }

            using (System.IO.StreamReader sr = new System.IO.StreamReader(rootStream))
            {
                while (true)
                {
                    string line = sr.ReadLine();
                    if (line == null)
                        break;

                    if (reading)
                    {
                        // begin keeps the two block types apart: a PEM block ends only at its END
                        // CERTIFICATE marker, and an octal block ends at a line starting with END,
                        // which a PEM end marker never matches because it starts with dashes.
                        if (begin && line.StartsWith("-----END CERTIFICATE-----"))
                        {
                            reading = false;
                            // The collected Base64 has no separators because lines are appended
                            // without newlines. A malformed body throws here, and this method does
                            // not catch it.
                            X509Certificate2 c = DecodePEMCertificate(sb.ToString());
                            store.Add(c);
                            sb = new StringBuilder();
                        }
                        else if (line.StartsWith("END"))
                        {
                            reading = false;
                            X509Certificate2 c = DecodeCertificate(sb.ToString());
                            store.Add(c);
                            sb = new StringBuilder();
                        }
                        else
                            sb.Append(line);
                    }
                    else
                    {
                        // The marker line itself is never appended; only the lines after it are
                        // collected.
                        begin = reading = line.StartsWith("-----BEGIN CERTIFICATE-----");

                        if (!begin)
                        {
                            reading = line.StartsWith("CKA_VALUE MULTILINE_OCTAL");
                        }
                    }
                }

                rootStream.Close();
            }

            return store;
        }

        /// <summary>
        /// Returns the decoded roots, or an empty collection when nothing could be loaded.
        /// </summary>
        static public X509Certificate2Collection GetRootCertificates()
        {
            X509Certificate2Collection fetch = DecodeCollection();

            if (fetch == null)
            {
                return new X509Certificate2Collection();
            }

            if (fetch.Count == 0)
            {
                return fetch;
            }

            return fetch;
        }

        /// <summary>
        /// Opens every StoreName in every StoreLocation with OpenExistingOnly, so stores that do
        /// not exist are not created. The resulting CryptographicException is logged as "has NO
        /// certificates", other errors are logged in full, and the store is closed in either case.
        /// </summary>
        static public void ListStoreCertificates()
        {
            TestLogger.Log("Listing Store contents");

            foreach (StoreLocation location in (StoreLocation[])Enum.GetValues(typeof(StoreLocation)))
            {
                foreach (StoreName name in (StoreName[])Enum.GetValues(typeof(StoreName)))
                {
                    X509Store store = new X509Store(name, location);  
                    try
                    {
                        store.Open(OpenFlags.OpenExistingOnly);
                        TestLogger.Log("{0}, {1} has {2,4} certificates", store.Name, store.Location, store.Certificates.Count);

                        foreach (X509Certificate2 certificate in store.Certificates)
                        {
                            TestLogger.Log("CERT issuer={0} subj={1} serial={2} thumb={3}", certificate.Issuer, certificate.Subject, certificate.SerialNumber, certificate.Thumbprint);
                        }  
                    }
                    catch (CryptographicException)
                    {
                        TestLogger.Log("{0}, {1} has NO certificates", store.Name, store.Location);
                    }
                    catch (Exception e)
                    {
                        TestLogger.Log("CERTIFICATE STORE OPEN FAILED {0}, {1}", store.Name, store.Location);
                        TestLogger.Log("{0} {1}", e.GetType().Name, e.Message);
                        if (e.InnerException != null)
                        {
                            TestLogger.Log("INNER {0} {1}", e.InnerException.GetType().Name, e.InnerException.Message);
                        }
                        Console.Error.WriteLine(e);
                    }
                    
                    store.Close();
                }
            }
        }        
    }
}
