/*
 * Keeps the optimizer's slot plan current. The demand and forecast timetable watchers call
 * RefreshDemands or RefreshForecasts, and these call ReprocessIn5Seconds, which bumps
 * _dirtyVersion and re-arms _reprocessTimer. ReprocessCallback then works under the port monitor:
 * it validates the inputs, agrees on one slot interval for prices, demands and forecasts, and
 * refills _slots through UpdateSlots before bumping _optDirtyVersion and calling
 * PowerOptimizerCallback. TryTriggerReoptOnSocDeviationSlot0 can also call the optimizer in the
 * middle of slot 0 when the measured storage energy drifts from the last plan. When inputs are
 * missing, every output is set to NullReasons.MissingArguments.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public partial class PowerOptimizerPortMfc : LogicPortBaseMfc
    {
        // Returns true if an immediate re-optimization was triggered.
        private bool TryTriggerReoptOnSocDeviationSlot0(DateTime nowUtc)
        {
            // Any exception lands in the catch, which switches partial-slot-0 mode off again and
            // reports that nothing was triggered.
            try
            {
                // Without slots there is no plan whose slot 0 could be compared against the
                // storage reading.
                if (_slots == null || _slots.Length == 0)
                {
                    return false;
                }

                // Both the stored energy at the start of slot 0 and slot 0's planned energy from
                // the last plan are needed to predict the present value.
                if (!_lastPlanSlot0SocStartKwh.HasValue || !_lastPlanSlot0SlotEnergyKwh.HasValue)
                {
                    return false;
                }
                if (_lastPlanSlotIntervalMinutes <= 0)
                {
                    return false;
                }
                // Rate limit: _lastSocDeviationReoptUtc is set only when a re-optimization fires,
                // so at most one fires per _minSocDeviationReoptInterval.
                if ((nowUtc - _lastSocDeviationReoptUtc) < _minSocDeviationReoptInterval)
                {
                    return false;
                }

                DateTime planSlot0StartUtc = _lastPlanSlot0StartUtc;
                DateTime planSlot0EndUtc = planSlot0StartUtc.AddMinutes(_lastPlanSlotIntervalMinutes);

                // Only acts while now lies in the half-open window [start, start + interval) of
                // the planned slot 0, because the prediction below is valid only there.
                if (nowUtc < planSlot0StartUtc || nowUtc >= planSlot0EndUtc)
                {
                    return false;
                }

                // Elapsed fraction of slot 0, clamped to 0..1. Example: a 15-minute slot entered 6
                // minutes ago gives 6 / 15 = 0.4.
                double xNow = (nowUtc - planSlot0StartUtc).TotalMinutes / _lastPlanSlotIntervalMinutes;
                if (xNow < 0) xNow = 0;
                if (xNow > 1) xNow = 1;

                // Linear prediction: the planned slot energy is subtracted in proportion to
                // elapsed time, so a positive slot energy lowers the prediction. Example: 10 kWh
                // at start, 2 kWh planned, x = 0.4 gives 10 - 0.8 = 9.2 kWh.
                double socPredAtNow = _lastPlanSlot0SocStartKwh.Value - (_lastPlanSlot0SlotEnergyKwh.Value * xNow);
                // A missing storage reading becomes NaN so that the next check can leave without
                // triggering.
                double curSocKwh = (CurEnergyInStorageKWH?.Value.HasValue == true) ? CurEnergyInStorageKWH.Value.Value : double.NaN;
                if (double.IsNaN(curSocKwh))
                {
                    return false;
                }

                // EPS keeps the denominator above zero when the predicted energy is at or near 0
                // kWh.
                double denom = Math.Max(Math.Abs(socPredAtNow), EPS);
                double socRelAbs = Math.Abs(curSocKwh - socPredAtNow) / denom;

                // The deviation is relative to the prediction and must reach 10 %. Example:
                // predicted 9.2 kWh, measured 8.2 kWh gives 1 / 9.2 ≈ 0.109, which triggers.
                if (socRelAbs < 0.10)
                {
                    return false;
                }

                // Whole minutes, rounded up, so any time left in the slot stays positive.
                double remainingMin = (planSlot0EndUtc - nowUtc).TotalMinutes;
                int remainingWholeMin = (int)Math.Ceiling(remainingMin);
                if (remainingWholeMin <= 0)
                {
                    return false;
                }

                // Stores the time and the measured energy for the optimizer run below and marks
                // slot 0 as partial; SlotHours reads the same flag when it sizes slot 0.
                _usePartialSlot0 = true;
                _partialSlot0NowUtc = nowUtc;
                _partialSlot0CurSocKwh = curSocKwh;
                // The rate-limit stamp is updated only here, on a real trigger, and not on the
                // early returns above.
                _lastSocDeviationReoptUtc = nowUtc;

                // Marks the optimization as stale, then calls PowerOptimizerCallback directly on
                // the current thread with a null state.
                Interlocked.Increment(ref _optDirtyVersion);
                PowerOptimizerCallback(null);
                return true;
            }
            catch
            {
                _usePartialSlot0 = false;
                return false;
            }
        }

        private void CheckTTPricesLink()
        {
            // Only reads whether the prices link carries a value and discards the result.
            _ = ENTSOEPricesLink.Value.HasValue;
        }
        /// <summary>
        /// Creates the demand watcher on the first non-empty timetable name; later names only
        /// retarget the existing watcher, which keeps its callbacks. A missing or empty name leaves
        /// the watcher as it is.
        /// </summary>
        private void CheckTTDemandsname()
            {
            if (TTDemands.Value.HasValue )
            {
                string name = TTDemands.Value.ToString();
                if (!string.IsNullOrEmpty(name))
                {
                    if (_demandsWatcher == null)
                    {
                        _demandsWatcher = new TimetableWatcher(this, ReprocessIn5Seconds, RefreshDemands, StatusDemands, name);
                    }
                    else
                    {
                        _demandsWatcher.TimetableName = name;
                    }
                }
            }
        }
        /// <summary>
        /// Same lazy create-or-retarget rule as the demand watcher, but wired to RefreshForecasts
        /// and StatusForecasts.
        /// </summary>
        private void CheckTTForecastsName()
        {
            if (TTForecasts.Value.HasValue)
            {
                string name = TTForecasts.Value.ToString();
                if (!string.IsNullOrEmpty(name))
                {
                    if (_forecastsWatcher == null)
                    {
                        _forecastsWatcher = new TimetableWatcher(this, ReprocessIn5Seconds, RefreshForecasts, StatusForecasts, name);
                    }
                    else
                    {
                        _forecastsWatcher.TimetableName = name;
                    }
                }
            }
        }

        // NEU: zentrale Einplanung mit 5s-Verzögerung
        private void ReprocessIn5Seconds()
        {
            // After disposal no new processing is scheduled.
            if (_disposed)
            {
                return;
            }

            // The version is raised before the timer is re-armed, so a callback that is already
            // running or due still sees the new work.
            Interlocked.Increment(ref _dirtyVersion);
            try
            {
                // Setting the due time again pushes any pending run back, so a burst of calls
                // leads to one run 5 seconds after the last call. If _reprocessTimer is null, only
                // the version is raised.
                _reprocessTimer?.Change(5000, Timeout.Infinite);
            }
            catch
            {
                // ignorieren (Timer kann inzwischen disposed sein)
            }
        }

        private void ReprocessCallback(object state)
        {
            // Disposal is checked once before taking the port monitor and again inside it, since
            // disposal can happen while this callback waits for the lock.
            if (_disposed)
            {
                return;
            }

            PortMonitorEnter();
            try
            {
                if (_disposed)
                {
                    return;
                }

                // Runs only if ReprocessIn5Seconds has been called since the last processed
                // version.
                long v = Interlocked.Read(ref _dirtyVersion);
                if (v == _lastProcessedVersion)
                {
                    return;
                }

                // The version is recorded before validation, so a run that fails validation is not
                // repeated until another change raises _dirtyVersion.
                _lastProcessedVersion = v;

                // Anforderungen div. Input-Parameter prüfen.
                if (PowerLimitOrTimetableValuesMissing())
                {
                    SignalMissingArguments();
                    return;
                }

                // Current goes to its maximum at the start of a run that passed the input checks;
                // SignalMissingArguments drops it back to its minimum.
                Current.Value = Current.Max;
                // Null unless demands, forecasts (if present) and prices all share the same
                // interval; see DetectSlotIntervalMinutes.
                int? detectedSlotMin = DetectSlotIntervalMinutes();
                if (!detectedSlotMin.HasValue)
                {
                    SignalMissingArguments();
                    return;
                }
                if (_ptt == null)
                {
                    SignalMissingArguments();
                    return;
                }


                // ExchangeRate is compared exactly with 1; any other rate selects the factor 1000.
                if (_ptt.ExchangeRate == 1)
                {
                    _pricePerkWhFactor = 100; // default EUR value in cent
                }
                else
                {
                    _pricePerkWhFactor = 1000; // assuming other currencies 
                }

                    // Neuen Slot auswerten

                    _slotIntervalMinutes = detectedSlotMin.Value;
                // Derived units used elsewhere. Example: 15 minutes gives 900 seconds for the
                // watcher timers and 0.25 hours for kW-to-kWh conversion.
                _slotIntervalSeconds = _slotIntervalMinutes * 60;
                _slotIntervalHours = _slotIntervalMinutes / 60.0; // fraction of an hour per slot

                DateTime nowUtc = DateTime.UtcNow;

                // The window starts at the current slot, rounded down, and spans one slot per
                // GridPowerKW output. Example: 10:37 UTC with 15-minute slots and 96 outputs gives
                // 10:30 up to 10:30 the next day.
                DateTime startSlotUtc = AlignToIntervalUtc(nowUtc, _slotIntervalMinutes);
                DateTime skipSlotUtc = startSlotUtc.AddMinutes(_slotIntervalMinutes * GridPowerKW.Length);

                if (Trace)
                {
                    TraceDiagServer("ReprocessCallback [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] - UtcNow=" + nowUtc.ToString("yyyy-MM-dd HH:mm:ss") + " new startSlotUtc: " + startSlotUtc.ToString("yyyy-MM-dd HH:mm:ss") + " skipSlotUtc: " + skipSlotUtc.ToString("yyyy-MM-dd HH:mm:ss"));
                }

                // Slots are filled before the optimizer runs, because the optimizer works on this
                // freshly filled slot data.
                UpdateSlots(startSlotUtc, skipSlotUtc);

                Interlocked.Increment(ref _optDirtyVersion);
                PowerOptimizerCallback(null);
            }
            finally
            {
                // Releases the monitor on every path, including the early returns above.
                PortMonitorExit();
            }
        }
        /// <summary>
        /// Returns true (inputs missing) unless all of these hold: the import limit is above 0;
        /// there is at least one output; the demand timetable, price publisher and price timetable
        /// exist; the units are WH, KWH, MWH or KW in any case; the schedules exist. For invalid
        /// units or missing schedules it also writes a status text.
        /// </summary>
        private bool PowerLimitOrTimetableValuesMissing()
        {
            // Import-Limit und Ausgänge vorhanden?
            if (GridImportLimitKW == null ||
                GridImportLimitKW.Value.HasValueGT0 == false ||
                GridPowerKW == null || GridPowerKW.Length < 1)
            {
                return true;
            }

            Timetable demandTT = _demandsWatcher?.Timetable;
            Timetable forecastTT = _forecastsWatcher?.Timetable;

            // Erwartete Preise/Unit noch nicht vorhanden → Neuversuch
            if (demandTT == null || _pricePublisher == null || _ptt == null)
            {
                return true;
            }
            string u = demandTT.Unit.ToUpper();
            if (u != "WH" && u != "KWH" && u != "MWH" && u != "KW")
            {
                StatusDemands.Value = new DoubleN("Invalid unit " + demandTT.Unit);
                return true;
            }
            // The forecast timetable is optional; its checks apply only when a timetable is
            // present.
            if (forecastTT != null)
            {
                string fu = forecastTT.Unit.ToUpper();
                if (fu != "WH" && fu != "KWH" && fu != "MWH" && fu != "KW")
                {
                    StatusForecasts.Value = new DoubleN("Invalid unit " + forecastTT.Unit);
                    return true;
                }
            }
            // Demand entries must number at least 2, and so must forecast entries when forecasts
            // exist; otherwise the method falls through to the final true.
            if (demandTT.Schedules == null) 
            {
                StatusDemands.Value = new DoubleN("Missing Schedules");
                return true;
            }
            if (forecastTT != null && forecastTT.Schedules == null) 
            {
                StatusForecasts.Value = new DoubleN("Missing Schedules");
                return true;
            }

            // Prüfer: wenn Timetables vorhanden sind müssen sie mehr als 1 Eintrag Länge haben.
            if (demandTT.Schedules.Count >= 2)
            {
                if (forecastTT == null || forecastTT.Schedules.Count >= 2)
                {

                    // Wir erwarten mind. 2 Preis-Slots (damit Interval bestimmbar ist).
                    if (_ptt.Schedules.Length < 2)
                    {
                        // vll liegt auch ein fester Preis vor
                        if (FixedImportPriceCENTKW != null && FixedImportPriceCENTKW.Value.HasValueGT0)
                        {
                            if (FixedExportPriceCENTKW != null && FixedExportPriceCENTKW.Value.HasValueGT0)
                            {
                                // A single price entry is accepted only when both fixed import and
                                // fixed export prices are above 0.
                                return false;
                            }
                        }
                        return true;
                    }
                    return false;
                }
            }
            // Reached when there are fewer than two demand entries, or fewer than two forecast
            // entries with a forecast timetable present.
            return true;
        }
        private bool RefreshForecasts()
        {
            int delay; // instead of return value

            // Re-aligns the watcher's timer to the slot length from the last processed run; the
            // delay it returns is not used, and the method always reports success.
            _forecastsWatcher.SetClockAllignedTimer(_slotIntervalSeconds, 1, out delay);

            ReprocessIn5Seconds();
            return true;
        }
        private bool RefreshDemands()
        {
            int delay; // instead of return value

            // Same as RefreshForecasts, for the demand watcher.
            _demandsWatcher.SetClockAllignedTimer(_slotIntervalSeconds, 1, out delay);
            
            ReprocessIn5Seconds();
            return true;
        }

        // NEU: prüft, ob Forecasts- und Demand-Timetable das gleiche Intervall wie die Preise haben
        private int? DetectSlotIntervalMinutes()
        {
            // Returns the price timetable's period in minutes only if the demand interval matches
            // it and the forecast interval, if known, matches the demand interval. Example:
            // demands 15, forecasts 60, prices 15 gives null, and ReprocessCallback signals
            // missing arguments.
            if (_ptt == null)
            {
                return null;
            }

            // The only shown caller, ReprocessCallback, gets here only after
            // PowerLimitOrTimetableValuesMissing has found a demand timetable, so the demand
            // watcher exists.
            int? detected = DetectIntervalMinutesFromTimetable(_demandsWatcher.Timetable);
            // Without a forecast timetable the demand value is reused, so the comparison below
            // passes. If a forecast timetable exists but yields no interval, the HasValue test
            // skips the comparison.
            int? detectedForecast = _forecastsWatcher?.Timetable != null
                ? DetectIntervalMinutesFromTimetable(_forecastsWatcher.Timetable)
                : detected;

            int expected = _ptt.MinutesOfPeriod;

            if (detected == null)
            {
                return null;
            }

            // Forecast-Intervall muss zum Demand-Intervall passen. Sonst Neuversuch.
            if (detectedForecast.HasValue && detected.Value != detectedForecast.Value)
            {
                return null;
            }

            // erkanntes Intervall muss exakt zum erwarteten Interval aus den Preisen passen. Sonst Neuversuch.
            if (detected.Value != expected)
            {
                return null;
            }

            return expected;
        }

        /// <summary>
        /// Returns the first positive gap between neighbouring timestamps after sorting, rounded to
        /// whole minutes, or null. Sorting happens in a copy without null entries, so the
        /// timetable's own list keeps its order.
        /// </summary>
        private static int? DetectIntervalMinutesFromTimetable(Timetable timetable)
        {
            if (timetable == null)
            {
                return null;
            }

            List<Schedule> schedules = timetable.Schedules;
            if (schedules == null || schedules.Count < 2)
            {
                return null;
            }

            // WICHTIG: Schedules kommen aus der Timetable nicht zwingend sortiert an.
            // Gleiche Zeitstempel liefern als Differenz sonst 0 Minuten.
            // Deshalb: robust sortieren und den ersten *positiven* Zeitversatz nehmen.
            List<Schedule> sorted = new List<Schedule>(schedules.Count);
            for (int i = 0; i < schedules.Count; i++)
            {
                Schedule s = schedules[i];
                if (s == null) continue;
                sorted.Add(s);
            }
            if (sorted.Count < 2)
            {
                return null;
            }

            sorted.Sort(delegate(Schedule a, Schedule b)
            {
                return a.Timestamp.CompareTo(b.Timestamp);
            });

            DateTime first = sorted[0].Timestamp;
            // Example: 10:00, 10:00, 10:15 gives gaps of 0 and then 15, so the result is 15. A gap
            // under 30 seconds rounds to 0 and is skipped like a duplicate.
            for (int i = 1; i < sorted.Count; i++)
            {
                DateTime cur = sorted[i].Timestamp;
                TimeSpan span = cur - first;
                int minutes = (int)Math.Round(span.TotalMinutes);
                if (minutes > 0)
                {
                    return minutes;
                }
                // falls kein positiver Versatz: einfach weitermachen
                first = cur;
            }

            // Every timestamp equal, or within rounding of its neighbour, gives no interval.
            return null;
        }

        // Zeitpunkt auf den Beginn des Slotintervalls (UTC) abrunden
        private static DateTime AlignToIntervalUtc(DateTime utc, int intervalMinutes)
        {
            // A non-positive interval falls back to hourly alignment instead of dividing by zero.
            if (intervalMinutes <= 0)
            {
                intervalMinutes = 60;
            }
            // Rounds the minute down inside the hour and drops the seconds. Example: 10:37:12 with
            // 15 gives 10:30:00. An interval over 60 gives minute 0, and the result is always
            // marked as UTC.
            int minute = utc.Minute / intervalMinutes * intervalMinutes;
            return new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, minute, 0, DateTimeKind.Utc);
        }


        private void SignalMissingArguments()
        {
            // disposed → wir haben noch genutzte objekte, die eben null sind
            if (_disposed)
            {
                return;
            }

            // Every output slot and every other output is null-checked one by one, so partly wired
            // ports do not throw here.
            if (GridPowerKW != null)
            {
                for (int i = 0; i < GridPowerKW.Length; i++)
                {
                    if (GridPowerKW[i] != null)
                    {
                        GridPowerKW[i].Value = NullReasons.MissingArguments;
                    }
                }
            }

            if (AllocEnergyKWH != null) { AllocEnergyKWH.Value = NullReasons.MissingArguments; }
            if (AllocCostEUR != null) { AllocCostEUR.Value = NullReasons.MissingArguments; }
            if (CostBeforeOpt != null) { CostBeforeOpt.Value = NullReasons.MissingArguments; }
            if (CostWithoutStorage != null) { CostWithoutStorage.Value = NullReasons.MissingArguments; }
            if (CostAfterOpt != null) { CostAfterOpt.Value = NullReasons.MissingArguments; }
            if (FailedEnergyKWH != null) { FailedEnergyKWH.Value = NullReasons.MissingArguments; }
            if (FirstFailHour != null) { FirstFailHour.Value = NullReasons.MissingArguments; }
            if (DischargeEnergyKWH != null) { DischargeEnergyKWH.Value = NullReasons.MissingArguments; }
            if (DischargeRevenueEUR != null) { DischargeRevenueEUR.Value = NullReasons.MissingArguments; }
            if (NewAveragePriceRAW != null) { NewAveragePriceRAW.Value = NullReasons.MissingArguments; }
            if (NewCostInStorageEUR != null) { NewCostInStorageEUR.Value = NullReasons.MissingArguments; }
            if (NewAveragePriceRAW != null) { NewAveragePriceRAW.Value = NullReasons.MissingArguments; }
            if (NewEnergyInStorageKWH != null) { NewEnergyInStorageKWH.Value = NullReasons.MissingArguments; }
            if (UseGrid2Storage != null) { UseGrid2Storage.Value = NullReasons.MissingArguments; }
            if (UseStorage2Grid != null) { UseStorage2Grid.Value = NullReasons.MissingArguments; }
            if (UsePVPlus2Storage != null) { UsePVPlus2Storage.Value = NullReasons.MissingArguments; }
            if (UsePVPlus2Grid != null) { UsePVPlus2Grid.Value = NullReasons.MissingArguments; }
            if (UseStorage2Demand != null) { UseStorage2Demand.Value = NullReasons.MissingArguments; }
            if (TotalDemandKWH != null) { TotalDemandKWH.Value = NullReasons.MissingArguments; }
            if (Current != null) { Current.Value = Current.Min; }
        }

        /* ──────────────────────────────────────────────
         * Restliche Hilfsfunktionen
         * ──────────────────────────────────────────────*/

        private static double GetMinFutureImportPriceWithCapacity(
            int currentSlot,
            int slotCount,
            double[] priceKwhBySlot,
            bool[] hasPriceBySlot,
            double[] gridImportCapacityBySlot,
            double priceLimit,
            double eps = 1e-09)
        {
            // Looks only at slots after currentSlot. It skips slots without a price, NaN prices,
            // prices above priceLimit + eps, and slots whose import capacity is at most eps, then
            // returns the lowest remaining price or NaN if none is left. Example: prices 20, 12,
            // 30 with limit 25 and capacity everywhere give 12.
            double min = double.PositiveInfinity;

            for (int j = currentSlot + 1; j < slotCount; j++)
            {
                if (!hasPriceBySlot[j])
                {
                    continue;
                }

                double p = priceKwhBySlot[j];
                if (double.IsNaN(p))
                {
                    continue;
                }

                if (p > priceLimit + eps)
                {
                    continue;
                }

                // A null capacity array skips every slot, so the result is then NaN.
                if (gridImportCapacityBySlot == null || gridImportCapacityBySlot[j] <= eps)
                {
                    continue;
                }

                if (p < min)
                {
                    min = p;
                }
            }

            if (!double.IsPositiveInfinity(min))
            {
                return min;
            }

            return double.NaN;
        }

        // NEU: Hilfsfunktion – robust berechneter Slotindex aus UTC-Start
        private static int GetSlotIndexUtc(DateTime slotTimeUtc, DateTime startUtc, int intervalMinutes)
        {
            // Rounds to the nearest index so that small offsets do not shift a slot. Example:
            // 10:45 from 10:30 with 15-minute slots gives 1; earlier times give negative indexes,
            // which callers filter out.
            return (int)Math.Round((slotTimeUtc - startUtc).TotalMinutes / intervalMinutes);
        }

        /// <summary>
        /// Rebuilds the slots when the count of outputs, the start slot or the interval changed.
        /// Otherwise existing slots keep their timestamps and high-power flags.
        /// </summary>
        private void EnsureSlotsSize_NoLock(DateTime startSlotUtc)
        {
            int slotCount = (GridPowerKW != null) ? GridPowerKW.Length : 0;
            if (slotCount <= 0)
            {
                // With no outputs, _slots becomes null, and UpdateSlots and the deviation check
                // treat that as nothing to do.
                _slots = null;
                return;
            }
            if (Trace)
            {
                TraceDiagServer("EnsureSlotsSize [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] - new startSlotUtc: " + startSlotUtc.ToString("yyyy-MM-dd HH:mm:ss") + " old: " + _slotsStartUtc.ToString("yyyy-MM-dd HH:mm:ss"));
            }

            // Symmetrisch: Preise/Forecasts/Demands (Watcher) sind auf das UTC-Ausführungsraster gemappt.
            _slotsStartUtc = startSlotUtc;
            int slotIntervalMinutes = _slotIntervalMinutes;

            // Slots einmalig anlegen / ggf. Größe neu.
            if (_slots == null || _slots.Length != slotCount || _slots[0].TimestampUtc != startSlotUtc
                || (slotCount > 1 && _slots[1].TimestampUtc != startSlotUtc.AddMinutes(slotIntervalMinutes)))
            {
                // The slot array is rebuilt when the size differs or when slot 0 or slot 1 has a
                // different timestamp, which covers a moved window and a changed interval.
                // Example: at 10:45 a window that began at 10:30 is rebuilt. New slots start with
                // HighPowerInitialized false, so UpdateSlots evaluates their flags again.
                _slots = new SlotInfo[slotCount];
                DateTime ts = startSlotUtc;
                for (int i = 0; i < slotCount; i++)
                {
                    _slots[i] = new SlotInfo
                    {
                        TimestampUtc = ts,
                        HighPowerInitialized = false
                    };
                    ts = ts.AddMinutes(slotIntervalMinutes);
                }
            }
        }

        // NEU: neue Variante; nutzt optional ein verlinktes TimeTable
        private void UpdateSlots(DateTime startHourUtc, DateTime skipHourUtc)
        {
            // Grid-Länge kann sich (theoretisch) ändern → Slots anpassen
            EnsureSlotsSize_NoLock(startHourUtc);

            // EnsureSlotsSize_NoLock above may have left _slots null for zero outputs.
            if (_slots == null || _slots.Length == 0)
            {
                return;
            }
            try
            {
                // 1) Highpowerlimit-Timetable der aktiven Jahreszeit wählen
                PortConnector hptt = null; // Timetable
                // Values 1 to 4 pick the spring, summer, autumn or winter timetable link; the
                // double is truncated, so 2.7 counts as 2. Any other value leaves hptt null and is
                // handled like an unlinked timetable.
                if (HighPowerTTActive?.Value.HasValue == true)
                {
                    switch ((int)(double)HighPowerTTActive.Value)
                    {
                        case 1: hptt = HighPowerSpringTTLinks; break;
                        case 2: hptt = HighPowerSummerTTLinks; break;
                        case 3: hptt = HighPowerAutumnTTLinks; break;
                        case 4: hptt = HighPowerWinterTTLinks; break;
                    }
                }
                // 2) immer aus TT der HighPowerLimits IsHighPowerSlot übernehmen, wenn TT verlinkt
                if (hptt != null)
                {
                    // ist die Highpowerlimit Timetable aktiv?
                    for (int i = 0; i < _slots.Length; i++)
                    {
                        SlotInfo sl = _slots[i];
                        // The high-power flag is computed once per slot object. Slots are
                        // rebuilt when the window moves.
                        if (sl.HighPowerInitialized == false)
                        {
                            // The flag is taken at the slot's start time and kept until the slot
                            // array is rebuilt.
                            sl.IsHighPowerSlot = HighPowerLimitIsActive(hptt, sl.TimestampUtc);
                            sl.HighPowerInitialized = true;
                        }
                    }
                }
                else
                {
                    // nicht verlinkt → explizit auf false setzen
                    for (int i = 0; i < _slots.Length; i++)
                    {
                        SlotInfo sl = _slots[i];
                        if (sl.HighPowerInitialized == false)
                        {
                            // Without a linked timetable, uninitialized slots are fixed to not
                            // high-power; slots already initialized keep their earlier flag.
                            sl.IsHighPowerSlot = false;
                            sl.HighPowerInitialized = true;
                        }
                    }
                }

                // 3) pro Slot zurücksetzen
                for (int i = 0; i < _slots.Length; i++)
                {
                    // Values from the last run are cleared, so slots without a timetable entry end
                    // up null and their energy fields 0.
                    SlotInfo slot = _slots[i];
                    slot.Price = null;
                    slot.Forecast = null;
                    slot.Demand = null;
                    slot.SlotEnergyKwh = 0.0;
                    slot.Required = 0.0;
                    slot.EnergyLeft = 0.0;
                }

                // Preise zuweisen
                double priceEnergyVal = 0;
                double forecastWh = 0;
                double demandWh = 0;
                if (_ptt != null && _ptt.Schedules != null && _ptt.Schedules.Length > 0)
                {
                    // The price schedules are copied into a reusable buffer and sorted there,
                    // which leaves the price timetable's array untouched. Because the order is
                    // ascending, of several entries that align to the same slot the latest one
                    // wins.
                    _bufPriceSchedulesList.Clear();
                    for (int i = 0; i < _ptt.Schedules.Length; i++)
                    {
                        _bufPriceSchedulesList.Add(_ptt.Schedules[i]);
                    }
                    // Ordnung nach UtcTimestamp Tick
                    _bufPriceSchedulesList.Sort(_scheduleTimestampComparison);

                    List<Schedule> prices = _bufPriceSchedulesList;
                    for (int pi = 0; pi < prices.Count; pi++)
                    {
                        // irgendein Eintrag in, vor oder nach dem definierten Zeitraum
                        Schedule pItem = prices[pi];
                        // Entries without a value are skipped, so their slot keeps a null price.
                        if (!pItem.Value.HasValue)
                        {
                            continue;
                        }
                        // ggf. Alignment
                        DateTime ts = AlignToIntervalUtc(pItem.Timestamp, _slotIntervalMinutes);
                        // nur wenn im Bereich, dann diesen Wert zuweisen
                        if (ts < startHourUtc || ts >= skipHourUtc)
                        {
                            continue;
                        }
                        // Only entries inside [startHourUtc, skipHourUtc) reach here, and the
                        // index is checked again against the array bounds.
                        int idx = GetSlotIndexUtc(ts, startHourUtc, _slotIntervalMinutes);
                        if (idx >= 0 && idx < _slots.Length)
                        {

                            // den Preis zuweisen
                            _slots[idx].Price = pItem.Value.Value;
                        }
                    }

                }
                
                Timetable forecastTT = _forecastsWatcher?.Timetable;
                if (forecastTT != null && forecastTT.Schedules != null && forecastTT.Schedules.Count > 0)
                {
                    // Hole Umrechnungswert
                    string fu = forecastTT.Unit.ToUpper();
                    // Factor to kWh per slot: WH 0.001, MWH 1000, anything else (KWH) 1. KW is
                    // multiplied by the slot length in hours, so 4 kW in a 15-minute slot gives 1
                    // kWh. When the port's Name ends in "/1000", the KW factor is divided by 1000.
                    switch (fu)
                    {
                        case "WH":
                            priceEnergyVal = 0.001;
                            break;
                        case "MWH":
                            priceEnergyVal = 1000;
                            break;
                        case "KW":
                            priceEnergyVal = _slotIntervalHours;
                            if (!string.IsNullOrEmpty(Name) && Name.EndsWith("/1000"))
                            {
                                priceEnergyVal /= 1000.0;
                            }
                            break;
                        default:
                            priceEnergyVal = 1;
                            break;
                    }

                    List<Schedule> fcs = forecastTT.Schedules; // In Place sortierbar
                    // This sorts the watcher's own schedule list, so its order changes for every
                    // other reader too. Later entries overwrite earlier ones in the same slot.
                    fcs.Sort(_scheduleTimestampComparison); // Ordnung nach UtcTimestamp Tick
                    for (int fi = 0; fi < fcs.Count; fi++)
                    {
                        Schedule fcItem = fcs[fi];
                        if (!fcItem.Value.HasValue)
                        {
                            continue;
                        }
                        DateTime ts = AlignToIntervalUtc(fcItem.Timestamp, _slotIntervalMinutes);
                        if (ts < startHourUtc || ts >= skipHourUtc)
                        {
                            continue;
                        }
                        int fidx = GetSlotIndexUtc(ts, startHourUtc, _slotIntervalMinutes);
                        if (fidx >= 0 && fidx < _slots.Length)
                        {
                            // in kWh je Slot umrechnen
                            _slots[fidx].Forecast = (double)fcItem.Value.Value * priceEnergyVal; 
                        }
                    }
                    
                    // Sums the converted forecast kWh of all filled slots for TotalForecastKWH.
                    for (int i = 0; i < _slots.Length; i++)
                    {
                        if (_slots[i].Forecast.HasValue)
                        {
                            forecastWh += _slots[i].Forecast.Value;
                        }
                    }
                }
                
                Timetable demandTT = _demandsWatcher?.Timetable;
                if (demandTT != null && demandTT.Schedules != null && demandTT.Schedules.Count > 0)
                {
                    // Hole Umrechnungswert
                    string du = demandTT.Unit.ToUpper();
                    // Same unit factors as for forecasts; the variable is simply reused.
                    switch (du)
                    {
                        case "WH":
                            priceEnergyVal = 0.001;

                            break;
                        case "MWH":
                            priceEnergyVal = 1000;

                            break;
                        case "KW":
                            priceEnergyVal = _slotIntervalHours;

                            if (Name.EndsWith("/1000"))
                            {
                                priceEnergyVal /= 1000.0;
                            }
                            break;
                        default:
                            priceEnergyVal = 1;
                            break;
                    }

                    List<Schedule> dts = demandTT.Schedules; // In Place sortierbar
                    dts.Sort(_scheduleTimestampComparison); // Ordnung nach UtcTimestamp Tick

                    double addWatt = 0;
                    if (PlusDemandPerHourKWH != null && PlusDemandPerHourKWH.Value.HasValue)
                    {
                        // Extra demand per hour is scaled to the slot length. Example: 2 kWh per
                        // hour in 15-minute slots adds 0.5 kWh, but only to slots that have a
                        // demand entry.
                        addWatt = PlusDemandPerHourKWH.Value.Value * _slotIntervalHours; // Zusatzbedarf in kWh je Slot
                    }
                    for (int di = 0; di < dts.Count; di++)
                    {
                        Schedule dtItem = dts[di];
                        if (!dtItem.Value.HasValue)
                        {
                            continue;
                        }
                        DateTime ts = AlignToIntervalUtc(dtItem.Timestamp, _slotIntervalMinutes);
                        if (ts < startHourUtc || ts >= skipHourUtc)
                        {
                            continue;
                        }
                        int didx = GetSlotIndexUtc(ts, startHourUtc, _slotIntervalMinutes);
                        if (didx >= 0 && didx < _slots.Length)
                        {
                            // in kWh je Slot umrechnen, Zusatzbedarf addieren
                            _slots[didx].Demand = (double)dtItem.Value.Value * priceEnergyVal + addWatt;
                        }
                    }
                    for (int i = 0; i < _slots.Length; i++)
                    {
                        if (_slots[i].Demand.HasValue)
                        {
                            // Sums the converted demand, extra demand included, for
                            // TotalDemandKWH.
                            demandWh += _slots[i].Demand.Value;
                        }
                    }

                }
                // Both totals are published even when a timetable is missing, and are then 0.
                if (TotalForecastKWH != null)
                {
                    TotalForecastKWH.Value = forecastWh; // Energie aller Slots dieser Timetable
                }
                if (TotalDemandKWH != null)
                {
                    TotalDemandKWH.Value = demandWh; // Energie aller Slots dieser Timetable
                }
            }
            catch (Exception exc)
            {
                // An exception is reported through MsgMfc, not rethrown, so slots may be left
                // partly filled for the optimizer call that follows.
                MsgMfc.SendCRException(this, exc);
            }
        }


        /// <summary>
        /// Returns true as soon as any connected source that implements ITimeRangeProvider has a
        /// switch on at the slot start. Other source types are skipped, and no match returns false.
        /// </summary>
        private bool HighPowerLimitIsActive(PortConnector highPowerTTLinks, DateTime timeSlotBeginUtc)
        {
            // Mehrere Quellen: Slot gilt als High-Power, sobald EINE Quelle aktiv ist.
            for (int i = 0; i < highPowerTTLinks.SinkConnectionsCount; i++)
            {
                // verschiedene Datentypen können an diesem Sinkeingang verbunden sein. 
                // Für die Highpowerlimit-Listen ist das momentan verboten und wird beim Verbinden unterbunden.

                if (highPowerTTLinks.SinkConnectionList.Value(i).Source.Port is ITimeRangeProvider tt)
                {
                    if (tt.TestAnySwitchOn(timeSlotBeginUtc))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Hilfsfunktion: Dauer eines Slots (Teilstunde)
        private double SlotHours(int sidx)
        {
            // In partial mode slot 0 lasts only _remainingHours0; every other slot lasts the full
            // interval, for example 0.25 h for 15 minutes.
            if (_usePartialSlot0 && sidx == 0)
            {
                return _remainingHours0;
            }
            return _slotIntervalHours;
        }
    }
}
