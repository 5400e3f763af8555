// Stand-in for openssl-net's OpenSSL.SSL (library not served here): hands the TLS session on to
// .NET's SslStream and verifies the server's chain against the CA list the caller passes, not the
// system store, reporting each depth (top first) to the caller's callback with OpenSSL's codes.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using OpenSSL.X509;

namespace OpenSSL.SSL
{
    public enum SslProtocols { Tls }

    public enum SslStrength { All }

    public delegate bool RemoteCertificateValidationHandler(object sender, OpenSSL.X509.X509Certificate cert, OpenSSL.X509.X509Chain chain, int depth, VerifyResult result);

    public class SslStream : IDisposable
    {
        readonly System.Net.Security.SslStream stream;
        readonly RemoteCertificateValidationHandler validate;

        public SslStream(Stream stream, bool leaveInnerStreamOpen, RemoteCertificateValidationHandler validate)
        {
            this.stream = new System.Net.Security.SslStream(stream, leaveInnerStreamOpen);
            this.validate = validate;
        }

        public bool IsAuthenticated { get { return stream.IsAuthenticated; } }

        /// <summary>
        /// sslStrength and checkCertificateRevocation are not used in this stub, unlike
        /// openssl-net, which builds OpenSSL's cipher list from sslStrength.
        /// </summary>
        public void AuthenticateAsClient(string targetHost, X509List certificates, OpenSSL.X509.X509Chain caCertificates, SslProtocols enabledSslProtocols, SslStrength sslStrength, bool checkCertificateRevocation)
        {
            // the CA list holds no CRLs: as with OpenSSL given none, no certificate is found revoked
            X509ChainPolicy policy = new X509ChainPolicy { TrustMode = X509ChainTrustMode.CustomRootTrust, RevocationMode = X509RevocationMode.NoCheck };
            policy.CustomTrustStore.AddRange(caCertificates.Select(c => c.Cert).ToArray());
            stream.AuthenticateAsClient(new System.Net.Security.SslClientAuthenticationOptions
            {
                TargetHost = targetHost,
                ClientCertificates = new X509CertificateCollection(certificates.Select(c => c.Cert).ToArray()),
                EnabledSslProtocols = System.Security.Authentication.SslProtocols.None, // Tls: the versions the system allows
                CertificateChainPolicy = policy,
                RemoteCertificateValidationCallback = (sender, cert, chain, errors) => Verify(chain),
            });
        }

        bool Verify(System.Security.Cryptography.X509Certificates.X509Chain chain)
        {
            OpenSSL.X509.X509Chain certs = new OpenSSL.X509.X509Chain();
            certs.AddRange(chain.ChainElements.Select(e => new OpenSSL.X509.X509Certificate(e.Certificate)));
            X509ChainStatusFlags chainFlags = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (f, s) => f | s.Status);

            for (int depth = certs.Count - 1; depth >= 0; depth--)
            {
                X509ChainElement element = chain.ChainElements[depth];
                X509ChainStatusFlags flags = element.ChainElementStatus.Aggregate(X509ChainStatusFlags.NoError, (f, s) => f | s.Status);
                if (depth == certs.Count - 1)
                {
                    flags |= chainFlags & (X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain);
                }
                if (!validate(this, new OpenSSL.X509.X509Certificate(element.Certificate), certs, depth, Result(element.Certificate, flags, depth, certs.Count)))
                {
                    return false;
                }
            }
            return true;
        }

        static VerifyResult Result(X509Certificate2 cert, X509ChainStatusFlags flags, int depth, int count)
        {
            if ((flags & (X509ChainStatusFlags.UntrustedRoot | X509ChainStatusFlags.PartialChain)) != 0)
            {
                if (cert.SubjectName.RawData.SequenceEqual(cert.IssuerName.RawData))
                {
                    return count == 1 ? VerifyResult.X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT : VerifyResult.X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN;
                }
                return count == 1 ? VerifyResult.X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE : VerifyResult.X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY;
            }
            if ((flags & X509ChainStatusFlags.NotTimeValid) != 0)
            {
                return cert.NotBefore > DateTime.Now ? VerifyResult.X509_V_ERR_CERT_NOT_YET_VALID : VerifyResult.X509_V_ERR_CERT_HAS_EXPIRED;
            }
            return flags == X509ChainStatusFlags.NoError ? VerifyResult.X509_V_OK : VerifyResult.X509_V_ERR_CERT_UNTRUSTED;
        }

        public void Close()
        {
            stream.Close();
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }
}
