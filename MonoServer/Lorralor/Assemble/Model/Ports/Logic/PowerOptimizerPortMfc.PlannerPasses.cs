/*
 * Replays storage plans slot by slot for the sell-arbitrage planner, using forecast PV, demand,
 * import and sell prices, grid caps and reserve levels read from the shared `sg` state.
 * SimulateFromInto is the full model: PV serves demand, then storage, then grid, followed by the
 * planned sell and extra grid charge. The SimulateFrom and SimulateAll wrappers write into the
 * shared `sg._bufSocSim`, `sg._bufReqSim` and `sg._bufPowerSim` buffers.
 * AddGridChargeUntilFeasible and ShiftBuysToCheaperEarlierSlots read those buffers straight after
 * their own simulation call, so each new call changes what they see. RepairPlans rewrites
 * `sg._bufExtraBuyPlan` and `sg._bufSellPlan` to fit slot caps and storage. PlanKeepsReserve and
 * GetSocAroundSell are lighter walks that check the `reserveStart` levels or report soc around one
 * sell slot.
 */
using System;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public partial class PowerOptimizerPortMfc : LogicPortBaseMfc,
        global::Lorralor.Assemble.Model.Serializer.ISerializeMfc,
        IDisposable
    {
        private sealed partial class SellArbitragePlanner
        {
            /// <summary>
            /// Starts at startSoc and walks from startSlot to the last slot, writing soc, grid
            /// import and net storage flow for each slot into the given arrays. Slots before
            /// startSlot are not touched. Without allowFail it returns false at the first unmet
            /// demand or soc bound breach, and later slots keep their old values. With allowFail
            /// each breach adds its kWh to failedSim, soc is clamped, and the walk goes on to
            /// return true.
            /// </summary>
            internal bool SimulateFromInto(int startSlot, double startSoc, double[] extraBuy, double[] sell, double[] socSim, double[] reqSim, double[] powerSim, out double failedSim, bool demandFirst = false, bool allowFail = false)
            {
                // Reset so failedSim holds only this run's unmet demand plus soc overshoot beyond
                // minSoc or maxSoc, in kWh.
                failedSim = 0.0;
                double soc = PowerOptimizerPortMfc.Clean(startSoc);
                double maxSoc = maxEnergyInStorageKWH;
                double priceLimitKwh = sg.PriceRawToEurPerKwh(priceLimitRAW);
                for (int i = startSlot; i < slotCount; i++)
                {
                    SlotInfo slotInfo = sg._slots[i];
                    double forecast = slotInfo.Forecast.GetValueOrDefault();
                    double demand = slotInfo.Demand.GetValueOrDefault();
                    // Per-slot energy caps are the kW limits times the slot length in hours. For
                    // example, 5 kW over a 0.25 h slot gives 1.25 kWh.
                    double chargeCap = storageChargeLimitKW * sg.SlotHours(i);
                    double dischargeCap = storageDischargeLimitKW * sg.SlotHours(i);
                    double socCeiling = maxSoc;
                    // If the next slot's sell price, net of netUsageDischargeCostKWH, earns
                    // nothing, this slot's ceiling is lowered to keep room for the next slot's PV
                    // surplus. Example: maxSoc 10, next forecast minus demand 4, interval 0.5 h
                    // gives 2, capped by chargeCap 1.25, so the ceiling becomes 8.75.
                    if (i + 1 < slotCount && sg._bufHasSellPriceBySlot[i + 1] && sg._bufSellPriceKwhBySlot[i + 1] - netUsageDischargeCostKWH <= 1E-09)
                    {
                        double nextForecast = sg._slots[i + 1].Forecast.GetValueOrDefault();
                        double nextDemand = sg._slots[i + 1].Demand.GetValueOrDefault();
                        double nextSurplus = Math.Min(Math.Max(0.0, nextForecast - nextDemand) * sg._slotIntervalHours, chargeCap);
                        if (nextSurplus > EPS)
                        {
                            double reducedCeiling = maxSoc - nextSurplus;
                            // The lowered ceiling never drops below minSoc.
                            if (reducedCeiling < minSoc)
                            {
                                reducedCeiling = minSoc;
                            }
                            socCeiling = reducedCeiling;
                        }
                    }
                    double gridCap = Math.Max(0.0, sg._bufGridCapBySlot[i]);
                    // Used as the reference import price for the grid-charge decision below; the
                    // price limit in EUR/kWh is passed as the bound.
                    double minFutureImportPriceWithCapacity = PowerOptimizerPortMfc.GetMinFutureImportPriceWithCapacity(i, slotCount, sg._bufPriceKwhBySlot, sg._bufHasPriceBySlot, sg._bufGridCapBySlot, priceLimitKwh, 1E-09);
                    double pvHeadroomLimit = maxSoc - pvHeadroomNeedStored[i];
                    // Grid charging is held back before the first PV surplus slot when soc already
                    // sits more than 0.2 kWh above the level that leaves this slot's PV headroom
                    // free. Example: maxSoc 10, headroom need 3, so the limit is 7; soc 7.3
                    // exceeds 7.2 and grid charging is blocked.
                    bool keepPvHeadroom = pvHeadroomNeedStored[i] > EPS && soc > pvHeadroomLimit + 0.2 && firstPvSurplusSlot >= 0 && i < firstPvSurplusSlot;
                    // A slot counts as cheap only when it is priced, at or under the price limit,
                    // and no dearer than the reference future price, each within EPS_PRICE.
                    bool cheapSlot = sg._bufHasPriceBySlot[i] && sg._bufPriceKwhBySlot[i] <= priceLimitKwh + EPS_PRICE && sg._bufPriceKwhBySlot[i] <= minFutureImportPriceWithCapacity + EPS_PRICE;
                    bool allowGridCharge = !keepPvHeadroom && cheapSlot;
                    // Negative plan entries are treated as zero.
                    double extraBuyKwh = Math.Max(0.0, extraBuy[i]);
                    double sellKwh = Math.Max(0.0, sell[i]);
                    double chargeLeft = chargeCap;
                    double dischargeLeft = dischargeCap;
                    // PV covers demand first; the remaining PV is surplus, and the remaining
                    // demand goes on to storage and then grid. Example: forecast 2, demand 3 gives
                    // pvToDemand 2, demandLeft 1 and pvSurplus 0.
                    double pvToDemand = Math.Min(forecast, demand);
                    double demandLeft = demand - pvToDemand;
                    double pvSurplus = forecast - pvToDemand;
                    double pvCharged = 0.0;
                    // PV surplus reaches the battery only when PvSurplusShouldCharge allows it for this slot and soc.
                    // Otherwise the surplus stays uncharged.
                    if (pvSurplus > EPS && PvSurplusShouldCharge(i, soc))
                    {
                        // ApplyCharge updates soc and chargeLeft by reference and returns the
                        // charged amount. Charging is bounded by socCeiling, so the room kept for
                        // next-slot PV also applies here.
                        pvCharged = PowerOptimizerPortMfc.ApplyCharge(ref soc, pvSurplus, ref chargeLeft, socCeiling, etaStorage);
                    }
                    double dischargedForDemand = 0.0;
                    if (demandLeft > EPS)
                    {
                        // Storage serves demand only if the slot price beats the reference future
                        // price plus two storage usage costs, one for charging and one for
                        // discharging; unpriced slots always discharge. Example: future 0.20 and
                        // usage 0.02 give a break-even of 0.24, so 0.30 discharges and 0.22 does
                        // not. A NaN future price becomes negative infinity, so every priced slot
                        // discharges.
                        bool dischargeWorthIt = true;
                        if (sg._bufHasPriceBySlot[i])
                        {
                            double slotPrice = sg._bufPriceKwhBySlot[i];
                            double futurePrice = PowerOptimizerPortMfc.GetMinFutureImportPriceWithCapacity(i, slotCount, sg._bufPriceKwhBySlot, sg._bufHasPriceBySlot, sg._bufGridCapBySlot, sg.PriceRawToEurPerKwh(priceLimitRAW), 1E-09);
                            double breakEvenPrice = (double.IsNaN(futurePrice) ? double.NegativeInfinity : futurePrice) + 2.0 * storageUsageCostKWH;
                            dischargeWorthIt = slotPrice > breakEvenPrice + EPS_PRICE;
                        }
                        if (dischargeWorthIt)
                        {
                            // keepKwh is the floor the discharge must leave, taken from
                            // reserveStart, demandFirst and minSoc. ApplyDischarge lowers soc and
                            // dischargeLeft by reference.
                            double keepKwh = PowerOptimizerPortMfc.KeepForDemandFallback(reserveStart, i, demandFirst, minSoc);
                            double dischargedKwh = PowerOptimizerPortMfc.ApplyDischarge(ref soc, keepKwh, demandLeft, ref dischargeLeft);
                            if (dischargedKwh > EPS)
                            {
                                dischargedForDemand += dischargedKwh;
                                demandLeft -= dischargedKwh;
                            }
                        }
                    }
                    double gridToDemand = 0.0;
                    // The grid covers what demand remains, up to this slot's import cap.
                    if (demandLeft > EPS && gridCap > EPS)
                    {
                        gridToDemand = demandLeft;
                        if (gridToDemand > gridCap)
                        {
                            gridToDemand = gridCap;
                        }
                        demandLeft -= gridToDemand;
                    }
                    // Demand still unmet after PV, storage and grid is a failure. With allowFail
                    // it is counted and the slot continues as if demand were served.
                    if (demandLeft > 1E-09)
                    {
                        failedSim += demandLeft;
                        if (!allowFail)
                        {
                            return false;
                        }
                        demandLeft = 0.0;
                    }
                    double soldKwh = 0.0;
                    if (sellKwh > EPS)
                    {
                        // The sell runs after demand so it only uses what demand left over.
                        // ApplySellAfterDemand adjusts pvCharged, soc and the remaining caps by
                        // reference.
                        soldKwh = sg.ApplySellAfterDemand(i, sellKwh, pvSurplus, ref pvCharged, ref soc, socCeiling, GridExportCapKwh(i), dischargeCap, minSoc, reserveStart, ref dischargedForDemand, ref demandLeft, ref dischargeLeft, ref chargeLeft);
                    }
                    // hiExportVal is what a grid-bought kWh costs including the charge cost;
                    // loExportVal is what exported PV earns net of the discharge cost, floored at
                    // zero. When buying costs more, planned grid charge is netted against PV
                    // surplus already in soc. Example: 0.25 + 0.01 = 0.26 against 0.08 - 0.01 =
                    // 0.07 nets. An unpriced slot gives positive infinity, so netting always runs
                    // there.
                    double hiExportVal = (sg._bufHasPriceBySlot[i] ? (sg._bufPriceKwhBySlot[i] + netUsageChargeCostKWH) : double.PositiveInfinity);
                    double loExportVal = 0.0;
                    if (sg._bufHasSellPriceBySlot[i])
                    {
                        loExportVal = sg._bufSellPriceKwhBySlot[i] - netUsageDischargeCostKWH;
                        if (loExportVal < 0.0)
                        {
                            loExportVal = 0.0;
                        }
                    }
                    if (hiExportVal > loExportVal + EPS_PRICE)
                    {
                        PowerOptimizerPortMfc.NetPvExportAgainstGridCharge(pvSurplus, ref pvCharged, ref extraBuyKwh, ref soc, socCeiling, chargeCap, pvAlreadyAppliedToSoc: true, etaStorage);
                    }
                    // Extra grid charge is dropped when the slot is not cheap or PV headroom must
                    // be kept, and in the last slot.
                    if (!allowGridCharge)
                    {
                        extraBuyKwh = 0.0;
                    }
                    if (i == slotCount - 1)
                    {
                        extraBuyKwh = 0.0;
                    }
                    if (extraBuyKwh > EPS)
                    {
                        // The extra buy is limited by grid capacity left after gridToDemand, by
                        // room under socCeiling and by chargeLeft. Only the amount after
                        // efficiency losses reaches soc; for example 2 kWh at etaStorage 0.9 adds
                        // 1.8.
                        extraBuyKwh = PowerOptimizerPortMfc.ClampGridToStorageExtra(extraBuyKwh, gridCap, gridToDemand, soc, socCeiling, chargeLeft, etaStorage);
                        if (extraBuyKwh > EPS)
                        {
                            soc = PowerOptimizerPortMfc.Clean(soc + extraBuyKwh * etaStorage);
                        }
                    }
                    // The bound checks run after every flow of the slot. A breach adds its
                    // distance from the bound to failedSim.
                    if (soc < minSoc - EPS)
                    {
                        failedSim += minSoc - soc;
                        if (!allowFail)
                        {
                            return false;
                        }
                        soc = minSoc;
                    }
                    if (soc > maxSoc + EPS)
                    {
                        failedSim += soc - maxSoc;
                        if (!allowFail)
                        {
                            return false;
                        }
                        soc = maxSoc;
                    }
                    // reqSim is the grid import for demand plus extra buy. powerSim is the net
                    // storage flow, with charging positive and discharge and sell negative.
                    // Example: pvCharged 1, extra buy 0.5, discharge 0.3 and sold 0.2 give 1.0.
                    socSim[i] = soc;
                    reqSim[i] = PowerOptimizerPortMfc.Clean(gridToDemand + extraBuyKwh);
                    powerSim[i] = PowerOptimizerPortMfc.Clean(pvCharged + extraBuyKwh - dischargedForDemand - soldKwh);
                }
                return true;
            }

            /// <summary>
            /// Runs SimulateFromInto and writes the results into the shared simulation buffers, so each call
            /// overwrites the previous results.
            /// </summary>
            internal bool SimulateFrom(int startSlot, double startSoc, double[] extraBuy, double[] sell, out double failedSim, bool demandFirst = false, bool allowFail = false)
            {
                return SimulateFromInto(startSlot, startSoc, extraBuy, sell, sg._bufSocSim, sg._bufReqSim, sg._bufPowerSim, out failedSim, demandFirst, allowFail);
            }

            /// <summary>
            /// Forwards to SimulateAllInto with the shared simulation buffers, so each call
            /// overwrites the previous results.
            /// </summary>
            internal bool SimulateAll(double[] extraBuy, double[] sell, out double failedSim, out double storageDeficitEnergyKwh, out double peakStorageDeficitKwhPerSlot, out double peakFailedDemandKwhPerSlot, out int firstFailedSlot, bool demandFirst = false, bool allowFail = false)
            {
                return SimulateAllInto(extraBuy, sell, sg._bufSocSim, sg._bufReqSim, sg._bufPowerSim, out failedSim, out storageDeficitEnergyKwh, out peakStorageDeficitKwhPerSlot, out peakFailedDemandKwhPerSlot, out firstFailedSlot, demandFirst, allowFail);
            }

            /// <summary>
            /// Replays from the current storage level and corrects each priced slot's planned extra
            /// buy and sell in `sg._bufExtraBuyPlan` and `sg._bufSellPlan`. Each is clamped to slot
            /// caps and to what storage can take or give, and the chosen amounts are written back.
            /// Returns true if any plan value changed. Unpriced slots are skipped entirely,
            /// including the soc update.
            /// </summary>
            internal bool RepairPlans()
            {
                bool result = false;
                double soc = curEnergyInStorageKWH;
                double priceLimitKwh = sg.PriceRawToEurPerKwh(priceLimitRAW);
                for (int i = 0; i < slotCount; i++)
                {
                    if (!sg._bufHasPriceBySlot[i])
                    {
                        continue;
                    }
                    SlotInfo slotInfo = sg._slots[i];
                    double forecast = slotInfo.Forecast.GetValueOrDefault();
                    double demand = slotInfo.Demand.GetValueOrDefault();
                    // Charge and discharge caps start at the grid import cap and are lowered to
                    // the kW limits times slot hours only when those limits are positive. Example:
                    // gridCap 4 with a 2 kW limit over 1 h gives 2.
                    double gridCap = GridImportCapKwh(i, slotInfo);
                    double chargeCap = gridCap;
                    if (storageChargeLimitKW > 0.0)
                    {
                        double chargeLimit = storageChargeLimitKW * sg.SlotHours(i);
                        if (chargeLimit < chargeCap)
                        {
                            chargeCap = chargeLimit;
                        }
                    }
                    double dischargeCap = gridCap;
                    if (storageDischargeLimitKW > 0.0)
                    {
                        double dischargeLimit = storageDischargeLimitKW * sg.SlotHours(i);
                        if (dischargeLimit < dischargeCap)
                        {
                            dischargeCap = dischargeLimit;
                        }
                    }
                    double sellCap = GridExportCapKwh(i);
                    // Planned values are clamped to the range from zero to their cap; `result`
                    // becomes true if a clamp changed one.
                    PowerOptimizerPortMfc.ClampRangeIfChanged(ref sg._bufExtraBuyPlan[i], 0.0, chargeCap, ref result);
                    PowerOptimizerPortMfc.ClampRangeIfChanged(ref sg._bufSellPlan[i], 0.0, sellCap, ref result);
                    double pvToDemand = forecast;
                    if (pvToDemand > demand)
                    {
                        pvToDemand = demand;
                    }
                    double demandLeft = demand - pvToDemand;
                    if (demandLeft < 0.0)
                    {
                        demandLeft = 0.0;
                    }
                    double pvSurplus = forecast - pvToDemand;
                    if (pvSurplus < 0.0)
                    {
                        pvSurplus = 0.0;
                    }
                    double storageRoom = maxEnergyInStorageKWH - soc;
                    if (storageRoom < 0.0)
                    {
                        storageRoom = 0.0;
                    }
                    double pvCharge = pvSurplus;
                    // Dividing the storage room by the efficiency gives the input energy that
                    // fills it after losses. For example, room 1.8 at etaStorage 0.9 gives 2 kWh.
                    // An efficiency at or below EPS uses the room directly.
                    double pvChargeLimit = ((etaStorage > EPS) ? (storageRoom / etaStorage) : storageRoom);
                    if (pvCharge > pvChargeLimit)
                    {
                        pvCharge = pvChargeLimit;
                    }
                    if (pvCharge > chargeCap)
                    {
                        pvCharge = chargeCap;
                    }
                    double chargeLeft = chargeCap - pvCharge;
                    if (chargeLeft < 0.0)
                    {
                        chargeLeft = 0.0;
                    }
                    double gridToDemand = 0.0;
                    double dischargedForDemand = 0.0;
                    if (demandLeft > EPS)
                    {
                        bool dischargeWorthIt = true;
                        if (sg._bufHasPriceBySlot[i])
                        {
                            double slotPrice = sg._bufPriceKwhBySlot[i];
                            double futurePrice = PowerOptimizerPortMfc.GetMinFutureImportPriceWithCapacity(i, slotCount, sg._bufPriceKwhBySlot, sg._bufHasPriceBySlot, sg._bufGridCapBySlot, priceLimitKwh, 1E-09);
                            double breakEvenPrice = (double.IsNaN(futurePrice) ? double.NegativeInfinity : futurePrice) + 2.0 * storageUsageCostKWH;
                            dischargeWorthIt = slotPrice > breakEvenPrice + EPS_PRICE;
                        }
                        if (dischargeWorthIt)
                        {
                            // The floor here comes from KeepReserve with minEnergyInStorageKWH.
                            // Discharge is limited by soc above that floor and by dischargeCap.
                            // Example: soc 5, keep 3, demand 4 and cap 1.5 give 1.5.
                            double keepKwh = PowerOptimizerPortMfc.KeepReserve(reserveStart, i, minEnergyInStorageKWH);
                            double available = soc - keepKwh;
                            if (available < 0.0)
                            {
                                available = 0.0;
                            }
                            dischargedForDemand = demandLeft;
                            if (dischargedForDemand > available)
                            {
                                dischargedForDemand = available;
                            }
                            // Discharge for demand is also capped by dischargeCap.
                            if (dischargedForDemand > dischargeCap)
                            {
                                dischargedForDemand = dischargeCap;
                            }
                            demandLeft -= dischargedForDemand;
                            if (demandLeft < 0.0)
                            {
                                demandLeft = 0.0;
                            }
                        }
                    }
                    if (demandLeft > EPS && gridCap > EPS)
                    {
                        gridToDemand = demandLeft;
                        if (gridToDemand > gridCap)
                        {
                            gridToDemand = gridCap;
                        }
                        demandLeft -= gridToDemand;
                    }
                    PowerOptimizerPortMfc.GridHeadroom(gridCap, gridToDemand);
                    if (i == slotCount - 1)
                    {
                        // The last slot never keeps a planned extra buy.
                        sg._bufExtraBuyPlan[i] = 0.0;
                    }
                    // Grid charge is clamped against maxEnergyInStorageKWH rather than a lowered
                    // ceiling, using grid capacity left after demand and charge capacity left
                    // after PV.
                    double gridCharge = PowerOptimizerPortMfc.ClampGridToStorageExtra(sg._bufExtraBuyPlan[i], gridCap, gridToDemand, soc, maxEnergyInStorageKWH, chargeLeft, etaStorage);
                    double gridChargeBefore = gridCharge;
                    // With pvAlreadyAppliedToSoc false, the PV charge is added to soc afterward,
                    // in the steps below.
                    PowerOptimizerPortMfc.NetPvExportAgainstGridCharge(pvSurplus, ref pvCharge, ref gridCharge, ref soc, maxEnergyInStorageKWH, chargeCap, pvAlreadyAppliedToSoc: false, etaStorage);
                    // If netting cut the grid charge, the plan is first lowered by the netted
                    // amount. It is then set to the final gridCharge.
                    if (gridCharge + EPS_PRICE < gridChargeBefore)
                    {
                        double netted = gridChargeBefore - gridCharge;
                        double reducedPlan = sg._bufExtraBuyPlan[i] - netted;
                        if (reducedPlan < 0.0)
                        {
                            reducedPlan = 0.0;
                        }
                        PowerOptimizerPortMfc.SetPlanIfChanged(ref sg._bufExtraBuyPlan[i], reducedPlan, ref result);
                    }
                    PowerOptimizerPortMfc.SetPlanIfChanged(ref sg._bufExtraBuyPlan[i], gridCharge, ref result);
                    // PV and grid charge enter soc after efficiency losses; the discharge for
                    // demand leaves soc without a loss factor.
                    soc = PowerOptimizerPortMfc.Clean(soc + pvCharge * etaStorage);
                    soc = PowerOptimizerPortMfc.Clean(soc + gridCharge * etaStorage);
                    soc = PowerOptimizerPortMfc.Clean(soc - dischargedForDemand);
                    double chargeLeftAfter = chargeCap - pvCharge - gridCharge;
                    if (chargeLeftAfter < 0.0)
                    {
                        chargeLeftAfter = 0.0;
                    }
                    double dischargeLeft = dischargeCap - dischargedForDemand;
                    if (dischargeLeft < 0.0)
                    {
                        dischargeLeft = 0.0;
                    }
                    double sellPlannedKwh = sg._bufSellPlan[i];
                    if (sellPlannedKwh < 0.0)
                    {
                        sellPlannedKwh = 0.0;
                    }
                    if (sellPlannedKwh > sellCap)
                    {
                        sellPlannedKwh = sellCap;
                    }
                    // The sell is applied against the caps left after demand, and the plan is set
                    // to the amount actually sold.
                    double soldKwh = sg.ApplySellAfterDemand(i, sellPlannedKwh, pvSurplus, ref pvCharge, ref soc, maxEnergyInStorageKWH, sellCap, dischargeCap, minEnergyInStorageKWH, reserveStart, ref dischargedForDemand, ref demandLeft, ref dischargeLeft, ref chargeLeftAfter);
                    PowerOptimizerPortMfc.SetPlanIfChanged(ref sg._bufSellPlan[i], soldKwh, ref result);
                    // These calls may move soc and the plans of this slot back within bounds; the
                    // resulting soc carries into the next slot.
                    sg.ClampMaxSocAdjustPlan(i, ref soc, maxEnergyInStorageKWH, sellCap, sg._bufExtraBuyPlan, sg._bufSellPlan, ref result);
                    sg.ClampMinSocAdjustPlan(i, ref soc, minEnergyInStorageKWH, chargeCap, sg._bufExtraBuyPlan, sg._bufSellPlan, ref result);
                }
                return result;
            }

            /// <summary>
            /// Same run as SimulateAll, but into caller-supplied arrays, with demandFirst and
            /// allowFail both false.
            /// </summary>
            internal bool SimulateAllStrict(double[] eb, double[] se, double[] soc, double[] req, double[] pow, out double failed, out double storDef, out double peakStorDef, out double peakFailed, out int firstFailed)
            {
                return SimulateAllInto(eb, se, soc, req, pow, out failed, out storDef, out peakStorDef, out peakFailed, out firstFailed, demandFirst: false, allowFail: false);
            }

            /// <summary>
            /// A simplified walk with no prices or efficiency. All PV enters storage up to the
            /// maximum, the grid covers any shortfall of demand against soc, and the extra buy uses
            /// grid capacity left. The sell is limited by export and discharge caps, then demand is
            /// subtracted and soc is floored at the minimum. Any exception is passed to
            /// MsgMfc.SendCRException and not rethrown.
            /// </summary>
            internal void RunDiagnosticSimulation(double[] extraBuyPlanDiag, double[] sellPlanDiag)
            {
                try
                {
                    double soc = curEnergyInStorageKWH;
                    for (int i = 0; i < slotCount; i++)
                    {
                        double forecast = sg._slots[i].Forecast.GetValueOrDefault();
                        double demand = sg._slots[i].Demand.GetValueOrDefault();
                        double gridCap = sg._bufGridCapBySlot[i];
                        soc += forecast;
                        if (soc > maxEnergyInStorageKWH + 1E-09)
                        {
                            soc = maxEnergyInStorageKWH;
                        }
                        double gridServedDemand = 0.0;
                        // Grid energy for the shortfall is added to soc, so the later demand
                        // subtraction draws it back out. Example: soc 1, demand 3 and cap 1.5
                        // raise soc to 2.5; subtracting 3 gives -0.5, which is floored to the
                        // minimum.
                        double shortfall = demand - soc;
                        if (shortfall > 0.0)
                        {
                            gridServedDemand = Math.Min(shortfall, gridCap);
                            soc += gridServedDemand;
                        }
                        double extraBuyKwh = extraBuyPlanDiag[i];
                        if (extraBuyKwh > 1E-09)
                        {
                            double gridLeft = Math.Max(0.0, gridCap - gridServedDemand);
                            double boughtKwh = Math.Min(extraBuyKwh, gridLeft);
                            soc += boughtKwh;
                            if (soc > maxEnergyInStorageKWH + 1E-09)
                            {
                                soc = maxEnergyInStorageKWH;
                            }
                        }
                        double sellKwh = sellPlanDiag[i];
                        if (sellKwh > 1E-09)
                        {
                            double dischargeCap = storageDischargeLimitKW * sg.SlotHours(i);
                            double sellCap = Math.Min(GridExportCapKwh(i), dischargeCap);
                            double soldKwh = Math.Min(sellKwh, sellCap);
                            soc -= soldKwh;
                        }
                        soc -= demand;
                        if (soc < minEnergyInStorageKWH - 1E-09)
                        {
                            soc = minEnergyInStorageKWH;
                        }
                    }
                }
                catch (Exception exception)
                {
                    MsgMfc.SendCRException(sg, exception);
                }
            }

            /// <summary>
            /// Replays the plans from the current storage level. At the first slot from startSlotIn
            /// on where soc falls below reserveStart, demand cannot be covered, an extra buy
            /// overfills storage or soc drops under the minimum, it returns false with that slot
            /// and soc. reserveStart is read at i+1, so it needs slotCount+1 entries. It also fills
            /// `sg._bufCapLeftForStorageBySlot` up to where it stops.
            /// </summary>
            internal bool PlanKeepsReserve(double[] extraBuyPlanIn, double[] sellPlanIn, int startSlotIn, out int badSlotOut, out double badSocOut, bool traceDemandDisplacement = true)
            {
                badSlotOut = -1;
                badSocOut = 0.0;
                double plusDemandKwh = 0.0;
                if (sg.PlusDemandPerHourKWH != null && sg.PlusDemandPerHourKWH.Value.HasValue)
                {
                    // Extra demand is given per hour and scaled to the slot; for example 0.4 kW
                    // over 0.25 h adds 0.1 kWh.
                    plusDemandKwh = sg.PlusDemandPerHourKWH.Value.Value * sg._slotIntervalHours;
                }
                double priceLimitKwh;
                if (sg.PriceLimitRAW == null || !sg.PriceLimitRAW.Value.HasValue)
                {
                    // Without a configured price limit, the limit is double.MaxValue, so
                    // aboveLimit below cannot be true.
                    priceLimitKwh = double.MaxValue;
                }
                else
                {
                    priceLimitKwh = sg.PriceLimitRAW.Value.Value / sg._pricePerkWhFactor;
                }
                PowerOptimizerPortMfc.EnsureCapacityAndClear<double>(ref sg._bufCapLeftForStorageBySlot, slotCount);
                double[] capLeftForStorage = sg._bufCapLeftForStorageBySlot;
                double soc = curEnergyInStorageKWH;
                for (int i = 0; i < slotCount; i++)
                {
                    // Slots before startSlotIn still advance soc but are never reported.
                    if (i >= startSlotIn && soc < reserveStart[i] - 1E-09)
                    {
                        badSlotOut = i;
                        badSocOut = soc;
                        return false;
                    }
                    double forecast = sg._slots[i].Forecast.GetValueOrDefault();
                    double demand = sg._slots[i].Demand.GetValueOrDefault() + plusDemandKwh;
                    double gridCap = sg._bufGridCapBySlot[i];
                    double pvToDemand = ((forecast >= demand) ? demand : forecast);
                    double demandLeft = demand - pvToDemand;
                    double slotPrice = 0.0;
                    bool hasPrice = false;
                    if (i >= 0 && i < sg._bufHasPriceBySlot.Length && sg._bufHasPriceBySlot[i])
                    {
                        hasPrice = true;
                        slotPrice = sg._bufPriceKwhBySlot[i];
                    }
                    double minFutureImportPriceWithCapacity = PowerOptimizerPortMfc.GetMinFutureImportPriceWithCapacity(i, slotCount, sg._bufPriceKwhBySlot, sg._bufHasPriceBySlot, sg._bufGridCapBySlot, priceLimitKwh, 1E-09);
                    // This test and the cheapest-future search both use priceLimitKwh.
                    bool aboveLimit = hasPrice && slotPrice > priceLimitKwh + EPS_PRICE;
                    // Storage is preferred when grid-served demand would cost more than the limit,
                    // or than the cheapest future price plus round-trip usage cost. It is also
                    // preferred when the slot price plus charge cost exceeds the stored energy's
                    // average price plus usage cost. Example: average 0.18 and usage 0.02 give
                    // 0.20; a slot at 0.19 plus charge cost 0.02 gives 0.21, so storage is
                    // preferred.
                    bool aboveCheapest = hasPrice && slotPrice > minFutureImportPriceWithCapacity + 2.0 * storageUsageCostKWH + EPS_PRICE;
                    bool aboveAverage = hasPrice && slotPrice + netUsageChargeCostKWH > storageAvgPriceEurPerKwh + storageUsageCostKWH + EPS_PRICE;
                    bool preferStorage = demandLeft > 1E-09 && (aboveLimit || aboveCheapest || aboveAverage);
                    double gridToDemand = ((demandLeft <= gridCap) ? demandLeft : gridCap);
                    double uncovered = demandLeft - gridToDemand;
                    // Recorded before storage takes over any demand, so it reflects grid use for
                    // demand alone.
                    capLeftForStorage[i] = ((gridCap > gridToDemand) ? (gridCap - gridToDemand) : 0.0);
                    if (preferStorage && gridToDemand > 1E-09)
                    {
                        // Storage gives only down to the next slot's reserve, but never below
                        // minEnergyInStorageKWH.
                        double keepKwh = reserveStart[i + 1];
                        if (keepKwh < minEnergyInStorageKWH)
                        {
                            keepKwh = minEnergyInStorageKWH;
                        }
                        double available = Math.Max(0.0, soc - keepKwh);
                        double fromStorage = Math.Min(gridToDemand, available);
                        soc -= fromStorage;
                        gridToDemand -= fromStorage;
                        uncovered = Math.Max(0.0, uncovered - fromStorage);
                    }
                    // Demand that neither grid nor storage could cover fails the plan from
                    // startSlotIn on.
                    if (i >= startSlotIn && uncovered > EPS)
                    {
                        badSlotOut = i;
                        badSocOut = soc;
                        return false;
                    }
                    double dischargeCap = storageDischargeLimitKW * sg.SlotHours(i);
                    double sellCap = GridExportCapKwh(i);
                    double extraBuyKwh = extraBuyPlanIn[i];
                    if (extraBuyKwh > 1E-09)
                    {
                        double gridLeft = gridCap - gridToDemand;
                        if (gridLeft > 1E-09)
                        {
                            // The extra buy is limited to the grid capacity left. Overfilling
                            // storage here is a failure rather than being clamped.
                            double boughtKwh = ((extraBuyKwh <= gridLeft) ? extraBuyKwh : gridLeft);
                            soc += boughtKwh;
                            if (soc > maxEnergyInStorageKWH + 1E-09)
                            {
                                badSlotOut = i;
                                badSocOut = soc;
                                return false;
                            }
                        }
                    }
                    double sellKwh = sellPlanIn[i];
                    if (sellKwh > 1E-09)
                    {
                        // The sell is limited by export and discharge caps, with no floor on soc;
                        // the checks below catch any drop.
                        double sellLimit = Math.Min(sellCap, dischargeCap);
                        double soldKwh = ((sellKwh <= sellLimit) ? sellKwh : sellLimit);
                        soc -= soldKwh;
                    }
                    // A shortfall against the next slot's reserve is reported at slot i+1.
                    if (i + 1 <= slotCount && i >= startSlotIn && soc < reserveStart[i + 1] - 1E-09)
                    {
                        badSlotOut = i + 1;
                        badSocOut = soc;
                        return false;
                    }
                    if (soc < minEnergyInStorageKWH - 1E-09)
                    {
                        badSlotOut = i;
                        badSocOut = soc;
                        return false;
                    }
                }
                return true;
            }

            /// <summary>
            /// Repeats the reserve walk up to sellSlotIn and reports soc just before and after that
            /// slot's sell, plus the following slot's reserve, or reserveStart[slotCount] for the
            /// last slot. Unlike PlanKeepsReserve it clamps instead of failing, and it draws
            /// uncovered demand from storage. If sellSlotIn is not below slotCount, both soc
            /// outputs stay NaN.
            /// </summary>
            internal void GetSocAroundSell(double[] extraBuyPlanIn, double[] sellPlanIn, int sellSlotIn, out double socBeforeSellOut, out double socAfterSellOut, out double nextReserveOut)
            {
                double plusDemandKwh = 0.0;
                if (sg.PlusDemandPerHourKWH != null && sg.PlusDemandPerHourKWH.Value.HasValue)
                {
                    plusDemandKwh = sg.PlusDemandPerHourKWH.Value.Value * sg._slotIntervalHours;
                }
                double soc = curEnergyInStorageKWH;
                socBeforeSellOut = double.NaN;
                socAfterSellOut = double.NaN;
                nextReserveOut = ((sellSlotIn + 1 < slotCount) ? reserveStart[sellSlotIn + 1] : reserveStart[slotCount]);
                double priceLimitKwh;
                if (sg.PriceLimitRAW == null || !sg.PriceLimitRAW.Value.HasValue)
                {
                    priceLimitKwh = double.MaxValue;
                }
                else
                {
                    priceLimitKwh = sg.PriceLimitRAW.Value.Value / sg._pricePerkWhFactor;
                }
                for (int i = 0; i <= sellSlotIn && i < slotCount; i++)
                {
                    double forecast = sg._slots[i].Forecast.GetValueOrDefault();
                    double demand = sg._slots[i].Demand.GetValueOrDefault() + plusDemandKwh;
                    double gridCap = sg._bufGridCapBySlot[i];
                    double pvToDemand = ((forecast >= demand) ? demand : forecast);
                    double demandLeft = demand - pvToDemand;
                    double gridToDemand = ((demandLeft <= gridCap) ? demandLeft : gridCap);
                    double uncovered = demandLeft - gridToDemand;
                    if (gridToDemand > 1E-09 && sg._bufHasPriceBySlot[i])
                    {
                        double slotPrice = sg._bufPriceKwhBySlot[i];
                        double minFutureImportPriceWithCapacity = PowerOptimizerPortMfc.GetMinFutureImportPriceWithCapacity(i, slotCount, sg._bufPriceKwhBySlot, sg._bufHasPriceBySlot, sg._bufGridCapBySlot, priceLimitKwh, 1E-09);
                        bool aboveLimit = slotPrice > priceLimitKwh + EPS_PRICE;
                        bool aboveCheapest = slotPrice > minFutureImportPriceWithCapacity + 2.0 * storageUsageCostKWH + EPS_PRICE;
                        bool aboveAverage = slotPrice + netUsageChargeCostKWH > storageAvgPriceEurPerKwh + storageUsageCostKWH + EPS_PRICE;
                        if (aboveLimit || aboveCheapest || aboveAverage)
                        {
                            double keepKwh = reserveStart[i + 1];
                            if (keepKwh < minEnergyInStorageKWH)
                            {
                                keepKwh = minEnergyInStorageKWH;
                            }
                            double available = soc - keepKwh;
                            if (available < 0.0)
                            {
                                available = 0.0;
                            }
                            double fromStorage = ((gridToDemand <= available) ? gridToDemand : available);
                            if (fromStorage > 1E-09)
                            {
                                soc -= fromStorage;
                                gridToDemand -= fromStorage;
                            }
                        }
                    }
                    if (uncovered > 1E-09)
                    {
                        // Demand the grid cannot cover is drawn down to this slot's reserve, not
                        // the next slot's.
                        double keepKwh = reserveStart[i];
                        if (keepKwh < minEnergyInStorageKWH)
                        {
                            keepKwh = minEnergyInStorageKWH;
                        }
                        double available = soc - keepKwh;
                        if (available < 0.0)
                        {
                            available = 0.0;
                        }
                        double fromStorage = ((uncovered <= available) ? uncovered : available);
                        soc -= fromStorage;
                    }
                    double extraBuyKwh = extraBuyPlanIn[i];
                    if (extraBuyKwh > 1E-09)
                    {
                        double gridLeft = gridCap - gridToDemand;
                        if (gridLeft > 1E-09)
                        {
                            double boughtKwh = ((extraBuyKwh <= gridLeft) ? extraBuyKwh : gridLeft);
                            soc += boughtKwh;
                            if (soc > maxEnergyInStorageKWH)
                            {
                                soc = maxEnergyInStorageKWH;
                            }
                        }
                    }
                    // Captured after the extra buy and before the sell of the target slot.
                    if (i == sellSlotIn)
                    {
                        socBeforeSellOut = soc;
                    }
                    double sellKwh = sellPlanIn[i];
                    if (sellKwh > 1E-09)
                    {
                        double dischargeCap = storageDischargeLimitKW * sg.SlotHours(i);
                        double sellLimit = Math.Min(GridExportCapKwh(i), dischargeCap);
                        double soldKwh = ((sellKwh <= sellLimit) ? sellKwh : sellLimit);
                        soc -= soldKwh;
                        if (soc < minEnergyInStorageKWH)
                        {
                            soc = minEnergyInStorageKWH;
                        }
                        if (i == sellSlotIn)
                        {
                            socAfterSellOut = soc;
                        }
                    }
                }
                // When the target slot sells nothing, the after value equals the before value.
                if (double.IsNaN(socAfterSellOut))
                {
                    socAfterSellOut = socBeforeSellOut;
                }
            }

            /// <summary>
            /// When the plan fails with a recorded shortfall, it first finds the first slot with
            /// grid import or positive storage flow. The priced slots before it, within the price
            /// limit and with grid capacity, are the candidates. It raises their extra buy from
            /// cheapest to dearest and resimulates after each raise, stopping at the first feasible
            /// run. If none succeeds, every addition stays in the plan.
            /// </summary>
            internal void AddGridChargeUntilFeasible(double[] extraBuyPlanPC, double[] sellPlanPC)
            {
                double failedSim;
                // Nothing is done when the first simulation succeeds or fails with no recorded
                // shortfall. Since SimulateFrom stops at the first failure, failedSim covers only the slots
                // simulated before it.
                if (SimulateFrom(0, PowerOptimizerPortMfc.Clean(curEnergyInStorageKWH), extraBuyPlanPC, sellPlanPC, out failedSim) || failedSim <= EPS)
                {
                    return;
                }
                int firstGridSlot = -1;
                for (int i = 0; i < slotCount; i++)
                {
                    if (sg._bufReqSim[i] > EPS || sg._bufPowerSim[i] > EPS)
                    {
                        firstGridSlot = i;
                        break;
                    }
                }
                if (firstGridSlot < 0)
                {
                    firstGridSlot = slotCount;
                }
                // No slot lies before the first grid use, so there is nowhere earlier to add
                // charge.
                if (firstGridSlot <= 0)
                {
                    return;
                }
                int candidateCount = 0;
                for (int j = 0; j < firstGridSlot; j++)
                {
                    // Candidates are collected in `sg._bufIdxWork`, which must hold at least as
                    // many entries as there are candidates.
                    if (sg._bufHasPriceBySlot[j] && !(sg._bufPriceRawBySlot[j] > priceLimitRAW + 1E-09) && !(sg._bufGridCapBySlot[j] <= 1E-09))
                    {
                        sg._bufIdxWork[candidateCount++] = j;
                    }
                }
                if (candidateCount == 0)
                {
                    return;
                }
                // Selection sort by price, with ties within EPS_PRICE broken by the earlier slot.
                // Example: slot 0 at 0.12 and slots 1 and 2 at 0.10 give the order 1, 2, 0.
                for (int k = 0; k < candidateCount - 1; k++)
                {
                    int bestPos = k;
                    double bestPrice = sg._bufPriceKwhBySlot[sg._bufIdxWork[k]];
                    int bestSlot = sg._bufIdxWork[k];
                    for (int l = k + 1; l < candidateCount; l++)
                    {
                        int slot = sg._bufIdxWork[l];
                        double price = sg._bufPriceKwhBySlot[slot];
                        if (price < bestPrice - EPS_PRICE || (Math.Abs(price - bestPrice) <= EPS_PRICE && slot < bestSlot))
                        {
                            bestPos = l;
                            bestPrice = price;
                            bestSlot = slot;
                        }
                    }
                    if (bestPos != k)
                    {
                        int swap = sg._bufIdxWork[k];
                        sg._bufIdxWork[k] = sg._bufIdxWork[bestPos];
                        sg._bufIdxWork[bestPos] = swap;
                    }
                }
                for (int m = 0; m < candidateCount; m++)
                {
                    int slot = sg._bufIdxWork[m];
                    double gridCap = Math.Max(0.0, sg._bufGridCapBySlot[slot]);
                    double plannedKwh = extraBuyPlanPC[slot];
                    if (plannedKwh < 0.0)
                    {
                        PowerOptimizerPortMfc.SetPlan(ref extraBuyPlanPC[slot], 0.0);
                        plannedKwh = 0.0;
                    }
                    // The addition fills the plan up to the grid cap, then is trimmed to storage
                    // room from the latest run's soc of that slot. Later candidates read soc from
                    // each resimulation; a failed run does not rewrite slots after its failure.
                    double addKwh = gridCap - plannedKwh;
                    if (addKwh <= EPS)
                    {
                        continue;
                    }
                    double maxSoc = maxEnergyInStorageKWH;
                    double slotSoc = sg._bufSocSim[slot];
                    double storageRoom = maxSoc - slotSoc;
                    if (!(storageRoom <= EPS))
                    {
                        if (addKwh > storageRoom)
                        {
                            addKwh = storageRoom;
                        }
                        PowerOptimizerPortMfc.AddPlanDelta(ref extraBuyPlanPC[slot], addKwh);
                        // A run counts as feasible only if it succeeds and records at most EPS of
                        // failure.
                        if (SimulateFrom(0, PowerOptimizerPortMfc.Clean(curEnergyInStorageKWH), extraBuyPlanPC, sellPlanPC, out var failedSim2) && failedSim2 <= EPS)
                        {
                            break;
                        }
                    }
                }
            }

            /// <summary>
            /// Runs once with sells zeroed via `sg._bufZero`, in demandFirst mode with allowFail.
            /// Then, in slot order, it tries to move each slot's grid import to cheaper earlier
            /// slots held in state.orderedByBuyPrice. TryApplyFallbackBuy applies each move and
            /// reports its gain. InsertByBuyPrice registers each priced slot afterward, and
            /// state.curFailed holds the baseline failed energy.
            /// </summary>
            internal void ShiftBuysToCheaperEarlierSlots(double[] extraBuyPlanPC, double[] sellPlanPC)
            {
                FallbackBuyState state = default;
                state.extraBuyPlanPC = extraBuyPlanPC;
                double failedSim;
                if (!SimulateFrom(0, curEnergyInStorageKWH, state.extraBuyPlanPC, sg._bufZero, out failedSim, demandFirst: true, allowFail: true))
                {
                    return;
                }
                state.curFailed = failedSim;
                PowerOptimizerPortMfc.EnsureCapacityAndClear<int>(ref sg._bufOrderedByBuyPrice, slotCount);
                state.orderedByBuyPrice = sg._bufOrderedByBuyPrice;
                state.orderedBuyCount = 0;
                for (int i = 0; i < slotCount; i++)
                {
                    double gridNeed = sg._bufReqSim[i];
                    // Slot 0 is never a target. Its demand is considered only as a source for
                    // later moves once InsertByBuyPrice has registered it.
                    if (gridNeed > EPS && i > 0 && i < sg._bufHasPriceBySlot.Length && sg._bufHasPriceBySlot[i])
                    {
                        double slotPrice = sg._bufPriceKwhBySlot[i];
                        if (!double.IsNaN(slotPrice))
                        {
                            double remaining = gridNeed;
                            // The walk stops at the first listed slot that is not cheaper by
                            // EPS_PRICE, treating the list as ordered by price. It also stops once
                            // the need is covered.
                            for (int j = 0; j < state.orderedBuyCount && remaining > EPS; j++)
                            {
                                int earlierSlot = state.orderedByBuyPrice[j];
                                if (earlierSlot >= sg._bufHasPriceBySlot.Length || !sg._bufHasPriceBySlot[earlierSlot])
                                {
                                    continue;
                                }
                                double earlierPrice = sg._bufPriceKwhBySlot[earlierSlot];
                                if (double.IsNaN(earlierPrice))
                                {
                                    continue;
                                }
                                if (earlierPrice + EPS_PRICE >= slotPrice)
                                {
                                    break;
                                }
                                // Earlier slots whose raw price is above the price limit cannot
                                // take the moved buy.
                                if (sg._bufPriceRawBySlot[earlierSlot] > priceLimitRAW + EPS_PRICE)
                                {
                                    continue;
                                }
                                // Room is the smaller of storageChargeLimitKW and the earlier
                                // slot's grid cap, less what is already planned there. Example: 3
                                // and 4 with 1 planned give 2.
                                double chargeRoom = Math.Min(storageChargeLimitKW, sg._bufGridCapBySlot[earlierSlot]) - state.extraBuyPlanPC[earlierSlot];
                                if (chargeRoom <= EPS)
                                {
                                    continue;
                                }
                                double earlierSoc = sg._bufSocSim[earlierSlot];
                                double storageRoom = maxEnergyInStorageKWH - earlierSoc;
                                if (storageRoom <= EPS)
                                {
                                    continue;
                                }
                                // The move is the least of remaining need, charge room and storage
                                // room. Example: 1.5, 2 and 0.8 give 0.8.
                                double shiftKwh = remaining;
                                if (shiftKwh > chargeRoom)
                                {
                                    shiftKwh = chargeRoom;
                                }
                                if (shiftKwh > storageRoom)
                                {
                                    shiftKwh = storageRoom;
                                }
                                // Only the gain that TryApplyFallbackBuy reports is subtracted, and it may be less
                                // than the amount tried.
                                if (!(shiftKwh <= EPS) && TryApplyFallbackBuy(earlierSlot, shiftKwh, out var gain, ref state) && gain > EPS)
                                {
                                    remaining -= gain;
                                }
                            }
                        }
                    }
                    // Each priced slot is handed to InsertByBuyPrice after its own move attempt, so only earlier
                    // slots can receive moves from later ones.
                    if (i < sg._bufHasPriceBySlot.Length && sg._bufHasPriceBySlot[i] && !double.IsNaN(sg._bufPriceKwhBySlot[i]))
                    {
                        sg.InsertByBuyPrice(i, ref state);
                    }
                }
            }
        }
    }
}
