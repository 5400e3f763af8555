using Lorralor.Assemble.Model.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Awattar
{
    #region Class WebServiceClient
    /// <summary>
    /// Class for invoking the REST-WebService for reading the spot market prices
    /// This class also includes JSON deserialization
    /// </summary>
    public class AwattarWebServiceClient
    {
        #region Public structs
        /// <summary>
        /// container class for spot market data
        /// </summary>
        public class TimeRangePrice
        {
            /// <summary>
            /// start time of the spot price in unix-ts milliseconds
            /// </summary>
            public long start_timestamp { get; set; }
            /// <summary>
            /// end time of spot price in unix-ts milliseconds
            /// </summary>
            public long end_timestamp { get; set; }
            /// <summary>
            /// spot price
            /// </summary>
            public double marketprice { get; set; }
            /// <summary>
            /// unit of the spot price
            /// </summary>
            public string unit { get; set; }
        }
        #endregion

        #region Public Delegates / events
        /// <summary>
        /// Delegate for invoking the InvokeService via AsyncCallback
        /// </summary>
        public delegate IList<TimeRangePrice> DelegateInvokeService();
        #endregion

        #region Private fields
        private bool FTrace = false;
        /// <summary>
        /// Used when the constructor receives no URL or an empty one.
        /// </summary>
        private string FUrl = "https://api.awattar.de/v1/marketdata";
        #endregion

        #region Constructor
        /// <summary>
        /// constructor of the WebServiceClient
        /// </summary>
        /// <param name="url"></param>
        public AwattarWebServiceClient(string url="")
        {
            // An empty or null argument keeps the default URL, so only a real override is logged.
            if (!string.IsNullOrEmpty(url) && url != FUrl)
            {
                LogMfc.Debug("Url: " + url);
                FUrl = url;
            }

            // This sets a process-wide static, so the callback applies to every HTTPS request in
            // the application, not just this client. Each new instance assigns it again.
            System.Net.ServicePointManager.ServerCertificateValidationCallback = causeYellow;
        }
        #endregion

        #region properties
        /// <summary>
        /// Set this to true if you want to Log the JSON Messages
        /// </summary>
        public bool Trace { get => FTrace; set => FTrace = value; }

        #endregion

        #region PrivateMembers
        /// <summary>
        /// Certificate rule: a missing remote certificate or a host name mismatch always fails.
        /// Chain errors fail only for statuses other than NoError, RevocationStatusUnknown and
        /// OfflineRevocation, so a host with no revocation check available is still accepted.
        /// </summary>
        private static bool causeYellow(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Fast path that skips building the error text when validation has nothing to report.
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;

            bool finalResult = true;

            string errorString = "sslPolicyErrors: ";
            // Without a certificate there is nothing to check, so the name and chain tests are
            // skipped.
            if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNotAvailable) == SslPolicyErrors.RemoteCertificateNotAvailable)
            {
                errorString += " - RemoteCertificateNotAvailable";
                finalResult = false;
            }
            else
            {
                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == SslPolicyErrors.RemoteCertificateNameMismatch)
                {
                    errorString += "  - RemoteCertificateNameMismatch";
                    finalResult = false;
                }

                if ((sslPolicyErrors & SslPolicyErrors.RemoteCertificateChainErrors) == SslPolicyErrors.RemoteCertificateChainErrors)
                {
                    // Every remaining bad status is added to the log text, so one failed
                    // validation can list several reasons.
                    foreach (var status in chain.ChainStatus)
                    {
                        if (status.Status == X509ChainStatusFlags.RevocationStatusUnknown || status.Status == X509ChainStatusFlags.OfflineRevocation)
                            continue;
                        if (status.Status != X509ChainStatusFlags.NoError)
                        {
                            errorString += " - " + status.StatusInformation;
                            finalResult = false;
                        }
                    }
                }
            }

            if (!finalResult)
            {
                LogMfc.Debug("Certificate validation failed: " + errorString);
            }

            return finalResult;
        }

        #endregion

        #region Invocation methods
        /// <summary>
        /// BeginInvokeService
        /// </summary>
        /// <param name="InvokeCompleted"></param>
        public void BeginInvokeService(AsyncCallback InvokeCompleted)
        {
            // Runs InvokeService on a thread-pool thread. The callback's IAsyncResult is a
            // Task<IList<TimeRangePrice>> whose Result is the price list.
            DelegateInvokeService oDelegate = new DelegateInvokeService(InvokeService);
            System.Threading.Tasks.Task.Run(() => oDelegate()).ContinueWith(t => InvokeCompleted(t));
        }

        /// <summary>
        /// InvokeService
        /// </summary>
        /// <returns></returns>
        public IList<TimeRangePrice> InvokeService()
        {
            // The result is a non-empty price list or null. Null covers download failure,
            // unexpected JSON and an empty data list, so callers must check for null.
            try
            {
                using (WebClient client = new WebClientWithTimeout())
                {
                    // Some servers refuse requests without a user-agent header, so one is always
                    // sent.
                    client.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");

                    string result = string.Empty;
                    // A failed download is only logged and leaves result empty. Json.NET then
                    // returns null for the empty text, and the member access below throws into the
                    // outer catch, which returns null.
                    try
                    {
                        result = client.DownloadString(FUrl);
                    }
                    catch (System.Exception oWE)
                    {
                        LogMfc.DebugExc("couldn't download from aWATTar", oWE);
                    }
                    // Trace logging includes the full response body, which can be large.
                    if (Trace)
                        LogMfc.Debug("Response from aWATTar: " + result);

                    var aWATTarPriceResult = JsonConvert.DeserializeObject<aWATTarPriceResult_>(result);
                    // Only a response tagged "list" with at least one entry counts as data. Other
                    // shapes fall through to null.
                    if (aWATTarPriceResult.@object == "list" && aWATTarPriceResult.data.Count > 0)
                    {
                        return aWATTarPriceResult.data;
                    }
                }
                return null;
            }
            catch (Exception oEx)
            {
                LogMfc.DebugExc("Exception in invoking service Awattar", oEx);
                return null;
            }
        }
        #endregion

        #region Internal structs
        /// <summary>
        /// Maps the JSON top level. Property names must match the JSON keys exactly, which is why
        /// they are lowercase.
        /// </summary>
        private sealed class aWATTarPriceResult_
        {
            /// <summary>
            /// is always "list"
            /// </summary>
            public string @object { get; set; }
            /// <summary>
            /// list of spot market data
            /// </summary>
            public List<TimeRangePrice> data { get; set; }
        }
        #endregion
    }

    #endregion
    #region Class WebClientWithTimeout
    /// <summary>
    /// extended WebClient to be able to set timeout for connection
    /// </summary>
    public class WebClientWithTimeout : WebClient
    {
        /// <summary>
        /// create a new webclient with timeout
        /// </summary>
        public WebClientWithTimeout()
            : base()
        {
        }

        /// <summary>
        /// overrides the creation of the request
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest wr = base.GetWebRequest(address);
            // Timeout is in milliseconds, so 100000 is 100 seconds. It covers the whole
            // synchronous DownloadString call.
            wr.Timeout = 100000; // 100sec
            return wr;
        }
    }
    #endregion
}
