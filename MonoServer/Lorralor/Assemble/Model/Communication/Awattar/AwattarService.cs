/*
 * Fetches market price ranges from a web service and keeps them in a static table sorted by start
 * timestamp. One instance is shared: the Austrian and German getters fill the same _Instance, so
 * whichever runs first fixes the URL for all later callers. GetPrices limits how often it fetches
 * by means of _dtNextCheck and merges new or changed ranges through
 * InsertOrUpdateTableFromInvokeService. It then drops ranges that ended before the given day start
 * and reports whether the fetch changed anything. Instance creation and GetPrices run one at a
 * time on a single lock object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lorralor.Assemble.Model.Compatibility;

namespace Lorralor.Assemble.Model.Communication.Awattar
{
    /// <summary>
    /// Singleton design pattern.
    /// </summary>
    public class AwattarService
    {
        #region Private Fields

        private bool _Trace;
        private AwattarWebServiceClient _wsClient;
        private bool _isOnline = false;
        private DateTime _dtNextCheck = DateTime.MinValue;

        #endregion Private Fields

        #region Private Constructors
        
        /// <summary>
        /// The URL is handed to the client only once, so changing GermanUrl or AustrianUrl later
        /// has no effect on an existing instance.
        /// </summary>
        private AwattarService(string sUrl = "")
        {
            _wsClient = new AwattarWebServiceClient(sUrl);
        }

        /// <summary>
        /// Market data addresses of the German and the Austrian price service; settings may point
        /// them elsewhere before the first instance is created.
        /// </summary>
        public static string GermanUrl = "https://api.awattar.de/v1/marketdata";
        public static string AustrianUrl = "https://api.awattar.at/v1/marketdata";

        #endregion Private Constructors

        #region Public Properties

        public bool Trace
        {
            get
            {
                return _Trace;
            }

            // Setting the flag also switches tracing on the web client.
            set
            {
                _Trace = value;
                _wsClient.Trace = value;
            }
        }
        public SortedDictionary<long, AwattarWebServiceClient.TimeRangePrice> TimeRangePrices
        {
            get
            {
                // Returns the live static table itself, so readers see the entries that GetPrices
                // adds and removes.
                return _TimeRangePrices;
            }
        }

        public bool IsOnline
        {
            get
            {
                return _isOnline;
            }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Keyed by start_timestamp, so each start time holds one range.
        /// </summary>
        private static SortedDictionary<long, AwattarWebServiceClient.TimeRangePrice> _TimeRangePrices = new SortedDictionary<long, AwattarWebServiceClient.TimeRangePrice>();
        private static AwattarService _Instance = null;
        private static TraceLockObject _lockObject = new TraceLockObject("AwattarService");

        public static AwattarService GetAustrianInstance()
        {
            MonitorExt.Enter(_lockObject);
            try
            {
                if (_Instance == null)
                {
                    _Instance = new AwattarService(AustrianUrl);
                }

                return _Instance;
            }
            finally
            {
                MonitorExt.Exit(_lockObject);
            }
        }

        public static AwattarService GetGermanInstance()
        {
            MonitorExt.Enter(_lockObject);
            try
            {
                if (_Instance == null)
                {
                    _Instance = new AwattarService(GermanUrl);
                }

                return _Instance;
            }
            finally
            {
                MonitorExt.Exit(_lockObject);
            }
        }

        /// <summary>
        /// Clearing _dtNextCheck makes the next GetPrices call fetch at once, whatever the hour or
        /// the table size.
        /// </summary>
        public void ResetWaitTimes()
        {
            _dtNextCheck = DateTime.MinValue;
            if (!GlobalsMfc.ControllerHasTLSSupport)
            {
                GlobalsMfc.RecheckTLSCommunication();
            }
        }

        public bool GetPrices(long beginOfDayMs)
        {
            // Without TLS support no fetch is tried and the lock is not taken.
            if (!GlobalsMfc.ControllerHasTLSSupport)
            {
                LogMfc.Debug("AwattarService.GetPrices; ControllerHasTLSSupport option not set!");
                return false;
            }

            if (Trace)
            {
                LogMfc.Debug("AwattarService.GetPrices: Begin");
            }

            var startTime = DateTime.UtcNow;
            MonitorExt.Enter(_lockObject);
            try
            {
                int inserted = 0;
                int updated = 0;
                bool retried = false;
                // Fetches on the first call. After that it fetches once the next-check time has
                // passed, but only while the table holds fewer than 12 entries, the UTC hour is 12
                // to 14, or the hour is 0.
                if (_dtNextCheck == DateTime.MinValue ||
                    (DateTime.UtcNow > _dtNextCheck && ((_TimeRangePrices.Count < 12) ||
                    ((DateTime.UtcNow.Hour <= 14 && DateTime.UtcNow.Hour >= 12) || DateTime.UtcNow.Hour == 0))))
                {
                    if (Trace)
                    {
                        LogMfc.Debug($"AwattarService.GetPrices; Reading from web.....");
                    }

                    InsertOrUpdateTableFromInvokeService(out inserted, out updated);
                    // True only when a fetch ran in this call and returned data, which lets the
                    // result below report on that fetch.
                    retried = _isOnline;
                    if (_isOnline)
                    {
                        // After a successful fetch, the next check falls one minute after the next
                        // full hour: 13:37 becomes 14:37, minus 36 minutes, giving 14:01. An
                        // offline result retries after one minute.
                        _dtNextCheck = DateTime.UtcNow.AddHours(1).AddMinutes(1 - DateTime.UtcNow.Minute);
                    }
                    else
                    {
                        _dtNextCheck = DateTime.UtcNow.AddMinutes(1);
                    }
                    if (Trace)
                    {
                        LogMfc.Debug($"AwattarService.GetPrices; Next Check scheduled for {_dtNextCheck.ToString("dd.MM.yyyy hh:mm:ss")}");
                    }
                }
                else
                {
                    if (Trace)
                    {
                        LogMfc.Debug($"AwattarService.GetPrices; Count: {_TimeRangePrices.Count.ToString()}, Next Check scheduled for {_dtNextCheck.ToString("dd.MM.yyyy hh:mm:ss")}");
                    }
                }

                // The keys are copied to an array first because a SortedDictionary cannot be
                // changed while it is being enumerated. beginOfDayMs is compared with
                // end_timestamp directly, so both must use the same unit.
                var keys2Remove = (from kvp in _TimeRangePrices where kvp.Value.end_timestamp < beginOfDayMs select kvp.Key).ToArray<long>();
                foreach (var key in keys2Remove)
                {
                    _TimeRangePrices.Remove(key);
                }

                if (_TimeRangePrices.Count > 0)
                {
                    // Returns true only when the table is not empty and this call's fetch inserted
                    // or changed at least one range; pruning alone leaves both counts at zero.
                    if (keys2Remove.Length > 0 || retried)
                    {
                        return (inserted + updated) > 0;
                    }
                }
                else
                {
                    LogMfc.Debug("AwattarService.GetPrices; Next Check scheduled because no values available");
                    // An empty table overrides the hourly schedule with a retry in one minute.
                    _dtNextCheck = DateTime.UtcNow.AddMinutes(1);
                }

                return false;
            }
            catch (Exception ex)
            {
                // Any exception is logged, schedules a retry in one minute and ends with false.
                LogMfc.DebugExc("AwattarService.GetPrices", ex);
                _dtNextCheck = DateTime.UtcNow.AddMinutes(1);
            }
            finally
            {
                // The lock is released before the timing log, so that log is written outside the
                // lock.
                MonitorExt.Exit(_lockObject);
                if (Trace)
                {
                    LogMfc.Debug("AwattarService.GetPrices: Finished in " + (DateTime.UtcNow - startTime).TotalSeconds.ToString() + "sec");
                }
            }

            return false;
        }
        private void InsertOrUpdateTableFromInvokeService(out int updatedCount, out int insertedCount)
        {
            updatedCount = 0;
            insertedCount = 0;
            try
            {
                if (Trace)
                {
                    LogMfc.Debug("AwattarWebServiceClient.ReadFromWebService: Begin....");
                }

                IList<AwattarWebServiceClient.TimeRangePrice> prices;
                try
                {
                    // Up to three calls are made. A null result earns a second call, and an
                    // exception from either call earns a third one in the catch. An exception from
                    // that third call reaches the outer catch.
                    prices = _wsClient.InvokeService();
                    if (prices == null)
                    {
                        //Give it a second chance...
                        prices = _wsClient.InvokeService();
                    }
                }
                catch (Exception)
                {
                    prices = _wsClient.InvokeService();
                }

                if (Trace)
                {
                    LogMfc.Debug("AwattarWebServiceClient.ReadFromWebService: OK, exiting....");
                }

                // A null list marks the service offline and leaves the table unchanged.
                _isOnline = prices != null;

                if (_isOnline)
                {
                    foreach (var priceValue in prices)
                    {
                        // An existing range is replaced and counted only when its end or its price
                        // differs; a new start time is added and counted as an insert.
                        if (_TimeRangePrices.ContainsKey(priceValue.start_timestamp))
                        {
                            var oldValue = _TimeRangePrices[priceValue.start_timestamp];
                            if (oldValue.end_timestamp != priceValue.end_timestamp ||
                                oldValue.marketprice != priceValue.marketprice)
                            {
                                _TimeRangePrices[priceValue.start_timestamp] = priceValue;
                                updatedCount++;
                            }
                        }
                        else
                        {
                            _TimeRangePrices.Add(priceValue.start_timestamp, priceValue);
                            insertedCount++;
                        }
                    }

                    if (Trace)
                    {
                        LogMfc.Debug("AwattarWebServiceClient.UpdateStateTable:  " + insertedCount.ToString() + " row(s) inserted, " + updatedCount.ToString() + " row(s) updated");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure here counts as offline, so GetPrices schedules a retry in one
                // minute.
                _isOnline = false;
                LogMfc.DebugExc("AwattarWebServiceClient.UpdateStateTable error", ex);
            }
        }
        #endregion Public Methods
    }
}
