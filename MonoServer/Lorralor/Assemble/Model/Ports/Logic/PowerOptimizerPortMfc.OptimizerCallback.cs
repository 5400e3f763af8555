/*
 * Plans one energy-storage optimization cycle and publishes its results as port values. The
 * callback takes the port monitor and returns early if the port is disposed, if the input version
 * has not changed, or if required inputs are missing. It then copies the inputs into a new
 * SellArbitragePlanner through ref locals, so the planner's fields and this method's locals are
 * the same storage. Per-slot price and capacity buffers are built, the horizon is trimmed, and
 * backward suffix arrays are computed. A baseline simulation follows, then the planner's buy
 * passes, a greedy sell loop with bisection, and a final simulation and repair. The results feed
 * cost accounting, per-slot grid power, control flags for slot 0 and a new storage cost, while a
 * finally block restores the scaled slot 0 inputs and releases the monitor.
 */
using System;
using System.Text;
using System.Threading;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public partial class PowerOptimizerPortMfc : LogicPortBaseMfc
    {
        /// <summary>
        /// The state argument is never read. Every step from the input snapshot to the output
        /// writes runs inside PortMonitorEnter/PortMonitorExit. The finally block runs on every
        /// return path, including the early returns for an unchanged version or missing inputs, so
        /// slot 0 is always restored and the monitor is always released.
        /// </summary>
        private void PowerOptimizerCallback(object? state)
        {
            // This check runs before the monitor is taken, so a disposed port does not wait on the
            // lock. It is repeated inside the lock because disposal can happen while this thread
            // is waiting.
            if (_disposed) return;

            PortMonitorEnter();
            try {
                if (_disposed) return;

                // Skip optimizer cycle when inputs have not changed (dirty-flag guard).
                long dirtyVer = Interlocked.Read(ref _optDirtyVersion);
                // _lastOptimizedVersion is updated before the inputs are validated. If this cycle
                // then stops on missing arguments, the next callback with the same version also
                // returns here, and planning waits for the next version change.
                if (dirtyVer == _lastOptimizedVersion) return;
                _lastOptimizedVersion = dirtyVer;

                // Only current energy, grid import limit, price limit, min/max energy and at least
                // one slot are required. Every other input below falls back to a default when its
                // port is null or has no value.
                if (!(
                    CurEnergyInStorageKWH.Value.HasValue &&
                    GridImportLimitKW.Value.HasValue &&
                    PriceLimitRAW.Value.HasValue &&
                    MinEnergyInStorageKWH != null &&
                    MinEnergyInStorageKWH.Value.HasValue &&
                    MaxEnergyInStorageKWH != null &&
                    MaxEnergyInStorageKWH.Value.HasValue &&
                    _slots != null && _slots.Length > 0
                    ))
                {
                    // No outputs are written on this path, so ports keep the values from the last
                    // successful cycle; the finally block still runs.
                    SignalMissingArguments();
                    return;
                }
                // The planner holds the values that its plan and simulation steps share with this cycle.
                SellArbitragePlanner planner = new SellArbitragePlanner { sg = this };

                // ---------------- snapshot inputs ----------------
                ref double priceLimitRAW = ref planner.priceLimitRAW; priceLimitRAW = PriceLimitRAW.Value.Value;                 // ** MAX-BUY-PRICE

                // HasValueGT0 means a fixed price of zero or a missing fixed price leaves per-slot
                // prices in use. Dividing by 100 turns cents into euros per kWh, so 30 becomes
                // 0.30.
                bool priceInputOverrideEnabled = FixedImportPriceCENTKW != null && FixedImportPriceCENTKW.Value.HasValueGT0;
                double fixedPriceKwh = priceInputOverrideEnabled ? (FixedImportPriceCENTKW.Value.Value / 100.0) : 0.0;

                bool priceExInputOverrideEnabled = FixedExportPriceCENTKW != null && FixedExportPriceCENTKW.Value.HasValueGT0;
                double fixedPriceExKwh = priceExInputOverrideEnabled ? (FixedExportPriceCENTKW.Value.Value / 100.0) : 0.0;

                // Override value: use the fixed price instead of the slot price
                double assumedPriceRaw = priceInputOverrideEnabled ? fixedPriceKwh * this._pricePerkWhFactor : 0.0;
                // Multiplying euros per kWh by _pricePerkWhFactor gives the raw unit; the
                // control-flag section divides PriceLimitRAW by the same factor to go back. For
                // example, 0.30 EUR/kWh times the factor fills the raw buffer while 0.30 fills the
                // kWh buffer, which keeps both buffers for a slot consistent.
                double assumedSellPriceRaw = priceExInputOverrideEnabled ? fixedPriceExKwh * this._pricePerkWhFactor : 0.0;

                // Efficiency is entered in percent and becomes a fraction here. A missing or
                // non-positive value gives 0.96.
                ref double etaStorage = ref planner.etaStorage; etaStorage = StorageEfficiency != null && StorageEfficiency.Value.HasValueGT0
                    ? (StorageEfficiency.Value.Value / 100.0) : 0.96;
                // Values above 100 percent are also rejected, so an input of 105 (1.05) falls back
                // to 0.96, and etaStorage stays within (0, 1].
                if (etaStorage <= 0 || etaStorage > 1.0) etaStorage = 0.96;

                // Both grid fees are per kWh. They are added to the buy price for imports and
                // subtracted from the sell price for exports throughout the cost sums below.
                ref double netUsageChargeCostKWH = ref planner.netUsageChargeCostKWH; netUsageChargeCostKWH = GetNetUsageChargeCostEurPerKwh();
                ref double netUsageDischargeCostKWH = ref planner.netUsageDischargeCostKWH; netUsageDischargeCostKWH = GetNetUsageDischargeCostEurPerKwh();

                // Each ref local aliases a planner field, so writing the local sets the planner's
                // value. Later writes, such as replacing the current energy for a partial slot 0,
                // are seen by every planner call.
                ref double minEnergyInStorageKWH = ref planner.minEnergyInStorageKWH; minEnergyInStorageKWH = MinEnergyInStorageKWH.Value.Value; // 0 .. kWh
                ref double maxEnergyInStorageKWH = ref planner.maxEnergyInStorageKWH; maxEnergyInStorageKWH = MaxEnergyInStorageKWH.Value.Value; // 0 ... kWh
                ref double curEnergyInStorageKWH = ref planner.curEnergyInStorageKWH; curEnergyInStorageKWH = CurEnergyInStorageKWH.Value.Value;
                // This holds the starting state of charge for the PV episode sim, the pre-PV sell
                // plan and the slot 0 bookkeeping at the end. It is set again if the partial slot
                // 0 path replaces the current energy.
                double startEnergyInStorageKWH = curEnergyInStorageKWH;

                // Effective slot 0 duration: when we are mid-slot, shrink slot 0 to the remaining minutes so
                // the first optimization window uses the true remaining energy. Values are restored in the
                // finally block.
                _remainingHours0 = _slotIntervalHours;
                // psF is the fraction of slot 0 still ahead. It stays 1.0 unless a partial slot is
                // active, and it scales slot 0 demand and forecast.
                double psF = 1.0;
                if (_usePartialSlot0)
                {
                    DateTime slot0Start = _slotsStartUtc;
                    DateTime slot0End = slot0Start.AddMinutes(_slotIntervalMinutes);
                    // Partial handling applies only when the recorded time lies inside slot 0's
                    // window; any other time disables it for this cycle.
                    if (_partialSlot0NowUtc >= slot0Start && _partialSlot0NowUtc < slot0End)
                    {
                        TimeSpan rem = slot0End - _partialSlot0NowUtc;
                        // Rounding up counts a partly started minute as whole. For example, with a
                        // 60-minute slot and 25.4 minutes left, remainingMinutes is 26, psF is
                        // 26/60 ≈ 0.433 and _remainingHours0 is about 0.433 h.
                        int remainingMinutes = (int)Math.Ceiling(rem.TotalMinutes);
                        if (remainingMinutes <= 0)
                        {
                            _usePartialSlot0 = false;
                        }
                        else
                        {
                            psF = (double)remainingMinutes / _slotIntervalMinutes;
                            if (psF < 0) psF = 0;
                            if (psF > 1) psF = 1;
                            _remainingHours0 = remainingMinutes / 60.0;
                            // The 1e-9 floor keeps the slot 0 duration above zero.
                            if (_remainingHours0 < 1e-9) _remainingHours0 = 1e-9;
                            // The partial slot 0 starts from the separately captured
                            // _partialSlot0CurSocKwh, not from the CurEnergyInStorageKWH input.
                            // Because the local aliases the planner field, every simulation starts
                            // from that value.
                            curEnergyInStorageKWH = _partialSlot0CurSocKwh;
                            startEnergyInStorageKWH = curEnergyInStorageKWH;
                        }
                    }
                    else
                    {
                        // The recorded time is outside slot 0, so slot 0 is planned at its full
                        // length.
                        _usePartialSlot0 = false;
                    }
                }

                ref double gridImportLimitKW = ref planner.gridImportLimitKW; gridImportLimitKW = GridImportLimitKW.Value.Value; // kW
                // A missing charge limit gives 0 kW. Every per-slot charge cap below (limit ×
                // SlotHours) is then zero, so no PV surplus is counted as arriving in storage.
                ref double storageChargeLimitKW = ref planner.storageChargeLimitKW; storageChargeLimitKW = StorageChargeLimitKW != null && StorageChargeLimitKW.Value.HasValue
                    ? (double)StorageChargeLimitKW.Value.Value
                    : 0.0; // kW

                // A missing discharge limit reuses the charge limit, so one configured value
                // serves both directions.
                ref double storageDischargeLimitKW = ref planner.storageDischargeLimitKW; storageDischargeLimitKW = StorageDischargeLimitKW != null && StorageDischargeLimitKW.Value.HasValue
                    ? (double)StorageDischargeLimitKW.Value.Value
                    : storageChargeLimitKW; // kW

                ref double storageUsageCostKWH = ref planner.storageUsageCostKWH; storageUsageCostKWH = GetStorageUsageCostEurPerKwh();

                // A missing export limit gives 0 kW and a missing high-power import limit falls
                // back to the normal import limit.
                ref double gridExportLimitKW = ref planner.gridExportLimitKW; gridExportLimitKW = GridExportLimitKW != null && GridExportLimitKW.Value.HasValue
                    ? (double)GridExportLimitKW.Value.Value
                    : 0.0; // kW
                ref double highPowerGridLimitKW = ref planner.highPowerGridLimitKW; highPowerGridLimitKW = HighPowerGridImportLimitKW != null && HighPowerGridImportLimitKW.Value.HasValue
                    ? (double)HighPowerGridImportLimitKW.Value.Value
                    : gridImportLimitKW; // kW

                // The per-timestamp sell map is rebuilt from scratch in the accounting section, so
                // entries from the previous cycle are dropped.
                _sellKwhByHour.Clear();

                // The per-slot outputs are reset before planning, so a slot left out of this
                // cycle's horizon cannot keep values from an earlier cycle.
                for (int ci = 0; ci < _slots.Length; ci++)
                {
                    SlotInfo csl = _slots[ci];
                    csl.SlotEnergyKwh = 0.0;
                    csl.Required = 0.0;
                    csl.EnergyLeft = 0.0;
                }

                // Slot 0 demand and forecast are scaled to the remaining fraction, so 2 kWh of
                // demand with psF 0.433 becomes about 0.87 kWh. The originals are saved and
                // _scaledSlot0Inputs tells the finally block to put them back, because the slot
                // objects outlive this cycle.
                if (_usePartialSlot0 && _slots.Length > 0)
                {
                    _origDemand0 = _slots[0].Demand;
                    _origForecast0 = _slots[0].Forecast;
                    if (_slots[0].Demand.HasValue) _slots[0].Demand = _slots[0].Demand.Value * psF;
                    if (_slots[0].Forecast.HasValue) _slots[0].Forecast = _slots[0].Forecast.Value * psF;
                    _scaledSlot0Inputs = true;
                }

                // ---------------- storage value at start (DB) ----------------
                ref double storageAvgPriceEurPerKwh = ref planner.storageAvgPriceEurPerKwh;
                // The average price of stored energy is cost divided by energy when both are
                // positive; for example, 3 EUR over 10 kWh gives 0.30 EUR/kWh. Otherwise the
                // fallback price is used and written back as a cost, so the next cycle finds a
                // value on the input port.
                if (CurCostInStorageEUR != null)
                {
                    if (curEnergyInStorageKWH > 0 && CurCostInStorageEUR != null && CurCostInStorageEUR.Value.HasValueGT0)
                        storageAvgPriceEurPerKwh = CurCostInStorageEUR.Value.Value / curEnergyInStorageKWH;
                    else
                    {
                        storageAvgPriceEurPerKwh = GetStorageAvgPriceKWH();
                        CurCostInStorageEUR.Value = (DoubleN)(storageAvgPriceEurPerKwh * curEnergyInStorageKWH);
                    }
                }
                else
                {
                    storageAvgPriceEurPerKwh = GetStorageAvgPriceKWH();
                }

                double baselineFailedEnergyKWH = 0.0;
                // fullSlotCount keeps the untrimmed length. slotCount, which aliases the planner
                // field, is cut back later to the priced horizon.
                int fullSlotCount = _slots.Length;
                ref int slotCount = ref planner.slotCount; slotCount = fullSlotCount;

                // Per-slot buffers
                EnsureCapacityAndClear(ref _bufPriceKwhBySlot, slotCount);
                EnsureCapacityAndClear(ref _bufPriceRawBySlot, slotCount);
                EnsureCapacityAndClear(ref _bufHasPriceBySlot, slotCount);
                EnsureCapacityAndClear(ref _bufGridCapBySlot, slotCount);
                EnsureCapacityAndClear(ref _bufRemainingChargeCap, slotCount);
                EnsureCapacityAndClear(ref _bufSocAfterBase, slotCount);
                EnsureCapacityAndClear(ref _bufZero, slotCount);

                // Extra buy / sell plans (per slot)
                EnsureCapacityAndClear(ref _bufExtraBuyPlan, slotCount);
                EnsureCapacityAndClear(ref _bufSellPlan, slotCount);

                // Simulation results
                EnsureCapacityAndClear(ref _bufSocSim, slotCount);
                EnsureCapacityAndClear(ref _bufReqSim, slotCount);
                EnsureCapacityAndClear(ref _bufPowerSim, slotCount);

                // Diag per-slot sim channels (max size = slotCount).
                EnsureCapacityAndClear(ref _bufSellAppliedSim, slotCount);
                EnsureCapacityAndClear(ref _bufDemandDisplaceSim, slotCount);
                EnsureCapacityAndClear(ref _bufPvChargeSim, slotCount);
                EnsureCapacityAndClear(ref _bufPvExportSim, slotCount);
                EnsureCapacityAndClear(ref _bufSellClamp, slotCount);
                EnsureCapacityAndClear(ref _bufMinMarginFrom, slotCount);
                EnsureCapacityAndClear(ref _bufSocWork, slotCount);
                EnsureCapacityAndClear(ref _bufExtraBuyClamp, slotCount);
                EnsureCapacityAndClear(ref _bufIdxWork, slotCount);
                EnsureCapacityAndClear(ref _bufReplacementPriceKwhBySlot, slotCount);
                EnsureCapacityAndClear(ref _bufMinReplacementPriceFrom, slotCount + 1);
                EnsureCapacityAndClear(ref _bufSellPriceKwhBySlot, slotCount);
                EnsureCapacityAndClear(ref _bufSellPriceRawBySlot, slotCount);
                EnsureCapacityAndClear(ref _bufHasSellPriceBySlot, slotCount);

                // A fixed override takes precedence over the slot price. Without an override, the
                // buy side and the sell side both take the same sl.Price. Each slot's grid import
                // cap comes from the planner.
                for (int i = 0; i < slotCount; i++)
                {
                    SlotInfo sl = _slots[i];

                    if (priceInputOverrideEnabled)
                    {
                        _bufHasPriceBySlot[i] = true;
                        _bufPriceRawBySlot[i] = assumedPriceRaw;
                        _bufPriceKwhBySlot[i] = fixedPriceKwh;
                    }
                    else if (sl.Price.HasValue)
                    {
                        _bufHasPriceBySlot[i] = true;
                        _bufPriceRawBySlot[i] = sl.Price.Value;
                        _bufPriceKwhBySlot[i] = PriceRawToEurPerKwh(_bufPriceRawBySlot[i]);
                    }
                    else
                    {
                        _bufHasPriceBySlot[i] = false; // exclude price unknown slots
                        _bufPriceRawBySlot[i] = 0.0;
                        _bufPriceKwhBySlot[i] = 0.0;
                    }

                    if (priceExInputOverrideEnabled)
                    {
                        _bufHasSellPriceBySlot[i] = true;
                        _bufSellPriceRawBySlot[i] = assumedSellPriceRaw;
                        _bufSellPriceKwhBySlot[i] = fixedPriceExKwh;
                    }
                    else if (sl.Price.HasValue)
                    {
                        _bufHasSellPriceBySlot[i] = true;
                        _bufSellPriceRawBySlot[i] = sl.Price.Value;
                        _bufSellPriceKwhBySlot[i] = PriceRawToEurPerKwh(_bufSellPriceRawBySlot[i]);
                    }
                    else
                    {
                        _bufHasSellPriceBySlot[i] = false;
                        _bufSellPriceRawBySlot[i] = 0.0;
                        _bufSellPriceKwhBySlot[i] = 0.0;
                    }

                    double cap = planner.GridImportCapKwh(i, sl);
                    _bufGridCapBySlot[i] = cap;
                }

                // Trim planning horizon to known prices (unknown tail excluded from optimizer).
                for (int i = 0; i < fullSlotCount; i++)
                {
                    // The horizon ends at the first slot that lacks a buy or sell price, and later
                    // priced slots are ignored. For example, if slots 0..23 are priced and slot 24
                    // is not, slotCount becomes 24. If slot 0 has no price, slotCount is 0 and
                    // every later loop is empty.
                    if (!_bufHasPriceBySlot[i] || !_bufHasSellPriceBySlot[i]) { slotCount = i; break; }
                }

                // The trace lists every loaded slot, including those beyond the trimmed horizon,
                // with "null" for a missing price.
                if (Trace)
                {
                    StringBuilder sbSlotsLoaded = new StringBuilder("[SLOTS-LOADED] [" + Thread.CurrentThread.ManagedThreadId + "] slotCount=");
                    sbSlotsLoaded.Append(slotCount);
                    sbSlotsLoaded.Append(" fullSlotCount=");
                    sbSlotsLoaded.Append(fullSlotCount);
                    sbSlotsLoaded.Append(" slotsStartUtc=");
                    sbSlotsLoaded.Append(_slotsStartUtc.ToString("dd-HH:mm:ss"));
                    for (int i = 0; i < fullSlotCount; i++)
                    {
                        SlotInfo sl = _slots[i];
                        sbSlotsLoaded.Append(" ts=");
                        sbSlotsLoaded.Append(sl.TimestampUtc.ToString("dd-HH:mm:ss"));
                        string bp = _bufHasPriceBySlot[i] ? _bufPriceRawBySlot[i].ToString("F4") : "null";
                        string sp = _bufHasSellPriceBySlot[i] ? _bufSellPriceRawBySlot[i].ToString("F4") : "null";
                        sbSlotsLoaded.Append(" bp[");
                        sbSlotsLoaded.Append(i);
                        sbSlotsLoaded.Append("]=");
                        sbSlotsLoaded.Append(bp);
                        sbSlotsLoaded.Append(" sp=");
                        sbSlotsLoaded.Append(sp);
                    }
                    TraceDiagServer(sbSlotsLoaded.ToString());
                }

                // This second reset also clears the high-power flags on all slots before the
                // planner uses them.
                for (int _i = 0; _i < fullSlotCount; _i++)
                {
                    SlotInfo csl = _slots[_i];
                    csl.SlotEnergyKwh = 0.0;
                    csl.Required = 0.0;
                    csl.EnergyLeft = 0.0;
                    csl.IsHighPowerSlot = false;
                    csl.HighPowerInitialized = false;
                }
                // Trimmed slots are zeroed in every price and cap buffer, so no stale value past
                // slotCount can leak into later reads.
                for (int i = slotCount; i < fullSlotCount; i++)
                {
                    _bufHasPriceBySlot[i] = false;
                    _bufHasSellPriceBySlot[i] = false;
                    _bufPriceRawBySlot[i] = 0.0;
                    _bufPriceKwhBySlot[i] = 0.0;
                    _bufSellPriceRawBySlot[i] = 0.0;
                    _bufSellPriceKwhBySlot[i] = 0.0;
                    _bufGridCapBySlot[i] = 0.0;
                    SlotInfo sl = _slots[i];
                    sl.SlotEnergyKwh = 0.0; sl.Required = 0.0; sl.EnergyLeft = 0.0;
                    sl.IsHighPowerSlot = false; sl.HighPowerInitialized = false;
                }
                _sellKwhByHour.Clear();
                for (int _i = 0; _i < fullSlotCount; _i++)
                {
                    SlotInfo csl = _slots[_i];
                    csl.SlotEnergyKwh = 0.0;
                    csl.Required = 0.0;
                    csl.EnergyLeft = 0.0;
                }

                // ---------------- reserve schedule ----------------
                EnsureCapacityAndClear(ref _bufReserveStart, slotCount + 1);
                // reserveStart[i] is the storage level needed at the start of slot i so that the
                // storage does not fall below the minimum later. It is built backward from the
                // minimum at the end of the horizon.
                ref double[] reserveStart = ref planner.reserveStart; reserveStart = _bufReserveStart;
                reserveStart[slotCount] = minEnergyInStorageKWH;

                for (int i = slotCount - 1; i >= 0; i--)
                {
                    SlotInfo sl = _slots[i];
                    double fc = sl.Forecast != null ? sl.Forecast.GetValueOrDefault() : 0.0;
                    double dem = sl.Demand != null ? sl.Demand.GetValueOrDefault() : 0.0;
                    double grossOverlap = Math.Min(fc, dem);
                    double needAfterPv = dem - grossOverlap;

                    double cap = _bufGridCapBySlot[i];
                    if (cap < 0.0) cap = 0.0;

                    // Grid import first covers the demand left after PV, up to the slot cap. Only
                    // the uncovered rest (demandNeedKWH) has to come from storage. For example,
                    // with demand 3, PV 1 and cap 1.5, 0.5 kWh falls to storage.
                    double importForReserve = Math.Min(needAfterPv, cap);
                    double demandNeedKWH = needAfterPv - importForReserve;

                    double pvAvailable = fc - grossOverlap;
                    if (pvAvailable < 0.0) pvAvailable = 0.0;

                    double headroom = GridHeadroom(cap, importForReserve);
                    double pvChargeNeed = Math.Max(0.0, pvAvailable + headroom);

                    double maxChargeThisSlot = storageChargeLimitKW * SlotHours(i);
                    if (pvChargeNeed > maxChargeThisSlot) pvChargeNeed = maxChargeThisSlot;

                    // PV surplus plus grid headroom that could recharge the storage lowers the
                    // reserve, but only up to the per-slot charge cap and after efficiency losses.
                    // For example, 2 kWh at eta 0.96 gives 1.92 kWh of credit.
                    if (pvChargeNeed > EPS) pvChargeNeed *= etaStorage;
                    else pvChargeNeed = 0.0;

                    // The reserve is the next slot's reserve plus this slot's storage draw minus
                    // its recharge credit, clamped to [min, max]. For example, 5 + 0.5 − 0 gives
                    // 5.5.
                    double t = reserveStart[i + 1] + demandNeedKWH - pvChargeNeed;
                    if (t < minEnergyInStorageKWH) t = minEnergyInStorageKWH;
                    if (t > maxEnergyInStorageKWH) t = maxEnergyInStorageKWH;

                    reserveStart[i] = t;
                }

                // ---------------- PV-only headroom reserve (suffix array) ----------------
                // For each slot i the cumulative PV surplus over slots [i .. T-1] that would arrive
                // in the storage, clamped to the storage headroom (maxSoC - minSoC).
                EnsureCapacityAndClear(ref _bufPvHeadroomNeedStored, slotCount + 1);
                ref double[] pvHeadroomNeedStored = ref planner.pvHeadroomNeedStored; pvHeadroomNeedStored = _bufPvHeadroomNeedStored;
                // Example: two later slots each with 2 kWh surplus, a 3 kW charger and 1 h slots
                // give 1.92 kWh each, so the suffix is 3.84 kWh, clamped to the usable span max −
                // min.
                for (int i = slotCount - 1; i >= 0; i--)
                {
                    SlotInfo sl = _slots[i];
                    double fc = sl.Forecast != null ? sl.Forecast.GetValueOrDefault() : 0.0;
                    double dem = sl.Demand != null ? sl.Demand.GetValueOrDefault() : 0.0;
                    double agreeQ = Math.Min(fc, dem);
                    double pvSurplusRaw = fc - agreeQ;
                    if (pvSurplusRaw < 0.0) pvSurplusRaw = 0.0;

                    // Cap the PV surplus by what the charger can push per slot, then apply eta.
                    double maxChargeThisSlot = storageChargeLimitKW * SlotHours(i);
                    double pvArriving = pvSurplusRaw;
                    if (pvArriving > maxChargeThisSlot) pvArriving = maxChargeThisSlot;
                    if (pvArriving > EPS) pvArriving *= etaStorage;
                    else pvArriving = 0.0;

                    double stateAfter = pvHeadroomNeedStored[i + 1] + pvArriving;
                    double availableHeadroom = maxEnergyInStorageKWH - minEnergyInStorageKWH;
                    if (stateAfter > availableHeadroom) stateAfter = availableHeadroom;
                    if (stateAfter < 0.0) stateAfter = 0.0;
                    pvHeadroomNeedStored[i] = stateAfter;
                }

                // The first slot whose PV surplus reaches storage with more than 0.2 kWh after the
                // charge cap and efficiency. It stays −1 if no slot does, which disables the PV
                // episode planning below.
                ref int firstPvSurplusSlot = ref planner.firstPvSurplusSlot; firstPvSurplusSlot = -1;
                for (int i = 0; i < slotCount; i++)
                {
                    SlotInfo sl = _slots[i];
                    double fc = sl.Forecast != null ? sl.Forecast.GetValueOrDefault() : 0.0;
                    double dem = sl.Demand != null ? sl.Demand.GetValueOrDefault() : 0.0;
                    double gross = Math.Min(fc, dem);
                    double pvSurplusRaw = fc - gross;
                    if (pvSurplusRaw <= EPS) continue;
                    double maxChargeThisSlot = storageChargeLimitKW * SlotHours(i);
                    double pvArriving = pvSurplusRaw;
                    if (pvArriving > maxChargeThisSlot) pvArriving = maxChargeThisSlot;

                    if (pvArriving > EPS) pvArriving *= etaStorage;
                    else pvArriving = 0.0;

                    if (pvArriving > 0.2) { firstPvSurplusSlot = i; break; }
                }

                // ---------------- Shared state and PRE-PV headroom sell plan ----------------
                ref double minSoc = ref planner.minSoc; minSoc = minEnergyInStorageKWH;
                ref double remainingHeadroomSellKwh = ref planner.remainingHeadroomSellKwh; remainingHeadroomSellKwh = 0.0;
                ref bool[] headroomSellSlots = ref planner.headroomSellSlots; headroomSellSlots = null;
                double[] headroomSellCap = null;
                double[] headroomSellCapInit = null;
                ref double[] finalPrePvSellPlan = ref planner.finalPrePvSellPlan; finalPrePvSellPlan = null;
                ref double[] executedPreSellBySlot = ref planner.executedPreSellBySlot; executedPreSellBySlot = null;
                ref double pvSpillAvgNetExportValueKwh = ref planner.pvSpillAvgNetExportValueKwh; pvSpillAvgNetExportValueKwh = 0.0;

                // Future-best INCLUDING current slot.
                EnsureCapacityAndClear(ref _bufFutureBestPriceRaw, slotCount + 1);
                ref double[] futureBestPriceRaw = ref planner.futureBestPriceRaw; futureBestPriceRaw = _bufFutureBestPriceRaw;
                // The buffer was just sized to slotCount + 1, and the suffix pass below writes
                // index slotCount, so a shorter array is rejected with an exception.
                if (futureBestPriceRaw == null || futureBestPriceRaw.Length < slotCount + 1)
                {
                    throw new InvalidOperationException("futureBestPriceRaw must have length slotCount+1.");
                }
                Array.Clear(futureBestPriceRaw, 0, slotCount + 1);
                futureBestPriceRaw[slotCount] = 0.0;
                // Walking backward, each entry is the larger of this slot's raw sell price (0 when
                // unpriced) and what FutureBestNext returns from the entries already filled. The
                // result includes the current slot, as the heading says.
                for (int fi = slotCount - 1; fi >= 0; fi--)
                {
                    double sellNow = _bufHasSellPriceBySlot[fi] ? _bufSellPriceRawBySlot[fi] : 0.0;
                    double futNext = FutureBestNext(futureBestPriceRaw, fi);
                    futureBestPriceRaw[fi] = (sellNow > futNext) ? sellNow : futNext;
                }

                if (firstPvSurplusSlot >= 0)
                {
                    double fullHeadroom = maxEnergyInStorageKWH - minEnergyInStorageKWH;
                    // The PV episode fills the storage only to 1 percent of the usable span below
                    // the maximum. For example, min 2 and max 12 give a span of 10 and a ceiling
                    // of 11.9.
                    double pvEpisodeMaxSoC_Raw = maxEnergyInStorageKWH - fullHeadroom * 0.01;

                    double pvSimSoC = startEnergyInStorageKWH;
                    double pvSurplusEnergySimAccum = 0.0;
                    double pvSurplusWeightedNetValueAccum = 0.0;

                    // This pass runs from the starting state of charge, adds only stored PV and
                    // never subtracts demand. PV that does not fit is counted as spilled, together
                    // with its export value net of the discharge fee (floored at 0). For example,
                    // 4 kWh surplus, a 3 kWh charge cap and 1 kWh of space store 1 kWh and spill 4
                    // − 1/0.96 ≈ 2.96 kWh.
                    for (int i = firstPvSurplusSlot; i < slotCount; i++)
                    {
                        SlotInfo sl = _slots[i];
                        double fc = sl.Forecast.GetValueOrDefault();
                        double dem = sl.Demand.GetValueOrDefault();
                        double pvSurplus = fc - Math.Min(fc, dem);
                        if (pvSurplus <= EPS) { continue; }

                        double hours = SlotHours(i);
                        // A non-positive slot duration is treated as one hour here.
                        if (hours <= 0) hours = 1.0;

                        double maxCharge = storageChargeLimitKW * hours;
                        double pvDestined = Math.Min(pvSurplus, maxCharge);
                        double pvStored   = pvDestined * etaStorage;

                        double pvSpace = pvEpisodeMaxSoC_Raw - pvSimSoC;
                        if (pvSpace < 0) pvSpace = 0;
                        double pvStoredApplied = Math.Min(pvStored, pvSpace);
                        double pvSpillGrossKwh = pvSurplus - ((etaStorage > EPS) ? (pvStoredApplied / etaStorage) : 0.0);

                        if (pvSpillGrossKwh > EPS)
                        {
                            double grossNetCharged = 0.0;
                            if (_bufHasSellPriceBySlot[i])
                            {
                                grossNetCharged = _bufSellPriceKwhBySlot[i] - netUsageDischargeCostKWH;
                                if (grossNetCharged < 0.0) grossNetCharged = 0.0;
                            }
                            pvSurplusEnergySimAccum += pvSpillGrossKwh;
                            pvSurplusWeightedNetValueAccum += pvSpillGrossKwh * grossNetCharged;
                        }
                        pvSimSoC += pvStoredApplied;
                    }

                    if (pvSurplusEnergySimAccum > EPS)
                    {
                        // This is the energy-weighted average net value of spilled PV. For
                        // example, 2 kWh at 0.10 and 1 kWh at 0.04 give 0.24/3 = 0.08 EUR/kWh.
                        pvSpillAvgNetExportValueKwh = pvSurplusWeightedNetValueAccum / pvSurplusEnergySimAccum;
                    }

                    // The spilled energy is the amount the storage would need to be emptied by
                    // before PV arrives. It cannot exceed the full usable span.
                    double pvSurplusEnergySimStored = pvSurplusEnergySimAccum;
                    if (pvSurplusEnergySimStored > fullHeadroom)
                    {
                        pvSurplusEnergySimStored = fullHeadroom;
                    }
                    if (pvSurplusEnergySimStored < 0d) pvSurplusEnergySimStored = 0d;

                    // Demand before the first PV surplus slot that must still be covered from storage.
                    int demandPrefixLength = 0;
                    // _bufDemandCumBeforePv[j] sums demand not covered by PV over slots j up to
                    // the one before the first PV slot, without subtracting grid import. For
                    // example, needs of 1 and 0.5 in slots 0 and 1 with the first PV slot at 2
                    // give 1.5 at index 0.
                    if (firstPvSurplusSlot > 0)
                    {
                        demandPrefixLength = firstPvSurplusSlot + 1;
                        EnsureCapacityAndClear(ref _bufDemandCumBeforePv, demandPrefixLength);
                        _bufDemandCumBeforePv[firstPvSurplusSlot] = 0.0;
                        for (int j = firstPvSurplusSlot - 1; j >= 0; j--)
                        {
                            SlotInfo sj = _slots[j];
                            double fcJ = sj.Forecast.GetValueOrDefault();
                            double needJ = sj.Demand.GetValueOrDefault() - fcJ;
                            if (needJ < 0.0) needJ = 0.0;
                            _bufDemandCumBeforePv[j] = _bufDemandCumBeforePv[j + 1] + needJ;
                        }
                    }

                    if (pvSurplusEnergySimStored > 0.001)
                    {
                        // The level to keep is the larger of KeepForDemandDisplace's result and
                        // the minimum plus all pre-PV demand.
                        double storageDemandKeep = KeepForDemandDisplace(reserveStart, 0, minSoc);
                        if (demandPrefixLength > 0)
                        {
                            double keep0Demand = minSoc + _bufDemandCumBeforePv[0];
                            if (keep0Demand > storageDemandKeep) storageDemandKeep = keep0Demand;
                        }
                        // The planned emptying is limited to the energy above that keep level. For
                        // example, a start of 10, a keep of 4 and 8 kWh of spill leave 6 kWh to
                        // sell and a lower target of 4.
                        double disposableDemandStorageSim = startEnergyInStorageKWH - storageDemandKeep;
                        if (pvSurplusEnergySimStored > disposableDemandStorageSim)
                            pvSurplusEnergySimStored = disposableDemandStorageSim;
                        if (pvSurplusEnergySimStored < 0.0) pvSurplusEnergySimStored = 0.0;

                        double socLowerTarget = startEnergyInStorageKWH - pvSurplusEnergySimStored;
                        if (socLowerTarget < storageDemandKeep) socLowerTarget = storageDemandKeep;
                        double disposableStorageSim = startEnergyInStorageKWH - socLowerTarget;
                        if (disposableStorageSim < 0.0) disposableStorageSim = 0.0;

                        // Plans of 0.05 kWh or less are skipped, so the headroom sell arrays stay
                        // null for such small amounts.
                        if (disposableStorageSim > 0.05)
                        {
                            remainingHeadroomSellKwh = disposableStorageSim;

                            EnsureCapacityAndClear(ref _bufHeadroomSellSlots, slotCount);
                            headroomSellSlots = _bufHeadroomSellSlots;
                            EnsureCapacityAndClear(ref _bufHeadroomSellCap, slotCount);
                            headroomSellCap = _bufHeadroomSellCap;
                            EnsureCapacityAndClear(ref _bufHeadroomSellCapInit, slotCount);
                            headroomSellCapInit = _bufHeadroomSellCapInit;
                            EnsureCapacityAndClear(ref _bufFinalPrePvSellPlan, slotCount);
                            finalPrePvSellPlan = _bufFinalPrePvSellPlan;
                            EnsureCapacityAndClear(ref _bufExecutedPreSellBySlot, slotCount);
                            executedPreSellBySlot = _bufExecutedPreSellBySlot;

                            BuildPrePvHeadroomSellPlan(
                                slotCount,
                                firstPvSurplusSlot,
                                startEnergyInStorageKWH,
                                minSoc,
                                storageDischargeLimitKW,
                                gridExportLimitKW,
                                netUsageDischargeCostKWH,
                                demandPrefixLength > 0 ? _bufDemandCumBeforePv : null,
                                _bufHasSellPriceBySlot,
                                _bufSellPriceKwhBySlot,
                                headroomSellCap,
                                headroomSellSlots,
                                disposableStorageSim);

                            // The caps as built are copied into the init buffer and into the
                            // planner's finalPrePvSellPlan. The planner sees these values only
                            // through that copy, because headroomSellCap itself is a local.
                            Array.Copy(headroomSellCap, headroomSellCapInit, slotCount);
                            Array.Copy(headroomSellCap, finalPrePvSellPlan, slotCount);
                        }
                    }
                }

                // ---------------- future max BUY price suffix array ----------------
                // For slot i, futureMax[i+1] = max buy price across usable future import windows j > i.
                EnsureCapacityAndClear(ref _bufFutureMaxGridBuyPriceKwh, slotCount + 1);
                // Each entry is the highest buy price among later slots that have a price and
                // import capacity. The −infinity sentinel marks that no usable import window
                // remains, and the control flags test for it.
                double[] futureMaxGridBuyPriceKwh = _bufFutureMaxGridBuyPriceKwh;
                futureMaxGridBuyPriceKwh[slotCount] = double.NegativeInfinity;
                for (int i = slotCount - 1; i >= 0; i--)
                {
                    double p = double.NegativeInfinity;
                    if (_bufHasPriceBySlot[i] && _bufGridCapBySlot[i] > EPS)
                        p = _bufPriceKwhBySlot[i];

                    double next = futureMaxGridBuyPriceKwh[i + 1];
                    futureMaxGridBuyPriceKwh[i] = (p > next) ? p : next;
                }

                // Suffix max of net discharge revenue (sell price minus discharging grid fee).
                EnsureCapacityAndClear(ref _bufFutureMaxGridSellValueKwh, slotCount + 1);
                // The sentinel at index slotCount is 0 from the clear. Slots without an export cap
                // or sell price add 0, and net values below zero are floored, so every entry is ≥
                // 0.
                double[] futureMaxGridSellValueKwh = _bufFutureMaxGridSellValueKwh;
                for (int i = slotCount - 1; i >= 0; i--)
                {
                    double sv = 0.0;
                    double cap = planner.GridExportCapKwh(i);
                    if (_bufHasSellPriceBySlot[i] && cap > EPS)
                    {
                        sv = _bufSellPriceKwhBySlot[i] - netUsageDischargeCostKWH;
                        if (sv < 0.0) sv = 0.0;
                    }

                    double next = futureMaxGridSellValueKwh[i + 1];
                    futureMaxGridSellValueKwh[i] = (sv > next) ? sv : next;
                }

                // Suffix minimum of slot replacement cost.
                for (int i = 0; i <= slotCount; i++) _bufMinReplacementPriceFrom[i] = 0.0;
                _bufMinReplacementPriceFrom[slotCount] = double.PositiveInfinity;
                // A slot's replacement price is the lower of its buy price and, when it has PV
                // surplus, that surplus's sell value, since stored energy used there frees that PV
                // for export. Either side is +infinity when missing. For example, a buy price of
                // 0.25 and a surplus sell value of 0.08 give 0.08.
                for (int i = 0; i < slotCount; i++)
                {
                    SlotInfo sl = _slots[i];
                    double slotFc = sl.Forecast.GetValueOrDefault();
                    double slotDem = sl.Demand.GetValueOrDefault();
                    double slotSurplus = slotFc - Math.Min(slotFc, slotDem);
                    double displacedPvValue = (slotSurplus > EPS)
                        ? (_bufHasSellPriceBySlot[i] ? _bufSellPriceKwhBySlot[i] : 0.0)
                        : double.PositiveInfinity;
                    double replacementPrice = Math.Min(
                        _bufHasPriceBySlot[i] ? _bufPriceKwhBySlot[i] : double.PositiveInfinity,
                        displacedPvValue);
                    _bufReplacementPriceKwhBySlot[i] = replacementPrice;
                }
                // This suffix minimum keeps +infinity past the horizon, so a slot with nothing
                // cheaper after it reads +infinity.
                for (int i = slotCount - 1; i >= 0; i--)
                {
                    double replacementPrice = _bufReplacementPriceKwhBySlot[i];
                    double next = _bufMinReplacementPriceFrom[i + 1];
                    _bufMinReplacementPriceFrom[i] = replacementPrice < next ? replacementPrice : next;
                }

                // ---------------- cheapest feasible import price ----------------
                double cheapestEnergyRequired = double.PositiveInfinity;
                for (int i = 0; i < slotCount; i++)
                {
                    if (!_bufHasPriceBySlot[i]) continue;
                    if (_bufPriceRawBySlot[i] > priceLimitRAW + 1e-9) continue;
                    double p = _bufPriceKwhBySlot[i];
                    if (p < cheapestEnergyRequired) cheapestEnergyRequired = p;
                }
                if (double.IsInfinity(cheapestEnergyRequired)) cheapestEnergyRequired = 0.0;

                // One full cycle pays both grid fees plus the storage usage cost twice, once in
                // and once out. For example, 0.05 + 0.03 + 2 × 0.02 = 0.12 EUR/kWh.
                ref double cycleCostEurPerKwh = ref planner.cycleCostEurPerKwh; cycleCostEurPerKwh = (netUsageChargeCostKWH + netUsageDischargeCostKWH) + 2.0 * storageUsageCostKWH;

                // ================== BASELINE SIMULATION ==================
                SimulatePlansDelegate simulateLocal = planner.SimulateAllStrict;
                Array.Clear(_bufZero, 0, slotCount);
                // simSoC, simReq and simPower are the same arrays later passed to simulateLocal,
                // so they hold the latest simulation, not a frozen baseline.
                double[] simSoC = _bufSocSim;
                double[] simReq = _bufReqSim;
                double[] simPower = _bufPowerSim;
                // The baseline runs with zero buy and sell plans. When it fails, the baseline
                // failed energy is taken as 0 rather than a partial figure.
                if (!planner.SimulateAll(_bufZero, _bufZero, out _, out double simFailed, out _, out _, out _, false, false))
                {
                    if (Trace) planner.RunDiagnosticSimulation(_bufZero, _bufZero);
                    baselineFailedEnergyKWH = 0.0;
                }
                else
                {
                    baselineFailedEnergyKWH = simFailed;
                }

                // ---------------- cost before optimization (baseline sim) ----------------
                double costBeforeOpt = 0.0;
                for (int i = 0; i < slotCount; i++)
                {
                    if (!_bufHasPriceBySlot[i]) continue;
                    double fc = _slots[i].Forecast.GetValueOrDefault();
                    double dem = _slots[i].Demand.GetValueOrDefault();
                    double overlap = Math.Min(fc, dem);
                    double displaced = _bufDemandDisplaceSim != null && i < _bufDemandDisplaceSim.Length ? Math.Max(0.0, _bufDemandDisplaceSim[i]) : 0.0;
                    double pvCharge = _bufPvChargeSim != null && i < _bufPvChargeSim.Length ? Math.Max(0.0, _bufPvChargeSim[i]) : 0.0;
                    double pvExport = _bufPvExportSim != null && i < _bufPvExportSim.Length ? Math.Max(0.0, _bufPvExportSim[i]) : Math.Max(0.0, fc - overlap - pvCharge);
                    double exportCap = planner.GridExportCapKwh(i);
                    if (pvExport > exportCap) pvExport = exportCap;
                    double gridImport = dem - overlap - displaced;
                    if (gridImport < 0.0) gridImport = 0.0;
                    costBeforeOpt += gridImport * (_bufPriceKwhBySlot[i] + netUsageChargeCostKWH);
                    if (pvExport > EPS && _bufHasSellPriceBySlot[i])
                    {
                        double sellNet = _bufSellPriceKwhBySlot[i] - netUsageDischargeCostKWH;
                        costBeforeOpt -= pvExport * sellNet;
                    }
                }

                // ---------------- cost without storage ----------------
                double costWithoutStorage = 0.0;
                for (int i = 0; i < slotCount; i++)
                {
                    if (!_bufHasPriceBySlot[i]) continue;
                    double fc = _slots[i].Forecast.GetValueOrDefault();
                    double dem = _slots[i].Demand.GetValueOrDefault();
                    double overlap = Math.Min(fc, dem);
                    double surplus = fc - overlap;
                    if (surplus < 0.0) surplus = 0.0;
                    double gridImport = dem - overlap;
                    if (gridImport < 0.0) gridImport = 0.0;
                    costWithoutStorage += gridImport * (_bufPriceKwhBySlot[i] + netUsageChargeCostKWH);
                    if (surplus > EPS && _bufHasSellPriceBySlot[i])
                    {
                        double exportKwh = surplus;
                        double exportCap = planner.GridExportCapKwh(i);
                        if (exportKwh > exportCap) exportKwh = exportCap;
                        if (exportKwh > EPS)
                        {
                            double sellNet = _bufSellPriceKwhBySlot[i] - netUsageDischargeCostKWH;
                            costWithoutStorage -= exportKwh * sellNet;
                        }
                    }
                }

                if (CostWithoutStorage != null) CostWithoutStorage.Value = (DoubleN)costWithoutStorage;
                if (CostBeforeOpt != null) CostBeforeOpt.Value = (DoubleN)costBeforeOpt;
                // The baseline results go into the slots and _bufSocAfterBase. EnergyLeft is
                // clamped to [min, max] only when it overshoots by more than EPS.
                for (int i = 0; i < slotCount; i++)
                {
                    _bufSocAfterBase[i] = simSoC[i];
                    _slots[i].SlotEnergyKwh = simPower[i];
                    _slots[i].Required = simReq[i];
                    double socForEnergyLeftDouble = simSoC[i];
                    if (socForEnergyLeftDouble > maxEnergyInStorageKWH + EPS)
                        socForEnergyLeftDouble = maxEnergyInStorageKWH;
                    if (socForEnergyLeftDouble < minEnergyInStorageKWH - EPS)
                        socForEnergyLeftDouble = minEnergyInStorageKWH;
                    _slots[i].EnergyLeft = socForEnergyLeftDouble;
                }

                // A pre-PV sell already recorded for a slot seeds the sell plan, limited to that
                // slot's export cap. The buffer is non-null only when the headroom plan was built.
                if (executedPreSellBySlot != null && _bufSellPlan != null)
                {
                    int preSellLen = Math.Min(executedPreSellBySlot.Length, _bufSellPlan.Length);
                    for (int i = 0; i < preSellLen; i++)
                    {
                        if (executedPreSellBySlot[i] > 0.0)
                        {
                            _bufSellPlan[i] = executedPreSellBySlot[i];
                            double exportCap = planner.GridExportCapKwh(i);
                            if (_bufSellPlan[i] > exportCap) _bufSellPlan[i] = exportCap;
                        }
                    }
                }

                // ---------------- apply plans & compute costs ----------------
                double allocEnergyKWH = 0.0;
                double allocCostEUR = 0.0;
                double dischargeEnergyKWH = 0.0;
                double dischargeRevenueEUR = 0.0;
                for (int i = 0; i < slotCount; i++)
                {
                    if (_bufHasPriceBySlot[i])
                    {
                        double extraBuy = _bufExtraBuyPlan[i];
                        if (extraBuy > EPS)
                        {
                            allocEnergyKWH += extraBuy;
                            allocCostEUR += extraBuy * (_bufPriceKwhBySlot[i] + netUsageChargeCostKWH);
                        }
                    }
                    if (_bufHasSellPriceBySlot[i])
                    {
                        double sell = _bufSellPlan[i];
                        if (sell > EPS)
                        {
                            dischargeEnergyKWH += sell;
                            dischargeRevenueEUR += sell * (_bufSellPriceKwhBySlot[i] - netUsageDischargeCostKWH);
                        }
                    }
                }

                // Storage value at end
                double endSoc = slotCount > 0 ? simSoC[slotCount - 1] : curEnergyInStorageKWH;
                // The storage value after the horizon is the start value plus buy cost minus sell
                // revenue, spread over the ending energy. For example, (10 × 0.30 + 0 − 0.5)/9 ≈
                // 0.278 EUR/kWh.
                double endCostEUR = curEnergyInStorageKWH * storageAvgPriceEurPerKwh + allocCostEUR - dischargeRevenueEUR;
                double storagePriceAfter = endSoc > EPS ? (endCostEUR / endSoc) : storageAvgPriceEurPerKwh;
                ref double baselineFailedEnergy = ref planner.baselineFailedEnergy; baselineFailedEnergy = baselineFailedEnergyKWH;
                for (int i = 0; i < slotCount; i++)
                {
                    // The import capacity a slot still has after the energy the baseline already
                    // drew from the grid.
                    _bufRemainingChargeCap[i] = Math.Max(0.0, _bufGridCapBySlot[i] - Math.Max(0.0, simReq[i]));
                }
                ConvertPriceToEurPerKwh(storagePriceAfter);

                double minSellPriceKwh = planner.RestockCostKwh(cheapestEnergyRequired);
                // The planner passes run in this order over the shared buy and sell buffers;
                // SimulateFrom then re-runs from slot 0 and the current energy, and the last
                // slot's extra buy is zeroed after all of them.
                planner.RunArbitrage(_bufExtraBuyPlan, _bufSellPlan);
                planner.AddGridChargeUntilFeasible(_bufExtraBuyPlan, _bufSellPlan);
                planner.ShiftBuysToCheaperEarlierSlots(_bufExtraBuyPlan, _bufSellPlan);
                planner.SimulateFrom(0, Clean(curEnergyInStorageKWH), _bufExtraBuyPlan, _bufSellPlan, out _, false, false);
                if (slotCount > 0) _bufExtraBuyPlan[slotCount - 1] = 0.0;

                // ---------------- sell candidates (highest sell price first) ----------------
                int sellCandidateCount = 0;
                for (int i = 0; i < slotCount; i++)
                {
                    if (i == slotCount - 1 || !_bufHasSellPriceBySlot[i]) continue;
                    double price = _bufSellPriceKwhBySlot[i];
                    if (double.IsNaN(price) || price <= minSellPriceKwh + EPS_PRICE) continue;
                    int pos = sellCandidateCount;
                    for (; pos > 0; pos--)
                    {
                        int prevIdx = _bufIdxWork[pos - 1];
                        double prevPrice = _bufSellPriceKwhBySlot[prevIdx];
                        // Stop shifting when the earlier entry is clearly more expensive, or equal
                        // within EPS_PRICE and from an earlier slot; otherwise move it one place
                        // back.
                        if (prevPrice > price + EPS_PRICE || Math.Abs(prevPrice - price) <= EPS_PRICE && prevIdx < i) break;
                        _bufIdxWork[pos] = prevIdx;
                    }
                    _bufIdxWork[pos] = i;
                    sellCandidateCount++;
                }
                EnsureCapacityAndClear(ref _bufSellCandidates, slotCount);
                int[] sellCandidates = _bufSellCandidates;
                for (int i = 0; i < sellCandidateCount; i++)
                {
                    sellCandidates[i] = _bufIdxWork[i];
                }

                for (int ci = 0; ci < sellCandidateCount; ci++)
                {
                    int sellSlot = sellCandidates[ci];
                    // A fresh strict simulation gives the current state of charge.
                    // baselineFailedEnergy is then set to the current plan's failures, so each
                    // candidate is judged against the plan as accepted so far rather than the
                    // original baseline.
                    if (!simulateLocal(_bufExtraBuyPlan, _bufSellPlan, _bufSocSim, _bufReqSim, _bufPowerSim, out double failedNow, out _, out _, out _, out _))
                        continue;
                    baselineFailedEnergy = failedNow;

                    double sellable = planner.SellableKwh(sellSlot, _bufSocSim[sellSlot], _bufSellPriceKwhBySlot[sellSlot], out _, out _, out _);
                    if (sellable < 0.0) sellable = 0.0;
                    // The sell cap is the lower of export cap and discharge limit × slot hours.
                    // For example, 5 kW over 0.25 h gives 1.25 kWh, which wins against an export
                    // cap of 2.
                    double dischargeCap = storageDischargeLimitKW * SlotHours(sellSlot);
                    double maxSell = Math.Min(planner.GridExportCapKwh(sellSlot), dischargeCap);
                    if (maxSell <= EPS) continue;
                    double sellTarget = Math.Min(maxSell, sellable);
                    if (sellTarget <= EPS) continue;

                    if (!simulateLocal(_bufExtraBuyPlan, _bufSellPlan, _bufSocSim, _bufReqSim, _bufPowerSim, out double failedCheck, out _, out _, out _, out _))
                        continue;
                    if (!planner.IsNotWorseThanBaseline(failedCheck)) continue;

                    // The try amount is further limited to the simulated energy above the minimum
                    // at the sell slot.
                    sellable = Math.Max(0.0, _bufSocSim[sellSlot] - minEnergyInStorageKWH);
                    double sellTry = Math.Min(sellTarget, sellable);
                    if (sellTry <= 0.001) continue;

                    double prevSell = _bufSellPlan[sellSlot];
                    // The sell slot's simulation starts from the previous slot's simulated level,
                    // or from the current energy for slot 0.
                    double socBeforeSlot = sellSlot == 0 ? curEnergyInStorageKWH : _bufSocSim[sellSlot - 1];
                    double upper = sellTry;
                    double accepted = 0.0;

                    // The full amount is tried first. The plan entry is set only for the trial and
                    // restored right after, so a rejected try leaves the plan unchanged; an
                    // accepted one is written later through SetPlan.
                    double savedSell = _bufSellPlan[sellSlot];
                    _bufSellPlan[sellSlot] = Clean(prevSell + upper);
                    bool ok = planner.SimulateFromInto(sellSlot, socBeforeSlot, _bufExtraBuyPlan, _bufSellPlan, _bufSocSim, _bufReqSim, _bufPowerSim, out double failTry, false, false);
                    if (ok && !planner.IsNotWorseThanBaseline(failTry)) ok = false;
                    if (ok && !planner.IsSellFeasible(sellSlot, _bufSocSim, _bufSellPlan)) ok = false;
                    _bufSellPlan[sellSlot] = savedSell;
                    if (ok) accepted = upper;

                    // If the full amount fails, 18 halvings of [0, upper] look for a smaller
                    // feasible amount. Each success raises lower and accepted, and each failure
                    // lowers upper. For 1.25 kWh the final step is about 1.25/2^18 ≈ 4.8e-6 kWh.
                    if (accepted <= 1e-9)
                    {
                        // Bisection for the largest feasible sell amount.
                        double lower = 0.0;
                        for (int it = 0; it < 18; it++)
                        {
                            double mid = (lower + upper) * 0.5;
                            double savedMid = _bufSellPlan[sellSlot];
                            _bufSellPlan[sellSlot] = Clean(prevSell + mid);
                            bool okMid = planner.SimulateFromInto(sellSlot, socBeforeSlot, _bufExtraBuyPlan, _bufSellPlan, _bufSocSim, _bufReqSim, _bufPowerSim, out double failMid, false, false);
                            if (okMid && !planner.IsNotWorseThanBaseline(failMid))
                            {
                                okMid = false;
                            }
                            else if (okMid && !planner.IsSellFeasible(sellSlot, _bufSocSim, _bufSellPlan))
                            {
                                if (Trace)
                                {
                                    TraceDiagServer($"[SELL-BLOCKED-BY-FUTURE] max={sellTarget:F2} cur={sellSlot} curPrice={_bufSellPriceKwhBySlot[sellSlot]:F4} try={mid:F2}");
                                }
                                okMid = false;
                            }
                            _bufSellPlan[sellSlot] = savedMid;
                            if (!okMid)
                            {
                                if (Trace) planner.RunDiagnosticSimulation(_bufExtraBuyPlan, _bufSellPlan);
                                upper = mid;
                            }
                            else
                            {
                                lower = mid;
                                accepted = mid;
                            }
                        }
                    }

                    // An accepted amount of 0.001 kWh or less is dropped.
                    if (accepted > 0.001)
                    {
                        SetPlan(ref _bufSellPlan[sellSlot], prevSell + accepted);

                        // Reduce the sell until the reserve after it holds.
                        int violatingSlot;
                        double violatingSoc;
                        // Each step cuts the sell by the shortfall at the violating slot against
                        // the larger of the minimum and that slot's reserve, and by at least EPS.
                        // For example, a reserve of 6 and a simulated 5.4 cut 0.6 kWh. The loop
                        // stops after 120 steps.
                        for (int guard = 0; _bufSellPlan[sellSlot] > 1e-9 && guard < 120 && !planner.PlanKeepsReserve(_bufExtraBuyPlan, _bufSellPlan, sellSlot, out violatingSlot, out violatingSoc, true); guard++)
                        {
                            double floor = minEnergyInStorageKWH;
                            if (violatingSlot >= 0 && violatingSlot < slotCount)
                            {
                                double reserve = reserveStart[violatingSlot];
                                if (reserve > floor) floor = reserve;
                            }
                            double deficit = floor - violatingSoc;
                            if (deficit <= EPS) deficit = EPS;
                            double currentSell = _bufSellPlan[sellSlot];
                            double cut = deficit;
                            if (cut > currentSell) cut = currentSell;
                            _bufSellPlan[sellSlot] = currentSell - cut;
                            if (_bufSellPlan[sellSlot] < 1e-9) _bufSellPlan[sellSlot] = 0.0;
                        }
                        // If the reserve still fails after the loop, the slot's sell is removed
                        // entirely.
                        if (_bufSellPlan[sellSlot] > 1e-9 && !planner.PlanKeepsReserve(_bufExtraBuyPlan, _bufSellPlan, sellSlot, out _, out _, true))
                        {
                            _bufSellPlan[sellSlot] = 0.0;
                        }
                        if (Trace)
                        {
                            planner.GetSocAroundSell(_bufExtraBuyPlan, _bufSellPlan, sellSlot, out double socBeforeSell, out double socAfterSell, out double nextReserve);
                            TraceDiagServer($"[SELL-APPLY] slot={sellSlot} max={sellTarget:F2} kWh={_bufSellPlan[sellSlot]:F2} socBeforeSell={socBeforeSell:F2} socAfterSell={socAfterSell:F2} nextReserve={nextReserve:F2}");
                        }
                        // After each accepted sell, the planner may add a buy afterwards, starting
                        // from the pre-sell level of this slot.
                        planner.TryImproveWithPostBuy(sellSlot, socBeforeSlot, _bufExtraBuyPlan, _bufSellPlan, _bufSellPriceKwhBySlot[sellSlot], out _);
                    }
                }
                planner.ClampOverfill(_bufExtraBuyPlan, _bufSellPlan);

                // ---------------- final simulation ----------------
                double[] socSim = _bufSocSim;
                double[] reqSim = _bufReqSim;
                double[] powerSim = _bufPowerSim;
                double failedEnergyKWH;
                double firstFailHours = 0.0;
                double simAux = 0.0;
                int failedIdx = -1;
                double powerRequiredKWH = 0.0;
                // If the final strict simulation fails, its output arrays and failed energy fall
                // back to the baseline references and the baseline failed energy.
                if (!simulateLocal(_bufExtraBuyPlan, _bufSellPlan, socSim, reqSim, powerSim, out failedEnergyKWH, out firstFailHours, out simAux, out powerRequiredKWH, out failedIdx))
                {
                    if (Trace) planner.RunDiagnosticSimulation(_bufExtraBuyPlan, _bufSellPlan);
                    socSim = simSoC;
                    reqSim = simReq;
                    powerSim = simPower;
                    failedEnergyKWH = baselineFailedEnergyKWH;
                }
                planner.RepairPlans();
                AdjustSellPlansForDiagnosticsAndFeasibility(_bufExtraBuyPlan, _bufSellPlan, _bufSocSim, _bufReqSim, _bufPowerSim, slotCount,
                    simulateLocal,
                    curEnergyInStorageKWH, maxEnergyInStorageKWH, minEnergyInStorageKWH, priceLimitRAW, etaStorage, cycleCostEurPerKwh,
                    storageChargeLimitKW, storageDischargeLimitKW, gridExportLimitKW, _bufGridCapBySlot, _bufHasPriceBySlot,
                    _bufPriceRawBySlot, _bufPriceKwhBySlot, _bufSellPriceKwhBySlot, reserveStart, _bufMinReplacementPriceFrom, futureBestPriceRaw,
                    ref failedEnergyKWH, ref firstFailHours);
                // This last SimulateAll sets failedEnergyKWH, firstFailHours, powerRequiredKWH and
                // failedIdx anew, replacing what the strict run and the adjustment step wrote.
                planner.SimulateAll(_bufExtraBuyPlan, _bufSellPlan, out failedEnergyKWH, out firstFailHours, out simAux, out powerRequiredKWH, out failedIdx,
                    false, false);

                // ============== ACCOUNTING ==============
                allocEnergyKWH = 0.0;
                allocCostEUR = 0.0;
                dischargeEnergyKWH = 0.0;
                dischargeRevenueEUR = 0.0;
                _sellKwhByHour.Clear();
                double costAfterOpt = 0.0;
                // Totals are rebuilt from the final simulation. Export is the negative part of
                // demand − forecast + storage energy, capped by the export cap. For example,
                // demand 1, PV 3 and +1 charging give −1, which is 1 kWh exported.
                for (int t3 = 0; t3 < slotCount; t3++)
                {
                    SlotInfo slS = _slots[t3];
                    slS.SlotEnergyKwh = powerSim[t3];
                    slS.Required = reqSim[t3];
                    double socForEnergyLeft = socSim[t3];
                    if (socForEnergyLeft > maxEnergyInStorageKWH + EPS) socForEnergyLeft = maxEnergyInStorageKWH;
                    if (socForEnergyLeft < minEnergyInStorageKWH - EPS) socForEnergyLeft = minEnergyInStorageKWH;
                    _slots[t3].EnergyLeft = socForEnergyLeft;

                    double forecastD = _slots[t3].Forecast.GetValueOrDefault();
                    double demandD = _slots[t3].Demand.GetValueOrDefault();

                    double energyRequired = 0.0;
                    double exportKwh = 0.0;
                    if (slS.Required > EPS) energyRequired = slS.Required;

                    double balance = demandD - forecastD + slS.SlotEnergyKwh;
                    if (balance < 0.0) exportKwh = -balance;
                    double exportCap = planner.GridExportCapKwh(t3);
                    if (exportKwh > exportCap) exportKwh = exportCap;

                    double extraBuyKwh = t3 < _bufExtraBuyPlan.Length ? Math.Max(0.0, _bufExtraBuyPlan[t3]) : 0.0;
                    if (extraBuyKwh > EPS)
                    {
                        allocEnergyKWH += extraBuyKwh;
                        if (_bufHasPriceBySlot[t3])
                            allocCostEUR += extraBuyKwh * (_bufPriceKwhBySlot[t3] + netUsageChargeCostKWH);
                    }

                    if (exportKwh > EPS && _bufHasSellPriceBySlot[t3])
                    {
                        // Only exports in slots with a known sell price enter the per-timestamp
                        // map and the revenue.
                        _sellKwhByHour[slS.TimestampUtc] = exportKwh;
                        dischargeEnergyKWH += exportKwh;
                        dischargeRevenueEUR += exportKwh * (_bufSellPriceKwhBySlot[t3] - netUsageDischargeCostKWH);
                    }
                    // Grid energy required by the final simulation is priced at buy price plus
                    // fee, and export revenue is subtracted net of the discharge fee.
                    if (energyRequired > EPS && _bufHasPriceBySlot[t3])
                    {
                        costAfterOpt += energyRequired * (_bufPriceKwhBySlot[t3] + netUsageChargeCostKWH);
                    }
                    if (exportKwh > EPS && _bufHasSellPriceBySlot[t3])
                    {
                        costAfterOpt -= exportKwh * (_bufSellPriceKwhBySlot[t3] - netUsageDischargeCostKWH);
                    }
                }

                if (AllocEnergyKWH != null) AllocEnergyKWH.Value = (DoubleN)allocEnergyKWH;
                if (AllocCostEUR != null) AllocCostEUR.Value = (DoubleN)allocCostEUR;
                if (DischargeEnergyKWH != null) DischargeEnergyKWH.Value = (DoubleN)dischargeEnergyKWH;
                if (DischargeRevenueEUR != null) DischargeRevenueEUR.Value = (DoubleN)dischargeRevenueEUR;
                if (CostAfterOpt != null) CostAfterOpt.Value = (DoubleN)costAfterOpt;

                // ---------------- grid power per slot ----------------
                if (GridPowerKW != null && GridPowerKW.Length > 0)
                {
                    double powerScale = 1.0;
                    if (!string.IsNullOrEmpty(Name) && Name.EndsWith("/1000")) powerScale = 1000.0;
                    int outIdx = 0;
                    for (int k = 0; k < _slots.Length; k++)
                    {
                        if (outIdx >= GridPowerKW.Length) break;
                        SlotInfo sl = _slots[k];
                        if (k >= slotCount)
                        {
                            GridPowerKW[outIdx].Value = (DoubleN)NullReasons.NoData;
                            outIdx++;
                        }
                        else if (!sl.Price.HasValue)
                        {
                            GridPowerKW[outIdx].Value = (DoubleN)NullReasons.NoData;
                            outIdx++;
                        }
                        else
                        {
                            double storagePowerKW = sl.SlotEnergyKwh / SlotHours(k);
                            double dem = sl.Demand.GetValueOrDefault();
                            double fc = sl.Forecast.GetValueOrDefault();
                            double gridKW = (SlotHours(k) > EPS ? (dem - fc) / SlotHours(k) : 0.0) + storagePowerKW;
                            GridPowerKW[outIdx].Value = (DoubleN)Math.Round(Clean(gridKW * powerScale), 3);
                            outIdx++;
                        }
                    }
                }

                // ---------------- control flags for the current slot ----------------
                if (_slots != null && _slots.Length > 0)
                {
                    // The flags are decided for slot index 0 only.
                    int nowIdx = 0;
                    double nowBuyPriceKwh = _bufHasPriceBySlot != null && _bufPriceKwhBySlot != null && nowIdx < _bufHasPriceBySlot.Length && _bufHasPriceBySlot[nowIdx]
                        ? _bufPriceKwhBySlot[nowIdx] : double.NaN;
                    double nowSellPriceKwh = _bufHasSellPriceBySlot != null && _bufSellPriceKwhBySlot != null && nowIdx < _bufHasSellPriceBySlot.Length && _bufHasSellPriceBySlot[nowIdx]
                        ? _bufSellPriceKwhBySlot[nowIdx] : double.NaN;
                    // The raw price limit becomes euros per kWh; with no limit, double.MaxValue
                    // lets every price pass.
                    double maxBuyPriceKwh = PriceLimitRAW != null && PriceLimitRAW.Value.HasValue
                        ? PriceLimitRAW.Value.Value / _pricePerkWhFactor
                        : double.MaxValue;
                    double minFutureBuyPriceKwh = GetMinFutureImportPriceWithCapacity(nowIdx, slotCount, _bufPriceKwhBySlot, _bufHasPriceBySlot, _bufGridCapBySlot, maxBuyPriceKwh, 1e-9);
                    double netChargeKwh = GetNetUsageChargeCostEurPerKwh();
                    double netDischargeKwh = GetNetUsageDischargeCostEurPerKwh();
                    double storageUseKwh = GetStorageUsageCostEurPerKwh();
                    // The stored average here comes only from the two port values and is 0 when
                    // either is missing or the energy is not above EPS, unlike the fallback used
                    // earlier in the cycle.
                    double storedAvgPriceKwh = 0.0;
                    if (CurCostInStorageEUR != null && CurCostInStorageEUR.Value.HasValue &&
                        CurEnergyInStorageKWH != null && CurEnergyInStorageKWH.Value.HasValue &&
                        CurEnergyInStorageKWH.Value.Value > EPS)
                    {
                        storedAvgPriceKwh = CurCostInStorageEUR.Value.Value / CurEnergyInStorageKWH.Value.Value;
                    }

                    // Buying now requires a known price within the limit that is not above the
                    // cheapest later import slot with capacity.
                    bool buyNowCheap = !double.IsNaN(nowBuyPriceKwh) && nowBuyPriceKwh <= maxBuyPriceKwh + EPS_PRICE && nowBuyPriceKwh <= minFutureBuyPriceKwh + EPS_PRICE;
                    planner.GetMaxSellPriceFrom(0);
                    // Selling now requires sellable energy in slot 0 and a known price whose net
                    // value beats either the stored cost plus usage, or a later rebuy including
                    // both fees and two usage charges. For example, 0.40 − 0.03 = 0.37 beats 0.25
                    // + 0.02.
                    bool sellNowProfitable = planner.SellableKwh(0, curEnergyInStorageKWH, nowSellPriceKwh, out _, out _, out _) > EPS
                        && !double.IsNaN(nowSellPriceKwh)
                        && (nowSellPriceKwh - netDischargeKwh > storedAvgPriceKwh + storageUseKwh + EPS_PRICE
                            || nowSellPriceKwh > minFutureBuyPriceKwh + netChargeKwh + netDischargeKwh + storageUseKwh + storageUseKwh + EPS_PRICE);

                    bool useGrid2Storage = buyNowCheap;
                    bool useStorage2Grid = sellNowProfitable;
                    // When both are true, the larger margin wins and a tie favors selling. For
                    // example, a sell margin of 0.10 against a buy margin of 0.05 turns grid
                    // charging off.
                    if (useGrid2Storage && useStorage2Grid)
                    {
                        double sellMargin = nowSellPriceKwh - netDischargeKwh - (storedAvgPriceKwh + storageUseKwh);
                        double buyMargin = minFutureBuyPriceKwh - nowBuyPriceKwh - (netChargeKwh + storageUseKwh);
                        if (sellMargin >= buyMargin) useGrid2Storage = false;
                        else useStorage2Grid = false;
                    }
                    // A boolean flag is written as the port's Max value for on and its Min value
                    // for off.
                    if (UseGrid2Storage != null)
                        UseGrid2Storage.Value = (DoubleN)(useGrid2Storage ? UseGrid2Storage.Max : UseGrid2Storage.Min);
                    if (UseStorage2Grid != null)
                        UseStorage2Grid.Value = (DoubleN)(useStorage2Grid ? UseStorage2Grid.Max : UseStorage2Grid.Min);

                    double nowSellNetKwh = !double.IsNaN(nowSellPriceKwh) ? nowSellPriceKwh - netDischargeKwh : double.NaN;
                    bool exportNowPays = !double.IsNaN(nowSellNetKwh) && nowSellNetKwh > EPS_PRICE;

                    // futureSellNet is the best later raw sell price from FutureBestNext,
                    // converted to euros and net of the fee. Storing for a sale is worth that
                    // times eta minus two usage charges; for example, 0.20 × 0.96 − 0.04 = 0.152.
                    double futureSellNetKwh = 0.0;
                    if (futureBestPriceRaw != null && nowIdx + 1 < futureBestPriceRaw.Length)
                    {
                        double futureRaw = FutureBestNext(futureBestPriceRaw, nowIdx);
                        if (futureRaw > 0.0)
                        {
                            futureSellNetKwh = PriceRawToEurPerKwh(futureRaw) - netDischargeKwh;
                            if (futureSellNetKwh < 0.0) futureSellNetKwh = 0.0;
                        }
                    }
                    double storeForSellValue = futureSellNetKwh > EPS_PRICE ? futureSellNetKwh * etaStorage - 2.0 * storageUseKwh : 0.0;
                    if (storeForSellValue < 0.0) storeForSellValue = 0.0;

                    double futureBuyCostKwh = 0.0;
                    if (futureMaxGridBuyPriceKwh != null && nowIdx + 1 < futureMaxGridBuyPriceKwh.Length)
                    {
                        double futureMax = futureMaxGridBuyPriceKwh[nowIdx + 1];
                        if (!double.IsNegativeInfinity(futureMax)) futureBuyCostKwh = futureMax + netChargeKwh;
                    }
                    // Storing for demand is worth the highest later buy cost, fee included, times
                    // eta minus one usage charge. For example, (0.30 + 0.05) × 0.96 − 0.02 =
                    // 0.316.
                    double storeForDemandValue = futureBuyCostKwh > EPS_PRICE ? futureBuyCostKwh * etaStorage - storageUseKwh : 0.0;
                    if (storeForDemandValue < 0.0) storeForDemandValue = 0.0;

                    double storeValue = Math.Max(storeForDemandValue, storeForSellValue);
                    bool storeWorth = storeValue > EPS_PRICE;
                    bool usePvPlus2Storage = false;
                    bool usePvPlus2Grid = false;
                    // PV surplus goes to storage when storing pays and either export does not pay
                    // or storing beats export by at least 0.0005. Otherwise it is exported if
                    // export pays, and if neither holds both flags stay off.
                    if (storeWorth && (!exportNowPays || storeValue >= nowSellNetKwh + 0.0005))
                        usePvPlus2Storage = true;
                    else if (exportNowPays)
                        usePvPlus2Grid = true;

                    // At 90 percent of maximum or more at the start, and with a non-negative net
                    // export value, PV surplus is sent to the grid instead. For example, a maximum
                    // of 12 gives the threshold 10.8.
                    if (startEnergyInStorageKWH >= maxEnergyInStorageKWH * 0.9 && !double.IsNaN(nowSellNetKwh) && nowSellNetKwh >= -1e-12)
                    {
                        usePvPlus2Storage = false;
                        usePvPlus2Grid = true;
                    }

                    // Storage feeds demand when buying is not allowed now, when stored energy plus
                    // usage costs no more than grid energy, or when the storage sits more than
                    // 0.05 above the level that leaves room for coming PV. For example, max 12 and
                    // a PV need of 4 give a ceiling of 8, so a start of 9 discharges.
                    bool buyAllowed = !double.IsNaN(nowBuyPriceKwh) && nowBuyPriceKwh <= maxBuyPriceKwh + EPS_PRICE;
                    bool useStorage2Demand = false;
                    if (buyAllowed)
                    {
                        double gridCostKwh = nowBuyPriceKwh + netChargeKwh;
                        if (storedAvgPriceKwh + storageUseKwh <= gridCostKwh + EPS_PRICE)
                        {
                            useStorage2Demand = true;
                        }
                        else
                        {
                            double pvCeiling = maxEnergyInStorageKWH - pvHeadroomNeedStored[0];
                            if (pvHeadroomNeedStored[0] > EPS && startEnergyInStorageKWH > pvCeiling + 0.05)
                                useStorage2Demand = true;
                        }
                    }
                    else
                    {
                        useStorage2Demand = true;
                    }

                    if (UsePVPlus2Storage != null)
                        UsePVPlus2Storage.Value = (DoubleN)(usePvPlus2Storage ? UsePVPlus2Storage.Max : UsePVPlus2Storage.Min);
                    if (UsePVPlus2Grid != null)
                        UsePVPlus2Grid.Value = (DoubleN)(usePvPlus2Grid ? UsePVPlus2Grid.Max : UsePVPlus2Grid.Min);
                    if (UseStorage2Demand != null)
                        UseStorage2Demand.Value = (DoubleN)(useStorage2Demand ? UseStorage2Demand.Max : UseStorage2Demand.Min);
                }

                if (AllocEnergyKWH != null) AllocEnergyKWH.Value = (DoubleN)allocEnergyKWH;
                if (AllocCostEUR != null) AllocCostEUR.Value = (DoubleN)allocCostEUR;
                // Failed energy is rounded to 3 decimals. FirstFailHour gets the failing slot
                // index only when failure exceeds EPS, and otherwise NotApplicable.
                if (FailedEnergyKWH != null) FailedEnergyKWH.Value = (DoubleN)Math.Round(failedEnergyKWH, 3);
                if (failedEnergyKWH > EPS && failedIdx >= 0)
                {
                    if (FirstFailHour != null) FirstFailHour.Value = (DoubleN)failedIdx;
                }
                else if (FirstFailHour != null)
                {
                    FirstFailHour.Value = (DoubleN)NullReasons.NotApplicable;
                }
                // Required energy per slot is turned into power. For example, 3 kWh over 0.25 h
                // gives 12 kW.
                PowerRequiredKW.Value = (DoubleN)Math.Round(powerRequiredKWH / _slotIntervalHours, 3);
                if (DischargeEnergyKWH != null) DischargeEnergyKWH.Value = (DoubleN)dischargeEnergyKWH;
                if (DischargeRevenueEUR != null) DischargeRevenueEUR.Value = (DoubleN)dischargeRevenueEUR;

                // ---------------- new storage value (energy and cost) ----------------
                if (NewAveragePriceRAW != null && NewCostInStorageEUR != null && NewEnergyInStorageKWH != null)
                {
                    double newEnergyKWH = curEnergyInStorageKWH;
                    if (socSim != null && slotCount > 0 && slotCount <= socSim.Length) newEnergyKWH = socSim[slotCount - 1];
                    if (NewEnergyInStorageKWH != null) NewEnergyInStorageKWH.Value = (DoubleN)newEnergyKWH;

                    double socKWH = Clean(curEnergyInStorageKWH);
                    double trackedKWH = socKWH;
                    double trackedCostEUR = CurCostInStorageEUR != null
                        ? CurCostInStorageEUR.Value.Value
                        : storageAvgPriceEurPerKwh * curEnergyInStorageKWH;
                    // Negative tracked energy or cost is floored to 0 before the replay starts.
                    if (trackedKWH <= 1e-9 || trackedCostEUR < 0.0)
                    {
                        trackedKWH = Math.Max(0.0, trackedKWH);
                        trackedCostEUR = Math.Max(0.0, trackedCostEUR);
                    }
                    double minKWH = minEnergyInStorageKWH;
                    double maxKWH = maxEnergyInStorageKWH;
                    double priceLimitKwh = PriceRawToEurPerKwh(priceLimitRAW);

                    for (int k = 0; k < slotCount; k++)
                    {
                        SlotInfo sl = _slots[k];
                        double fc = sl.Forecast.GetValueOrDefault();
                        double dem = sl.Demand.GetValueOrDefault();
                        double minFutureKwh = GetMinFutureImportPriceWithCapacity(k, slotCount, _bufPriceKwhBySlot, _bufHasPriceBySlot, _bufGridCapBySlot, priceLimitKwh, 1e-9);
                        double pvCeiling = maxKWH - pvHeadroomNeedStored[k];
                        // Grid charge counts only in slots where the price is within the limit and
                        // not above the cheapest later import. It is also blocked before the first
                        // PV slot while the tracked energy is more than 0.2 above the PV ceiling.
                        bool gridChargeAllowed =
                            !(pvHeadroomNeedStored[k] > EPS && trackedKWH > pvCeiling + 0.2 && firstPvSurplusSlot >= 0 && k < firstPvSurplusSlot)
                            && _bufHasPriceBySlot[k]
                            && _bufPriceKwhBySlot[k] <= priceLimitKwh + EPS_PRICE
                            && _bufPriceKwhBySlot[k] <= minFutureKwh + EPS_PRICE;

                        double gridChargeKWH = Math.Max(0.0, _bufExtraBuyPlan[k]);
                        if (!gridChargeAllowed) gridChargeKWH = 0.0;
                        double sellKWH = Math.Max(0.0, _bufSellPlan[k]);
                        double slotPower = k >= 0 && k < _bufPowerSim.Length ? _bufPowerSim[k] : 0.0;
                        double chargeKWH = Math.Max(0.0, slotPower);
                        double pvSurplus = fc - Math.Min(fc, dem);
                        double maxChargeKWH = storageChargeLimitKW * SlotHours(k);
                        double maxDischargeKWH = storageDischargeLimitKW * SlotHours(k);
                        double maxSellKWH = Math.Min(planner.GridExportCapKwh(k), maxDischargeKWH);

                        double pvChargeKWH = 0.0;
                        if (chargeKWH > EPS)
                        {
                            // Charging beyond the grid share is counted as PV, limited by the
                            // slot's PV surplus, the room left and the charge cap.
                            double nonGridCharge = Math.Max(0.0, chargeKWH - gridChargeKWH);
                            double room = Math.Max(0.0, maxKWH - socKWH);
                            pvChargeKWH = Math.Min(nonGridCharge, Math.Min(pvSurplus, room));
                            if (pvChargeKWH > maxChargeKWH + 1e-9) pvChargeKWH = maxChargeKWH;
                            if (pvChargeKWH > EPS)
                            {
                                socKWH = Clean(socKWH + pvChargeKWH);
                                trackedKWH += pvChargeKWH;
                            }
                        }

                        double roomLeft = Math.Max(0.0, maxKWH - socKWH);
                        double chargeLeft = Math.Max(0.0, maxChargeKWH - pvChargeKWH);
                        // Grid charge is limited by what room and charge power remain after the PV
                        // charge in the same slot.
                        if (gridChargeKWH > roomLeft + 1e-9) gridChargeKWH = roomLeft;
                        if (gridChargeKWH > chargeLeft + 1e-9) gridChargeKWH = chargeLeft;

                        double displaceKWH = k >= 0 && k < _bufDemandDisplaceSim.Length ? Math.Max(0.0, _bufDemandDisplaceSim[k]) : 0.0;
                        if (displaceKWH > EPS)
                        {
                            double usable = Math.Max(0.0, socKWH - minKWH);
                            if (displaceKWH > usable + 1e-9) displaceKWH = usable;
                            if (displaceKWH > maxDischargeKWH + 1e-9) displaceKWH = maxDischargeKWH;
                            socKWH = Clean(socKWH - displaceKWH);
                            if (trackedKWH > 1e-9 && trackedCostEUR > 0.0)
                            {
                                // Energy leaves at the current average cost. For example, 10 kWh
                                // costing 3 EUR less 2 kWh displaced leaves 8 kWh at 2.4 EUR,
                                // still 0.30 per kWh.
                                double avgCost = trackedCostEUR / trackedKWH;
                                double taken = Math.Min(trackedKWH, displaceKWH);
                                trackedKWH -= taken;
                                trackedCostEUR -= taken * avgCost;
                                if (trackedKWH < 1e-9)
                                {
                                    trackedKWH = 0.0;
                                    trackedCostEUR = 0.0;
                                }
                            }
                            else
                            {
                                trackedKWH = Math.Max(0.0, trackedKWH - displaceKWH);
                                if (trackedKWH < 1e-9)
                                {
                                    trackedKWH = 0.0;
                                    trackedCostEUR = 0.0;
                                }
                            }
                        }

                        if (gridChargeKWH > EPS)
                        {
                            socKWH = Clean(socKWH + gridChargeKWH);
                            trackedKWH += gridChargeKWH;
                            trackedCostEUR += gridChargeKWH * _bufPriceKwhBySlot[k];
                        }

                        if (sellKWH > EPS)
                        {
                            // A sell is limited by the export and discharge cap and by the energy
                            // above the minimum at this point of the replay.
                            if (sellKWH > maxSellKWH + EPS) sellKWH = maxSellKWH;
                            double usable = Math.Max(0.0, socKWH - minKWH);
                            if (sellKWH > usable + EPS) sellKWH = usable;
                            if (sellKWH > EPS)
                            {
                                socKWH = Clean(socKWH - sellKWH);
                                if (trackedKWH > 1e-9 && trackedCostEUR > 0.0)
                                {
                                    double avgCost = trackedCostEUR / trackedKWH;
                                    double taken = Math.Min(trackedKWH, sellKWH);
                                    trackedKWH -= taken;
                                    trackedCostEUR -= taken * avgCost;
                                    if (trackedKWH < 1e-9)
                                    {
                                        trackedKWH = 0.0;
                                        trackedCostEUR = 0.0;
                                    }
                                }
                                else
                                {
                                    trackedKWH = Math.Max(0.0, trackedKWH - sellKWH);
                                    if (trackedKWH < 1e-9)
                                    {
                                        trackedKWH = 0.0;
                                        trackedCostEUR = 0.0;
                                    }
                                }
                            }
                        }

                        // After each slot the replayed level is clamped to [min, max] beyond EPS,
                        // and tracked energy and cost are floored to 0.
                        if (socKWH < minKWH - EPS) socKWH = minKWH;
                        if (socKWH > maxKWH + EPS) socKWH = maxKWH;
                        if (trackedKWH < 0.0) trackedKWH = 0.0;
                        if (trackedCostEUR < 0.0) trackedCostEUR = 0.0;
                    }

                    if (NewCostInStorageEUR != null) NewCostInStorageEUR.Value = (DoubleN)Math.Round(trackedCostEUR, 3);
                    if (NewAveragePriceRAW != null)
                    {
                        // The new average raw price is the replayed cost over the simulated new
                        // energy, times the raw factor; for example, 2.4/8 = 0.30 × factor. It is
                        // 0 when the energy is not above 1e-9.
                        NewAveragePriceRAW.Value = NewEnergyInStorageKWH.Value > (DoubleN)1e-09
                            ? NewCostInStorageEUR.Value / NewEnergyInStorageKWH.Value * (DoubleN)_pricePerkWhFactor
                            : (DoubleN)0d;
                    }
                }

                // Slot 0 plan values are recorded only for a full-length slot 0, since
                // _usePartialSlot0 is still set here during a partial cycle and is cleared only in
                // the finally block.
                if (!_usePartialSlot0 && _slots != null && _slots.Length > 0)
                {
                    _lastPlanSlot0SocStartKwh = startEnergyInStorageKWH;
                    _lastPlanSlot0SlotEnergyKwh = _slots[0].SlotEnergyKwh;
                    _lastPlanSlot0StartUtc = _slotsStartUtc;
                    _lastPlanSlotIntervalMinutes = _slotIntervalMinutes;
                }
            }
            finally
            {
                // Slot 0 demand and forecast get their unscaled values back. The partial-slot
                // flags and time are cleared, so the next cycle plans a full slot unless they are
                // set again. Exiting the monitor comes last, after all shared state is reset.
                if (_scaledSlot0Inputs && _slots != null && _slots.Length > 0)
                {
                    _slots[0].Demand = _origDemand0;
                    _slots[0].Forecast = _origForecast0;
                }
                _scaledSlot0Inputs = false;
                _origDemand0 = null;
                _origForecast0 = null;
                _usePartialSlot0 = false;
                _partialSlot0NowUtc = DateTime.MinValue;
                PortMonitorExit();
            }
        }
    }
}
