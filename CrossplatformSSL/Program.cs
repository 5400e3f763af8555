/*
 * Command-line entry point that takes host, port and mode. It prints usage and returns when there
 * are not exactly three arguments; otherwise it runs the certificate test.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Authentication;
using System.Net.Sockets;

namespace Crossplatform.SSL
{
    class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length != 3)
            {
                string AppName = AppDomain.CurrentDomain.FriendlyName;
                Console.WriteLine("{0} [HOST] [PORT] [MODE]", AppName);
                Console.WriteLine("[HOST] = e.g. www.valdemex.example");
                Console.WriteLine("[PORT] = e.g. 443");
                Console.WriteLine("[MODE] = SYSTEM or OPENSSL");
                Console.WriteLine("Example: {0} www.valdemex.example 443 SYSTEM", AppName);
                return;
            }

            // int.Parse throws FormatException for a non-numeric port, and nothing here catches
            // it, so the process ends with that exception.
            SSLVerificationUtil.TestSSLCertificateValidations(args[0], int.Parse(args[1]), args[2]);
        }
    }  
}
