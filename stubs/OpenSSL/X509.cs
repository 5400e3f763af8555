// Stand-in for openssl-net's OpenSSL.X509 types (library not served here), on .NET's X509Certificate2.
using System.Collections.Generic;
using OpenSSL.Core;

namespace OpenSSL.X509
{
    /// <summary>OpenSSL's certificate verification codes (X509_V_*), with OpenSSL's numbers.</summary>
    public enum VerifyResult
    {
        X509_V_OK = 0,
        X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT = 2,
        X509_V_ERR_CERT_NOT_YET_VALID = 9,
        X509_V_ERR_CERT_HAS_EXPIRED = 10,
        X509_V_ERR_ERROR_IN_CERT_NOT_BEFORE_FIELD = 13,
        X509_V_ERR_ERROR_IN_CERT_NOT_AFTER_FIELD = 14,
        X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT = 18,
        X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN = 19,
        X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY = 20,
        X509_V_ERR_UNABLE_TO_VERIFY_LEAF_SIGNATURE = 21,
        X509_V_ERR_CERT_UNTRUSTED = 27,
    }

    public class X509Certificate
    {
        internal readonly System.Security.Cryptography.X509Certificates.X509Certificate2 Cert;

        internal X509Certificate(System.Security.Cryptography.X509Certificates.X509Certificate2 cert)
        {
            Cert = cert;
        }

        public static X509Certificate FromDER(BIO bio)
        {
            return new X509Certificate(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadCertificate(bio.Data));
        }

        public string Subject { get { return Cert.Subject; } }
        public string Issuer { get { return Cert.Issuer; } }
        public string SerialNumber { get { return Cert.SerialNumber; } }
    }

    /// <summary>A list of certificates, e.g. the trusted CAs.</summary>
    public class X509Chain : List<X509Certificate>
    {
    }

    /// <summary>A list of certificates, e.g. the client's own.</summary>
    public class X509List : List<X509Certificate>
    {
    }
}
