/*
 * Holds the optimizer port's state: port connectors, reusable per-slot work buffers, timers,
 * version counters and slot-timing defaults. Its one method, BuildPrePvHeadroomSellPlan, plans
 * sales from storage ahead of the first PV-surplus slot. It picks slots before that point that
 * have a sell price above the discharge cost and orders them with _candComparison. It then walks
 * them while a simulated SOC falls, giving each slot an amount capped by discharge and export
 * power, a SOC floor and a shared spill budget. Results go into the caller's headroomSellSlots and
 * headroomSellCap arrays.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public partial class PowerOptimizerPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    {
        private const double EPS = 1e-06;
        private const double EPS_PRICE = 1e-12;

        private double? _lastPlanSlot0SocStartKwh;
        private double? _lastPlanSlot0SlotEnergyKwh;
        private int _lastPlanSlotIntervalMinutes;
        private volatile bool _usePartialSlot0;
        private double _partialSlot0CurSocKwh;
        private bool _scaledSlot0Inputs;
        private double? _origDemand0;
        private double? _origForecast0;
        private SlotInfo[] _slots;
        private DateTime _slotsStartUtc;
        private double[] _bufPriceKwhBySlot;
        private double[] _bufPriceRawBySlot;
        private bool[] _bufHasPriceBySlot;
        private double[] _bufSellPriceKwhBySlot;
        private double[] _bufSellPriceRawBySlot;
        private bool[] _bufHasSellPriceBySlot;
        private double[] _bufReserveEnd;
        private double[] _bufFutureBestPriceRaw;
        private double[] _bufReplacementPriceKwhBySlot;
        private double[] _bufMinReplacementPriceFrom;
        private double[] _bufTmpDischargeValueKwh;
        private double[] _bufFutureMaxDischargeValueKwh;
        private double[] _bufTmpDemandValueKwh;
        private double[] _bufFutureMaxDemandValueKwh;
        private double[] _bufGridCapBySlot;
        private double[] _bufRemainingChargeCap;
        private double[] _bufSocAfterBase;
        private double[] _bufZero;
        private double[] _bufExtraBuyPlan;
        private double[] _bufSellPlan;
        private double[] _bufSocSim;
        private double[] _bufReqSim;
        private double[] _bufPowerSim;
        private double[] _bufSellAppliedSim;
        private double[] _bufDemandDisplaceSim;
        private double[] _bufPvChargeSim;
        private double[] _bufPvExportSim;
        private double[] _bufMinMarginFrom;
        private double[] _bufSocWork;
        private double[] _bufExtraBuyClamp;
        private double[] _bufReserveStart;
        private int[] _bufIdxWork;
        private double[] _bufSellClamp;
        private double? _lastEnergyInStorageKWH;
        private double[] _bufPvHeadroomNeedStored;
        private double[] _bufDemandCumBeforePv;
        private bool[] _bufHeadroomSellSlots;
        private double[] _bufHeadroomSellCap;
        private double[] _bufHeadroomSellCapInit;
        private double[] _bufFinalPrePvSellPlan;
        private double[] _bufExecutedPreSellBySlot;
        private double[] _bufFutureMaxGridBuyPriceKwh;
        private double[] _bufFutureMaxGridSellValueKwh;
        private double[] _bufCapLeftForStorageBySlot;
        private int[] _bufCandSlotDiag;
        private double[] _bufCandPriceDiag;
        private double[] _bufCandCapDiag;
        private int[] _bufOrderedByBuyPrice;
        private double[] _bufExtraBuyBackup;
        private double[] _bufSellBackup;
        private double[] _bufPvChargeCapFrom;
        private int[] _bufSlotsAsc;
        private int[] _bufArbSellSlots;
        private int[] _bufSellCandidates;
        private int[] _bufPostBuyCandidates;
        private int[] _bufBuyCandidates;
        private double[] _bufPostBuyWork;

        private PortConnector TTForecasts;
        private PortConnector TTDemands;
        private PortConnector StatusForecasts;
        private PortConnector StatusDemands;
        private PortConnector StatusPrices;
        public PortConnector GridImportLimitKW;
        public PortConnector PriceLimitRAW;
        public PortConnector CurEnergyInStorageKWH;
        public PortConnector PlusDemandPerHourKWH;
        public PortConnector NetUsageChargeCostCENTKW;
        public PortConnector NetUsageDischargeCostCENTKW;
        public PortConnector MinEnergyInStorageKWH;
        public PortConnector GridExportLimitKW;
        public PortConnector MaxEnergyInStorageKWH;
        public PortConnector StorageChargeLimitKW;
        public PortConnector StorageDischargeLimitKW;
        public PortConnector StorageUsageCostCENTKW;
        public PortConnector StorageEfficiency;
        public PortConnector FixedImportPriceCENTKW;
        public PortConnector FixedExportPriceCENTKW;
        public PortConnector PowerRequiredKW;
        public PortConnector AllocCostEUR;
        public PortConnector AllocEnergyKWH;
        public PortConnector FailedEnergyKWH;
        public PortConnector FirstFailHour;
        public PortConnector NewEnergyInStorageKWH;
        public PortConnector CostBeforeOpt;
        public PortConnector CostAfterOpt;
        public PortConnector CostWithoutStorage;
        public PortConnector UseGrid2Storage;
        public PortConnector UseStorage2Grid;
        public PortConnector UsePVPlus2Storage;
        public PortConnector UsePVPlus2Grid;
        public PortConnector UseStorage2Demand;
        public PortConnector TotalForecastKWH;
        public PortConnector TotalDemandKWH;
        public PortConnector NewCostInStorageEUR;
        public PortConnector CurCostInStorageEUR;
        public PortConnector NewAveragePriceRAW;
        public PortConnector DischargeRevenueEUR;
        public PortConnector DischargeEnergyKWH;
        private PortConnector HighPowerGridImportLimitKW;
        private PortConnector HighPowerTTActive;
        private PortConnector HighPowerWinterTTLinks;
        private PortConnector HighPowerSummerTTLinks;
        private PortConnector HighPowerSpringTTLinks;
        private PortConnector HighPowerAutumnTTLinks;
        private PortConnector ENTSOEPricesLink;

        private TimetableWatcher _forecastsWatcher;
        private TimetableWatcher _demandsWatcher;
        private IPricePublisher _pricePublisher;
        private Timer _reprocessTimer;
        private Timer _optimizerTimer;
        private volatile bool _disposed;
        private long _dirtyVersion;
        private long _lastProcessedVersion;
        private long _optDirtyVersion;
        private long _lastOptimizedVersion;

        private DateTime _lastPlanSlot0StartUtc = DateTime.MinValue;
        private DateTime _lastSocDeviationReoptUtc = DateTime.MinValue;
        private DateTime _partialSlot0NowUtc = DateTime.MinValue;
        private readonly Dictionary<DateTime, double> _sellKwhByHour = new Dictionary<DateTime, double>();
        private DateTime _lastEnergyInStorageTime = DateTime.MinValue;
        /// <summary>
        /// These lists are reused rather than reallocated; BuildPrePvHeadroomSellPlan clears
        /// _bufCandList at the start of each call, so its contents only last until the next call.
        /// </summary>
        private readonly List<int> _bufIndexList = new List<int>(64);
        private readonly List<CandItem> _bufCandList = new List<CandItem>(64);
        private readonly List<Schedule> _bufPriceSchedulesList = new List<Schedule>(48);
        private PortConnector[] GridPowerKW = Array.Empty<PortConnector>();
        /// <summary>
        /// Defaults describe hourly slots, with 1.0 hour, 60 minutes and 3600 seconds all matching.
        /// </summary>
        private double _slotIntervalHours = 1.0;
        private double _remainingHours0 = 1.0;
        private int _slotIntervalMinutes = 60;
        private int _slotIntervalSeconds = 3600;
        private int _pricePerkWhFactor = 1000;
        /// <summary>
        /// Starts with an empty schedule array so the field is non-null from construction.
        /// </summary>
        private EntsoEPriceScheduleChangedEventArgs _ptt = new EntsoEPriceScheduleChangedEventArgs(0, 60, Array.Empty<Schedule>());
        private byte _versionNumber = 1;

        public PowerOptimizerPortMfc(FunctionBlockMfc fb, ushort iFBAddress) : base(fb, iFBAddress, PortTypes.PowerOptimizer)
        {
            Init();
        }

        /// <summary>
        /// Because of Conditional("DEBUG"), calls to this method and the evaluation of their
        /// arguments are dropped from builds without DEBUG defined.
        /// </summary>
        [Conditional("DEBUG")]
        private void TraceDbg(string tag, string msg)
        {
        }

        #region "POWEROPT_PRE_PVHEADROOM_SELLPLAN"
        /// <summary>
        /// Marks up to one planned sale per slot, in kWh on the storage side, and spends at most
        /// spillBudgetStorageSide across all slots. demandCumBeforePv, hasSellPriceBySlot and
        /// sellPriceKwhBySlot are read per slot index.
        /// </summary>
        private void BuildPrePvHeadroomSellPlan(
            int slotCount,
            int firstPvSurplusSlot,
            double socStartKwhForPlan,
            double minSoc,
            double storageDischargeLimitKW,
            double gridExportLimitKW,
            double netUsageDischargeCostKWH,
            double[] demandCumBeforePv,
            bool[] hasSellPriceBySlot,
            double[] sellPriceKwhBySlot,
            double[] headroomSellCap,
            bool[] headroomSellSlots,
            double spillBudgetStorageSide)
        {
            // Returns before the reset below, so the output arrays keep whatever they held before.
            if (headroomSellSlots == null || headroomSellCap == null) return;
            // A zero or negative budget also leaves the output arrays untouched.
            if (spillBudgetStorageSide <= 0.0) return;
            // Clears exactly slotCount entries, so both output arrays must be at least that long.
            for (int s = 0; s < slotCount; s++){headroomSellSlots[s] = false;headroomSellCap[s] = 0.0;}
            // A firstPvSurplusSlot of zero or less means no PV boundary, and the whole horizon is
            // searched. Example: 5 gives slots 0 to 4, and -1 with 24 slots gives 0 to 23.
            int preEnd = (firstPvSurplusSlot > 0) ? firstPvSurplusSlot : slotCount;
            // Kandidaten sammeln
            _bufCandList.Clear();
            for (int s = 0; s < preEnd; s++)
            {
                // The last slot of the horizon is never a candidate.
                if (s == slotCount - 1) continue;
                if (!hasSellPriceBySlot[s]) continue;
                // Sale value net of the discharge cost, for example 0.20 - 0.05 = 0.15 per kWh.
                // Anything not above 1e-9 is not worth selling.
                double net = sellPriceKwhBySlot[s] - netUsageDischargeCostKWH;
                if (net <= 1e-9) continue;
                _bufCandList.Add(new CandItem { Idx = s, SellValue = net });
            }
            // Candidates get budget in the order set by _candComparison, so it decides which slots
            // win when the budget runs short.
            _bufCandList.Sort(_candComparison);
            double simSoc = socStartKwhForPlan;           // vorübergehender SOC
            double remaining = spillBudgetStorageSide;    // Überlaufbudget
            for (int ci = 0; ci < _bufCandList.Count && remaining > 0.0; ci++)
            {
                int s = _bufCandList[ci].Idx;
                // SlotHours results of zero or less are treated as one hour.
                double h = SlotHours(s); if (h <= 0.0) h = 1.0;
                // Energy the storage can release in this slot, in kWh.
                double bOne = storageDischargeLimitKW * h;
                // With a positive export limit, export energy also caps the sale. Example: 5 kW
                // discharge, 3 kW export, 0.25 h gives min(1.25, 0.75) = 0.75 kWh.
                double bHw = gridExportLimitKW > 0.0 ? gridExportLimitKW * h : bOne;
                bHw = Math.Min(bOne, bHw);
                // The SOC must not be sold below this floor.
                double bLimit = minSoc;
                // The floor is raised only when a real PV boundary exists (firstPvSurplusSlot >
                // 0). It then uses demandCumBeforePv[0] for every such slot, not the value at s.
                if (s < firstPvSurplusSlot && demandCumBeforePv != null && demandCumBeforePv.Length > 0)
                {
                    // Example: minSoc 2 kWh and 3 kWh demand before PV give a floor of 5 kWh.
                    double bPvDisplace = minSoc + demandCumBeforePv[0];
                    if (bPvDisplace > bLimit) bLimit = bPvDisplace;
                }
                // A simulated SOC already below the floor gives zero.
                double need = simSoc - bLimit;
                if (need < 0.0) need = 0.0;
                // The result is the smallest of SOC above the floor, power-limited energy and
                // remaining budget. Example: SOC 9, floor 5, power cap 0.75, budget 2 gives 0.75
                // kWh.
                double take = need;
                if (take > bHw) take = bHw;
                if (take > remaining) take = remaining;
                // Amounts of 0.05 kWh or less are skipped and spend none of the budget or
                // simulated SOC.
                if (take <= 0.05) continue; // Plan-Verkauf im Vorlauf unnötig/unmöglich
                headroomSellSlots[s] = true;
                headroomSellCap[s] = take;
                // Both values drop so that later candidates see the reduced budget and the lower
                // SOC.
                remaining -= take;
                simSoc -= take;
            }
        }
        #endregion
    }
}
