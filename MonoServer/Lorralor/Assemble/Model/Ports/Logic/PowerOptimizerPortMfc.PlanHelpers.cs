/*
 * Per-slot energy-planning helpers for a battery storage with PV and grid: small clamps and plan
 * setters, routines that move kWh between PV charging, grid charging, load discharge and sales, a
 * forward SOC simulation that trims the sell plan to reserve limits, a loop that keeps cutting
 * sales until the supplied simulation reports no deficit, and running cost accounting for the
 * energy held in storage. Plans are per-slot kWh arrays that are changed in place.
 * AdjustSellPlansForDiagnosticsAndFeasibility runs ClampSellPlanToMinSocCore once, then hands the
 * same routine as a lambda to ReduceSellsUntilNoDeficitCore. CalculateCurCostInStorageEUR keeps
 * the last SOC and time in fields between calls and integrates price segments between them.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public partial class PowerOptimizerPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
    {
        /// <summary>
        /// Swaps planned grid charging for PV charging. The part of the PV surplus not yet sent to
        /// storage replaces part of buyExtra. The shift is the smallest of the exportable PV, the
        /// remaining per-slot charge capacity, buyExtra and the storage headroom in grid-input
        /// terms. Example: pvSurplus 3, pvCharge 1, buyExtra 1.5, cap 4, maxSoc 10, socS 9.5, eta
        /// 0.9 gives exportCap 2, capLeft 3, headroom 0.5, so min3 is 1.5. The headroom as input is
        /// 0.556, so netShift is 0.556. The result is pvCharge 1.556, buyExtra 0.944 and, when the
        /// flag is set, socS 10.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void NetPvExportAgainstGridCharge(
            double pvSurplus,     // original surplus absorbed by PV
            ref double pvCharge,  // currently applied PV->Storage
            ref double buyExtra,  // currently planned extraBuy (=storage charge from grid)
            ref double socS,      // current SOC (kWh)
            double maxSoc,
            double storageChargeCapKwhPerSlot,
            bool pvAlreadyAppliedToSoc,
            double eta = 1.0)
        {
            // With no grid charge planned there is nothing to replace, so every ref value stays
            // unchanged.
            if (buyExtra <= EPS) return;

            // Only surplus PV that is not already charging the storage can be redirected.
            double exportCap = pvSurplus - pvCharge;  // physically exportable potential
            if (exportCap <= EPS) return;

            double capLeft = storageChargeCapKwhPerSlot - pvCharge; // remaining storage charge capacity
            if (capLeft <= EPS) return;

            // Despite the name, soh here is the free storage room in stored kWh (maxSoc minus
            // socS), not a health figure.
            double soh = maxSoc - socS;
            if (soh <= EPS) return;

            // The shift is limited three ways because it must be exportable PV, fit the charge
            // limit and not exceed the grid charge it replaces.
            double netShift = Min3(exportCap, capLeft, buyExtra);

            // Soh is stored kWh, but when applied should be grid-input energy
            double socHeadAsGrid = (eta > EPS) ? (soh / eta) : soh;
            // Dividing by eta turns stored room into input energy: 0.5 kWh of room at eta 0.8
            // admits 0.625 kWh of input. An eta at or below EPS falls back to the raw room.
            if (netShift > socHeadAsGrid) netShift = socHeadAsGrid;

            // Small leftovers are dropped so that tiny shifts do not churn the plan.
            if (netShift <= EPS) return;

            // Shift netShift from export to storage-charge for the same amount
            pvCharge += netShift;
            // The same amount leaves the grid purchase, so total charge input for the slot stays
            // the same.
            buyExtra -= netShift;

            // socS is only advanced when the caller has already booked the PV charge into the SOC.
            // Otherwise socS is left as is and the larger pvCharge is not reflected in it here.
            if (pvAlreadyAppliedToSoc)
            {
                socS = Clean(socS + (netShift * eta));
            }
        }

        /// <summary>
        /// Values at or below zero become 0. A NaN input fails the comparison and is returned
        /// unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double ClampNonNeg(double x) => x <= 0 ? 0 : x;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Min3(double a, double b, double c) => Math.Min(a, Math.Min(b, c));

        /// <summary>
        /// Grid capacity left after the load draw, floored at 0. For example, cap 5 and load 6 give
        /// 0, not -1.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double GridHeadroom(double gridCap, double gridToLoad) => Math.Max(0.0, gridCap - gridToLoad);

        /// <summary>
        /// Free storage room in stored kWh, floored at 0 when socS is already above maxSoc.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double StorageHeadroom(double maxSoc, double socS) => Math.Max(0.0, maxSoc - socS);

        /// <summary>
        /// The reserve level at reserveStart[idx], raised to minSoc when it is lower. idx must be a
        /// valid index into reserveStart.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double KeepReserve(double[] reserveStart, int idx, double minSoc)
            => reserveStart[idx] < minSoc ? minSoc : reserveStart[idx];

        /// <summary>
        /// Looks at the reserve for the start of the next slot (i + 1), so reserveStart needs
        /// slotCount + 1 entries when this is used for the last slot.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double KeepForDemandDisplace(double[] reserveStart, int i, double minSoc)
            => KeepReserve(reserveStart, i + 1, minSoc);

        /// <summary>
        /// In demand-first mode only minSoc is kept. Otherwise the reserve at the start of the
        /// current slot applies.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double KeepForDemandFallback(double[] reserveStart, int i, bool demandFirst, double minSoc)
            => demandFirst ? minSoc : KeepReserve(reserveStart, i, minSoc);

        /// <summary>
        /// A sale must leave at least the reserve required at the start of the following slot,
        /// floored at minSoc.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double KeepAfterSell(double[] reserveStart, int i, double minSoc)
            => KeepReserve(reserveStart, i + 1, minSoc);

        /// <summary>
        /// Cuts a requested grid-to-storage charge in a fixed order: grid headroom after load, then
        /// storage room in grid-input terms, then the remaining charge cap. Example: requested 4,
        /// gridCap 6, gridToLoad 3 gives 3. maxSoc 10, socS 8, eta 0.8 gives room 2.5.
        /// chargeCapLeft 2 gives a final 2. A zero or negative chargeCapLeft makes x non-positive,
        /// so 0 is returned.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double ClampGridToStorageExtra(
            double requested,
            double gridCap,
            double gridToLoad,
            double socS,
            double maxSoc,
            double chargeCapLeft,
            double eta = 1.0)
        {
            // Requests at or below EPS (including negative ones) give 0 without touching any cap.
            if (requested <= EPS) return 0;

            double x = requested;

            // Grid headroom first
            double grm = GridHeadroom(gridCap, gridToLoad);
            if (x > grm) x = grm;

            // Storage headroom next (account for eta)
            double soh = StorageHeadroom(maxSoc, socS);
            double socHeadAsGrid = (eta > EPS) ? (soh / eta) : soh;
            if (x > socHeadAsGrid) x = socHeadAsGrid;

            // Charge cap left last
            if (x > chargeCapLeft) x = chargeCapLeft;

            // A result that ends at or below EPS is returned as 0, so callers never receive tiny
            // or negative amounts.
            return (x > EPS) ? x : 0;
        }

        /// <summary>
        /// Returns the best future raw price seen from the next slot on. A null array or an index
        /// past the end gives 0.0, which the caller treats as "no future price" through its futRaw
        /// &gt; 0 check.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double FutureBestNext(double[] futureBestPriceRaw, int i)
        {
            if (futureBestPriceRaw == null) return 0.0;

            int idx = i + 1;
            if (idx < 0 || idx >= futureBestPriceRaw.Length) return 0.0;

            return futureBestPriceRaw[idx];
        }

        /// <summary>
        /// Writes newValue only when it differs from the current value by more than EPS_PRICE, and
        /// then sets changed. It never resets changed, so a caller can pass one flag through many
        /// calls and read it at the end. The return value tells whether this call wrote. Unlike
        /// SetPlan, the value is stored without Clean.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool SetPlanIfChanged(ref double planValue, double newValue, ref bool changed)
        {
            if (Math.Abs(planValue - newValue) <= EPS_PRICE) return false;
            planValue = newValue;
            changed = true;
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool AddPlanDeltaIfNonZero(ref double planValue, double delta, ref bool changed)
        {
            // Deltas within EPS_PRICE are ignored outright, so repeated tiny adjustments cannot
            // drift the plan.
            if (Math.Abs(delta) <= EPS_PRICE) return false;
            return SetPlanIfChanged(ref planValue, planValue + delta, ref changed);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool Clamp0IfChanged(ref double planValue, ref bool changed)
        {
            // Only negative values are changed, and they become exactly 0.0.
            if (planValue >= 0.0) return false;
            return SetPlanIfChanged(ref planValue, 0.0, ref changed);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool ClampUpIfChanged(ref double planValue, double maxValue, ref bool changed)
        {
            // Only values above maxValue are changed, and they are set to maxValue.
            if (planValue <= maxValue) return false;
            return SetPlanIfChanged(ref planValue, maxValue, ref changed);
        }
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static bool ClampRangeIfChanged(ref double planValue, double minValue, double maxValue, ref bool changed)
        {
            // The lower bound is tested first, so a value below minValue is set to minValue before
            // maxValue is looked at.
            if (planValue < minValue)
                return SetPlanIfChanged(ref planValue, minValue, ref changed);

            if (planValue > maxValue)
                return SetPlanIfChanged(ref planValue, maxValue, ref changed);

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private void TraceDiagServer(string message)
        {
            // Nothing is sent while Trace is off. ApplySellAfterDemand also checks Trace itself,
            // so its interpolated message is not even built in that case.
            if (!Trace) return;

            MsgMfc.SendMessage(this, SystemMessageId.Changed, new[] { "TraceDiagServer", message });
        }
        /// <summary>
        /// Converts a raw price into EUR per kWh through ConvertPriceToEurPerKwh.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private double ToPriceKWH(double priceRAW) => ConvertPriceToEurPerKwh(priceRAW);

        /// <summary>
        /// Runs a forward SOC simulation slot by slot and trims sellPlanClamp where a sale would
        /// take the SOC below the reserve needed at the next slot. In each slot, PV first covers
        /// demand. Surplus PV may charge storage (A). The planned grid charge is limited to room
        /// and charge cap (1). The remaining demand is served by cheap grid, then by storage above
        /// the reserve, then by grid if the slot is cheap enough (2). Finally the sale is capped
        /// (3). Only sellPlanClamp is written; extraBuyPlanClamp is read only. reserveStart and
        /// minReplacementPriceFrom are read at i + 1, so they need slotCount + 1 entries. The
        /// method returns whether any sell value was rewritten.
        /// </summary>
        private bool ClampSellPlanToMinSocCore(
            double[] extraBuyPlanClamp,
            double[] sellPlanClamp,
            int slotCount,
            double curEnergyInStorageKWH,
            double maxEnergyInStorageKWH,
            double minEnergyInStorageKWH,
            double priceLimitRAW,
            double etaStorage,
            double cycleCostEurPerKwh,
            double storageChargeLimitKW,
            double storageDischargeLimitKW,
            double gridExportLimitKW,
            double[] gridCapBySlot,
            bool[] hasPriceBySlot,
            double[] priceRawBySlot,
            double[] priceKwhBySlot,
            double[] sellPriceKwhBySlot,
            double[] reserveStart,
            double[] minReplacementPriceFrom,
            double[] futureBestPriceRaw)
        {
            // soc is the simulated stored energy in kWh. It is carried from slot to slot and is
            // not written back anywhere.
            double soc = Clean(curEnergyInStorageKWH);
            bool changed = false;

            // GetStorageUsageCostEurPerKwh returns half of the configured cost, so the 2.0 factor
            // further down compares against the full configured per-kWh cost.
            double storageUsageCostEurPerKwh = GetStorageUsageCostEurPerKwh();

            for (int i = 0; i < slotCount; i++)
            {
                var fi = _slots[i];

                double pv = fi.Forecast.GetValueOrDefault();
                double dem = fi.Demand.GetValueOrDefault();

                // A negative grid cap for a slot is treated as no grid capacity.
                double gridCap = Math.Max(0.0, gridCapBySlot[i]);

                // Despite the name, this is the price limit converted to EUR per kWh, the same
                // units as priceKwhBySlot.
                double maxRAW = ToPriceKWH(priceLimitRAW);
                double curMinReplacementFromRAW = minReplacementPriceFrom[i + 1];

                // The slot counts as cheap enough when it has a price that is at or below the
                // limit and also at or below the cheapest replacement price from the next slot on,
                // each within EPS_PRICE. This flag only gates the last, residual-demand step.
                bool nowCheapEnough =
                    hasPriceBySlot[i] &&
                    priceKwhBySlot[i] <= (maxRAW + EPS_PRICE) &&
                    priceKwhBySlot[i] <= (curMinReplacementFromRAW + EPS_PRICE);

                // Power limits become per-slot energy: 4 kW over a 0.25 h slot allows 1 kWh of
                // charge.
                double chargeCapLeft = storageChargeLimitKW * SlotHours(i);
                double dischargeCapLeft = storageDischargeLimitKW * SlotHours(i);

                // Sales are limited both by the grid export limit and by what the storage may
                // discharge in the slot. Example: 5 kW export and 3 kW discharge over 0.5 h give
                // 1.5 kWh.
                double exportCapNet = Math.Min(gridExportLimitKW * SlotHours(i), dischargeCapLeft);
                double exportCapLeft = Math.Max(0.0, exportCapNet);

                // PV covers demand first. With pv 3 and dem 1, the slot uses 1 kWh of PV directly,
                // no demand remains, and 2 kWh are surplus.
                double pvThisSlot = Math.Min(pv, dem);
                double remainingDemand = dem - pvThisSlot;

                double pvSurplus = pv - pvThisSlot;
                double pvChargeApplied = 0.0;

                // (A) PV-Überschuss in den Speicher, wenn Reserve unterschritten oder späterer Preis lohnt
                if (pvSurplus > EPS)
                {
                    // The surplus charges storage either when the SOC is below this slot's reserve
                    // or when storing pays off. It pays off if the best future price minus this
                    // slot's sell price exceeds twice the halved storage usage cost. Example:
                    // future 0.30, sell 0.10, cost 0.0125 gives a margin of 0.20, which beats
                    // 0.025, so it charges.
                    bool forceSellPlanDiag = false;

                    // The 1e-9 margin keeps an SOC that sits exactly on the reserve from
                    // triggering the charge.
                    if (soc + 1e-9 < reserveStart[i]) forceSellPlanDiag = true;

                    if (!forceSellPlanDiag && hasPriceBySlot[i])
                    {
                        double futRaw = FutureBestNext(futureBestPriceRaw, i);
                        if (futRaw > 0.0 && (ToPriceKWH(futRaw) - sellPriceKwhBySlot[i]) > (2.0 * storageUsageCostEurPerKwh + 1e-9))
                            forceSellPlanDiag = true;
                    }

                    if (forceSellPlanDiag)
                    {
                        double head = StorageHeadroom(maxEnergyInStorageKWH, soc);
                        // Room is turned into input energy so that, after eta losses, the charge
                        // does not overfill the storage.
                        double headCapKwh = etaStorage > EPS ? (head / etaStorage) : head;

                        pvChargeApplied = Math.Min(pvSurplus, headCapKwh);

                        // PV charging may not exceed the slot's charge limit. The 1e-9 tolerance
                        // avoids clamping values that are equal up to rounding.
                        if (pvChargeApplied > chargeCapLeft + 1e-9) pvChargeApplied = chargeCapLeft;

                        // The SOC grows by the stored share only: 1 kWh of PV at eta 0.9 adds 0.9
                        // kWh.
                        if (pvChargeApplied > EPS)
                            soc = Clean(soc + pvChargeApplied * etaStorage);
                    }
                }

                // (1) extraBuyPlan clamp (storage charge per slot, input-side)
                double extraVal = Math.Max(0.0, extraBuyPlanClamp[i]);

                // Sentinel (last mini slot) must not consume grid headroom
                if (i == (slotCount - 1)) extraVal = 0.0;

                // Storage room is recomputed after PV charging, and extraVal, a local copy of the
                // planned grid charge, is limited to it and to the charge cap left after PV. This
                // local limit is never written back to extraBuyPlanClamp.
                double storageHead2 = StorageHeadroom(maxEnergyInStorageKWH, soc);
                double socAdmissibleCapKwh = etaStorage > EPS ? (storageHead2 / etaStorage) : storageHead2;

                // PV charging and grid charging share the slot's charge limit.
                double chargeCap2Left = Math.Max(0.0, chargeCapLeft - pvChargeApplied);

                if (extraVal > socAdmissibleCapKwh + 1e-9) extraVal = socAdmissibleCapKwh;
                if (extraVal > chargeCap2Left + 1e-9) extraVal = chargeCap2Left;

                // exportCathClamp is the discharge energy still allowed in this slot. Demand
                // discharge uses it first, and the sale then gets what is left.
                double exportCathClamp = Math.Max(0.0, dischargeCapLeft);

                // (2) Demand coverage
                if (remainingDemand > EPS)
                {
                    // Storage may only serve demand down to this slot's reserve, floored at
                    // minEnergyInStorageKWH.
                    double keep = KeepReserve(reserveStart, i, minEnergyInStorageKWH);
                    double avail = Math.Max(0.0, soc - keep);

                    // Grid capacity left for the load after the extra grid charge has taken its
                    // share.
                    double gridToLoadLocal = GridHeadroom(gridCap, extraVal);

                    // --- BUY-Check ---
                    if (hasPriceBySlot[i] && priceRawBySlot[i] <= priceLimitRAW + 1e-9 && gridToLoadLocal > EPS)
                    {
                        // minRep is the cheapest replacement price from this slot on. Infinite or
                        // NaN values count as 0, which makes buying from the grid for the load
                        // unattractive.
                        double minRep = minReplacementPriceFrom[i];
                        if (double.IsInfinity(minRep) || double.IsNaN(minRep)) minRep = 0.0;

                        // This is the cost of serving the load from storage instead of the grid:
                        // the replacement price grossed up by eta plus the cycle cost. Example:
                        // minRep 0.20, eta 0.9, cycle 0.02 give 0.242, so a current price of 0.18
                        // sends the demand to the grid.
                        double costEurPerKwhLoad = (minRep / etaStorage) + cycleCostEurPerKwh;

                        // The enclosing condition already requires a price here, so curEur is
                        // always priceKwhBySlot[i].
                        double curEur = hasPriceBySlot[i] ? priceKwhBySlot[i] : 0.0;

                        if (curEur + 1e-9 < costEurPerKwhLoad)
                        {
                            // Grid serves as much demand as the grid headroom allows, before
                            // storage is touched.
                            double fromGrid = Math.Min(remainingDemand, gridToLoadLocal);
                            remainingDemand -= fromGrid;
                            gridToLoadLocal = Math.Max(0.0, gridToLoadLocal - fromGrid);
                        }
                    }

                    // --- STORAGE part ---
                    if (remainingDemand > EPS && avail > EPS && exportCathClamp > EPS)
                    {
                        // Storage discharge for the load is bounded by the remaining demand, the
                        // energy above the reserve and the discharge still allowed.
                        double stFromDemand = Math.Min(remainingDemand, Math.Min(avail, exportCathClamp));
                        if (stFromDemand > EPS)
                        {
                            // Discharging for the load leaves the SOC directly, with no eta
                            // factor.
                            soc = Clean(soc - stFromDemand);
                            exportCathClamp = Math.Max(0.0, exportCathClamp - stFromDemand);
                            remainingDemand -= stFromDemand;
                        }
                    }

                    // --- Restbedarf aus dem Netz, wenn günstig genug ---
                    if (remainingDemand > EPS && nowCheapEnough)
                    {
                        // Grid room is recomputed from gridCap and extraVal alone.
                        double gridLeft = GridHeadroom(gridCap, extraVal);
                        if (gridLeft > EPS)
                        {
                            double gtMove = Math.Min(remainingDemand, gridLeft);
                            remainingDemand -= gtMove;
                        }
                    }
                }

                // The grid charge is added only after the demand step, so it does not count as
                // available energy for this slot's load discharge.
                if (extraVal > EPS) soc = Clean(soc + extraVal * etaStorage);

                // (3) SellPlan clamp with MinSoc keep rule
                double sellClamp = Math.Max(0.0, sellPlanClamp[i]);

                // The sale is capped by export capacity first and then by the discharge left after
                // demand. These two caps only limit the simulated sale and are not written to the
                // plan.
                if (sellClamp > (exportCapLeft + EPS)) sellClamp = exportCapLeft;
                if (sellClamp > (exportCathClamp + EPS)) sellClamp = exportCathClamp;

                // The sale must leave at least the reserve for the next slot, floored at the
                // minimum SOC.
                double nextReserveFinal = reserveStart[i + 1];
                if (nextReserveFinal < minEnergyInStorageKWH) nextReserveFinal = minEnergyInStorageKWH;

                double availAfterSellFinal = Math.Max(0.0, soc - nextReserveFinal);

                // Only the reserve rule rewrites the plan. reduce is taken from the original plan
                // value, so the plan becomes availAfterSellFinal. Example: plan 3 with 1 kWh
                // available gives reduce 2 and a new plan of 1.
                if (sellClamp > availAfterSellFinal + 1e-9)
                {
                    double reduce = Math.Max(0.0, sellPlanClamp[i]) - availAfterSellFinal;
                    SetPlan(ref sellPlanClamp[i], Math.Max(0.0, sellPlanClamp[i] - reduce));
                    changed = true;
                    sellClamp = availAfterSellFinal;
                }

                if (sellClamp > EPS)
                {
                    // The sale that remains after clamping is booked against the SOC and the
                    // slot's discharge allowance.
                    soc = Clean(soc - sellClamp);
                    exportCathClamp = Math.Max(0.0, exportCathClamp - sellClamp);
                }

                // The simulated SOC never goes on below the minimum, so the next slot starts from
                // at least minEnergyInStorageKWH.
                if (soc < minEnergyInStorageKWH - EPS) soc = minEnergyInStorageKWH;
            }

            return changed;
        }


        /// <summary>
        /// Repeatedly simulates the plans and cuts sales until the simulation shows neither failed
        /// demand nor a storage deficit, for at most 200 rounds. Each round cuts only the latest
        /// slot with a positive sale, by up to the larger deficit, and then re-clamps. Example:
        /// deficit 1.5 and sells [2, 0, 1] cut the last slot to 0. If a deficit remains, a later
        /// round cuts slot 0. It returns true on success and false when no sale is left to cut or
        /// the rounds run out. The out values always hold the latest simulation's figures.
        /// </summary>
        private bool ReduceSellsUntilNoDeficitCore(
            double[] extraBuyPlanAdj,
            double[] sellPlanAdj,
            double[] socTmp,
            double[] reqTmp,
            double[] powTmp,
            int slotCount,
            SimulatePlansDelegate simulatePlans,
            Func<double[], double[], bool> clampSellPlanToMinSoc,
            out double failedAfter,
            out double storageDefAfter,
            out double peakDefAfter)
        {
            // The out parameters are given values up front, as the language requires before any
            // return. Each simulation overwrites them.
            failedAfter = 0.0;
            storageDefAfter = 0.0;
            peakDefAfter = 0.0;

            // A failed simulation also uses up one of the 200 rounds, so a simulation that keeps
            // failing still ends the loop.
            for (int iter = 0; iter < 200; iter++)
            {
                bool okSim = simulatePlans(extraBuyPlanAdj, sellPlanAdj, socTmp, reqTmp, powTmp, out failedAfter, out storageDefAfter, out peakDefAfter, out _, out _);
                if (!okSim)
                {
                    // A failed simulation is followed by a re-clamp of the sell plan and another
                    // try. The clamp's return value is not used.
                    clampSellPlanToMinSoc.Invoke(extraBuyPlanAdj, sellPlanAdj);
                    continue;
                }

                // Only failed demand and storage deficit count here. A peak deficit alone does not
                // keep the loop going.
                if (failedAfter <= EPS && storageDefAfter <= EPS) return true;

                // One cut aims at the larger of the two deficits.
                double def = Math.Max(failedAfter, storageDefAfter);

                bool reducedAny = false;
                // Sales are trimmed from the end of the horizon backwards, and only one slot
                // changes per round.
                for (int i = slotCount - 1; i >= 0; i--)
                {
                    double sellCur = Math.Max(0.0, sellPlanAdj[i]);
                    if (sellCur <= 1e-9) continue;

                    double red = Math.Min(def, sellCur);
                    SetPlan(ref sellPlanAdj[i], Math.Max(0.0, sellPlanAdj[i] - red));
                    reducedAny = true;
                    break;
                }

                // With no positive sale left, further rounds cannot help, so the method gives up
                // and returns false.
                if (!reducedAny) break;

                // After a cut, the sell plan is re-clamped so that the next simulation sees a plan
                // that keeps the reserves.
                clampSellPlanToMinSoc.Invoke(extraBuyPlanAdj, sellPlanAdj);
            }

            return false;
        }

        /// <summary>
        /// Runs the canonical sell clamp once. Then, if the deficits passed in by the caller are
        /// positive, it runs the cut-back loop with a lambda that repeats the clamp using the same
        /// captured context. The deficit test uses the incoming ref values, not a fresh simulation
        /// after the first clamp. When the loop runs, failedDemandKWH and storageDeficitKWH are
        /// replaced by its final results and the peak deficit is discarded.
        /// </summary>
        private void AdjustSellPlansForDiagnosticsAndFeasibility(
            double[] extraBuyPlan,
            double[] sellPlan,
            double[] socTmp,
            double[] reqTmp,
            double[] powTmp,
            int slotCount,
            SimulatePlansDelegate simulatePlans,
            // ---- context needed to call the core routine ----
            double curEnergyInStorageKWH,
            double maxEnergyInStorageKWH,
            double minEnergyInStorageKWH,
            double priceLimitRAW,
            double etaStorage,
            double cycleCostEurPerKwh,
            double storageChargeLimitKW,
            double storageDischargeLimitKW,
            double gridExportLimitKW,
            double[] gridCapBySlot,
            bool[] hasPriceBySlot,
            double[] priceRawBySlot,
            double[] priceKwhBySlot,
            double[] sellPriceKwhBySlot,
            double[] reserveStart,
            double[] minReplacementPriceFrom,
            double[] futureBestPriceRaw,
            ref double failedDemandKWH,
            ref double storageDeficitKWH)
        {
            // 1) canonical clamp + feasibility cut-back (single place)
            ClampSellPlanToMinSocCore(
                extraBuyPlan, sellPlan, slotCount,
                curEnergyInStorageKWH, maxEnergyInStorageKWH, minEnergyInStorageKWH, priceLimitRAW,
                etaStorage, cycleCostEurPerKwh,
                storageChargeLimitKW, storageDischargeLimitKW, gridExportLimitKW,
                gridCapBySlot,
                hasPriceBySlot, priceRawBySlot, priceKwhBySlot, sellPriceKwhBySlot,
                reserveStart, minReplacementPriceFrom, futureBestPriceRaw);

            // 2) diagnostics + further reduction if needed
            if (failedDemandKWH > EPS || storageDeficitKWH > EPS)
            {
                // The loop's success flag is not checked. The updated ref deficits carry the
                // outcome back to the caller.
                ReduceSellsUntilNoDeficitCore(
                    extraBuyPlan, sellPlan, socTmp, reqTmp, powTmp,
                    slotCount,
                    simulatePlans,
                    // the core method expects Func<double[], double[], bool>, so pass a delegate to the same core method:
                    (ex, se) => ClampSellPlanToMinSocCore(
                        ex, se, slotCount,
                        curEnergyInStorageKWH, maxEnergyInStorageKWH, minEnergyInStorageKWH, priceLimitRAW,
                        etaStorage, cycleCostEurPerKwh,
                        storageChargeLimitKW, storageDischargeLimitKW, gridExportLimitKW,
                        gridCapBySlot,
                        hasPriceBySlot, priceRawBySlot, priceKwhBySlot, sellPriceKwhBySlot,
                        reserveStart, minReplacementPriceFrom, futureBestPriceRaw),
                    out failedDemandKWH,
                    out storageDeficitKWH,
                    out _);
            }
        }

        /// <summary>
        /// Always writes the Clean-ed value and, unlike SetPlanIfChanged, leaves any changed flag
        /// to the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void SetPlan(ref double planValue, double newValue) => planValue = Clean(newValue);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void AddPlanDelta(ref double planValue, double delta)
        {
            // Deltas within EPS_PRICE leave the plan value untouched.
            if (Math.Abs(delta) <= EPS_PRICE) return;
            planValue = Clean(planValue + delta);
        }

        /// <summary>
        /// Brings an SOC that is above maximum back down by editing this slot's plans. Both plans
        /// are first floored at 0. Grid buying is cut next, then the sale is raised up to
        /// gridExportCapKwh, and any remaining excess is clamped away in socKwh alone. Plan kWh
        /// change the SOC one to one, with no eta. Example: soc 11, max 10, buy 0.4, sell 0.5, cap
        /// 1. The buy cut of 0.4 gives 10.6, the sale rises by 0.5 to give 10.1, and the hard clamp
        /// sets 10.
        /// </summary>
        private void ClampMaxSocAdjustPlan(
            int slot,
            ref double socKwh,
            double maxSocKwh,
            double gridExportCapKwh,
            double[] extraBuyPlan,
            double[] sellPlan,
            ref bool changed)
        {
            // An SOC within EPS of the maximum leaves both plans as they are.
            if (socKwh <= maxSocKwh + EPS) return;

            // Wir rechnen hier NICHT mit Strompreisen, sondern "physikalisch":
            // - extraBuyPlan[slot] ist Energie aus dem Netz (Netzbezug)
            // - sellPlan[slot] ist Energie, die wir exportieren

            Clamp0IfChanged(ref extraBuyPlan[slot], ref changed);
            // Negative plan values are removed first, so the cut and room arithmetic below starts
            // from amounts of 0 or more.
            Clamp0IfChanged(ref sellPlan[slot], ref changed);

            double over = socKwh - maxSocKwh;

            // 1) zuerst Netzbezug reduzieren
            double cutBuy = over;
            // Grid buying cannot be cut by more than is planned.
            if (cutBuy > extraBuyPlan[slot]) cutBuy = extraBuyPlan[slot];

            if (cutBuy > EPS)
            {
                AddPlanDeltaIfNonZero(ref extraBuyPlan[slot], -cutBuy, ref changed);
                socKwh = socKwh - cutBuy;
                over -= cutBuy;
            }

            // 2) wenn weiterhin drüber: Verkauf innerhalb gridExportCapKwh erhöhen
            if (over > EPS)
            {
                // Room is what the export cap still allows on top of the current sale, floored at
                // 0 when the sale already exceeds the cap.
                double room = gridExportCapKwh - sellPlan[slot];
                if (room < 0) room = 0;

                double cutSell = (over <= room) ? over : room;
                if (cutSell > EPS)
                {
                    AddPlanDeltaIfNonZero(ref sellPlan[slot], cutSell, ref changed);
                    socKwh = socKwh - cutSell;
                    over -= cutSell;
                }
            }

            // 3) falls immer noch drüber -> harte Clamp-Lösung
            if (socKwh > maxSocKwh + EPS)
            {
                // The hard clamp only corrects socKwh. Plans and changed are not touched by it.
                socKwh = maxSocKwh;
            }
        }
        private void ClampMinSocAdjustPlan(
            int slot,
            ref double socKwh,
            double minSocKwh,
            double chargeCapKwh,
            double[] extraBuyPlan,
            double[] sellPlan,
            ref bool changed)
        {
            // Tiefpunkt:
            // SOC ist unter Minimum gefallen.
            // Wir wollen:
            //  (1) zuerst Verkauf reduzieren (Abfluss aus dem Akku verringern),
            //  (2) danach Netzbezug erhöhen (Zufluss in den Akku erhöhen), maximal bis chargeCapKwh.
            if (socKwh >= minSocKwh - EPS) return;

            // Negative plan values are removed first so that the sell cut and the buy room are
            // computed from amounts of 0 or more.
            Clamp0IfChanged(ref extraBuyPlan[slot], ref changed);
            Clamp0IfChanged(ref sellPlan[slot], ref changed);

            // Benötigter SOC-Anstieg, um wieder auf minSocKwh zu kommen
            double needUp = minSocKwh - socKwh;

            // (1) erst Export runterfahren, um SOC nicht unnötig abtropfen zu lassen
            {
                // The sale cannot be cut by more than is planned. Example: soc 1.2, min 2, sell
                // 0.5 gives a cut of 0.5 and leaves a need of 0.3.
                double cutSell = needUp;
                if (cutSell > sellPlan[slot]) cutSell = sellPlan[slot];

                if (cutSell > EPS)
                {
                    AddPlanDeltaIfNonZero(ref sellPlan[slot], -cutSell, ref changed);
                    socKwh = socKwh + cutSell;
                    needUp -= cutSell;
                }
            }

            // (2) falls noch nicht ganz ausgeglichen: Import erhöhen (bis chargeCapKwh)
            if (needUp > EPS)
            {
                // Room is the charge cap minus the grid charge already planned. Continuing the
                // example with cap 1 and buy 0, the need of 0.3 fits and the SOC reaches 2.0.
                double room = chargeCapKwh - extraBuyPlan[slot];
                if (room < 0) room = 0;

                double cutBuy = (needUp <= room) ? needUp : room;
                if (cutBuy > EPS)
                {
                    AddPlanDeltaIfNonZero(ref extraBuyPlan[slot], cutBuy, ref changed);
                    socKwh = socKwh + cutBuy;
                    needUp -= cutBuy;
                }
            }

            // Falls das nicht reicht: harte Clamp-Lösung
            if (socKwh < minSocKwh - EPS)
            {
                // If the plans cannot lift the SOC enough, only socKwh is raised. The shortfall
                // stays unplanned.
                socKwh = minSocKwh;
            }
        }
        /// <summary>
        /// Keeps the slot's total export, meaning PV not sent to storage plus the sale, within the
        /// grid export cap. The excess is first redirected from PV export into storage charging,
        /// within the storage room and the charge cap, raising the SOC one to one. Any rest is cut
        /// from the sale. Example: cap 2, surplus 2, pvCharge 0, sale 1.5, soc 9, max 10,
        /// chargeCapLeft 3. The excess of 1.5 moves 1 to storage (room limit), and the sale drops
        /// by 0.5 to 1.0.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void EnforceGridExportCapForSlot(
            double gridExportCapKwhPerSlot,
            double pvSurplus,
            ref double pvCharge,
            ref double sellApplied,
            ref double socS,
            double maxSoc,
            ref double chargeCapLeft)
        {
            // A cap at or below EPS is treated as no export limit, so nothing is checked.
            if (gridExportCapKwhPerSlot <= EPS) return;

            // PV→Export potential that is NOT used to charge storage
            double pvToExport = pvSurplus - pvCharge;
            // A pvCharge above the surplus would make PV export negative, so it is floored at 0.
            if (pvToExport < 0.0) pvToExport = 0.0;

            double totalExport = pvToExport + sellApplied;

            if (totalExport <= gridExportCapKwhPerSlot + 1e-9) return;

            double over = totalExport - gridExportCapKwhPerSlot;

            // -------------------------------------------------------------------------
            // SHIFT-FIRST (physikalisch korrekt):
            // Nicht "laden" sondern PV von Einspeisung in Speicher umleiten (oder vom Verkauf).
            // -------------------------------------------------------------------------

            // (1) verschieben aus pvToExport in pvCharge
            if (pvToExport > EPS && over > EPS && socS < (maxSoc - 1e-9) && chargeCapLeft > EPS)
            {
                // The move is limited by exportable PV, the excess, the storage room and the
                // charge cap still left.
                double moveAllow = Math.Min(
                    Math.Min(pvToExport, over),
                    Math.Min(Math.Max(0.0, maxSoc - socS), chargeCapLeft));

                if (moveAllow > EPS)
                {
                    pvCharge = Clean(pvCharge + moveAllow);
                    // The redirected PV enters the SOC with no eta factor, unlike ApplyCharge.
                    socS = Clean(socS + moveAllow);
                    chargeCapLeft -= moveAllow;

                    pvToExport -= moveAllow;
                    totalExport -= moveAllow; // wichtig: soeben verschobener Anteil verschwindet aus dem Export
                    over -= moveAllow;
                }
            }

            // (2) falls immer noch über Cap: Verkauf kappen (nur restlicher Export)
            if (over > EPS && sellApplied > EPS)
            {
                // The sale is never cut below 0, even if excess remains after the cut.
                double cut = Math.Min(over, sellApplied);
                sellApplied = Clean(sellApplied - cut);

                // The caller takes the sale from the SOC only afterwards, so the cut leaves the SOC
                // as it is.
                over -= cut;
            }
        }

        /// <summary>
        /// Books one slot's sale after the demand discharge has been applied. The sale is limited
        /// by the energy above the next slot's reserve and by the discharge allowance, then passed
        /// through EnforceGridExportCapForSlot. Load discharge plus sale must fit
        /// storageDischargeCapKwhPerSlot: the sale is cut first, then the load discharge, which
        /// puts that energy back into socS and remainingDemand. Example: load 2.5, sale 0.5, cap 2
        /// gives an excess of 1. The sale goes to 0, load discharge to 2, socS rises by 0.5 and
        /// remainingDemand by 0.5. It returns the sale booked.
        /// </summary>
        private double ApplySellAfterDemand(
            int i,
            double sellKwh,                 // requested (kWh) by sellPlan eq
            double pvSurplus,
            ref double pvCharge,
            ref double socS,
            double maxSoc,
            double gridExportCapKwhPerSlot,
            double storageDischargeCapKwhPerSlot,
            double minSoc,
            double[] reserveStart,          // optional; nur für Sell relevant
            ref double dischargeToLoad,
            ref double remainingDemand,
            // caps:
            ref double dischargeCapLeft,    // kWh remaining discharge
            ref double chargeCapLeft)       // kWh remaining charge
        {
            // A non-positive request books nothing and leaves every ref value unchanged.
            if (sellKwh <= EPS) return 0.0;

            // Verkauf darf reserveStart[i+1] nicht unterschreiten
            double keepSell = KeepAfterSell(reserveStart, i, minSoc);
            // A sale may only use energy above the reserve for the start of the next slot, so
            // reserveStart needs an entry at i + 1.
            double avail = Math.Max(0.0, socS - keepSell);

            // Zusätzliche Entladegrenze: Slot-Discharge cap zählt physikalischen Speicher-Energy,
            // nicht Net-Grid-OUT (Netto-Grid-OUT ist durch GridExport kontrolliert).
            double chargeCapSlot = dischargeCapLeft;

            // sell = min(requested, avail, chargeCapSlot)
            double sell = sellKwh;
            // The sale is limited by the available energy and then by the discharge allowance left
            // in the slot.
            if (sell > avail) sell = avail;
            if (sell > chargeCapSlot) sell = chargeCapSlot;

            if (sell <= EPS) return 0.0;

            // Wichtig: Versuch, Einspeisung durch PV→Speicher zu kappen (statt über Entladung zu gehen)
            EnforceGridExportCapForSlot(
                gridExportCapKwhPerSlot,
                pvSurplus,
                ref pvCharge,
                ref sell,
                ref socS,
                maxSoc,
                ref chargeCapLeft);

            // The export check can redirect PV into storage and raise socS before the sale is cut
            // to 0. Those changes stay in place even when nothing is sold.
            if (sell <= EPS) return 0.0;

            // -------------------------------------------------------------------------
            // WICHTIG: StorageDischargeForUsage hat eine EIGENE Cap-Grenze.
            // Wenn wir nach den Demand-Entladungen Slot-Discharge machen (SELL),
            // muss die Demand-Entladung davon "gestohlen" werden, damit Cap eingehalten wird.
            // -------------------------------------------------------------------------
            double totalDis = dischargeToLoad + sell;
            // Load discharge and sale together must fit the slot's discharge cap. Example: load
            // 1.2 plus sale 1 against a cap of 2 cuts the sale by 0.2.
            if (totalDis > storageDischargeCapKwhPerSlot + 1e-9)
            {
                double over = totalDis - storageDischargeCapKwhPerSlot;

                // 1) SELL zuerst kappen
                double dCut = Math.Min(sell, over);
                if (dCut > 1e-9)
                {
                    sell = Clean(sell - dCut);
                    over = Math.Max(0.0, over - dCut);
                }

                // 2) Falls immer noch over: kappe Demand-Entladung (und setze Restbedarf wieder hoch)
                if (over > 1e-9 && dischargeToLoad > 1e-9)
                {
                    double demandCut = Math.Min(dischargeToLoad, over);
                    if (demandCut > 1e-9)
                    {
                        dischargeToLoad = Clean(dischargeToLoad - demandCut);
                        // Undoing part of the load discharge returns that energy to the stored
                        // SOC.
                        socS = Clean(socS + demandCut);

                        // remainingDemand ist der Pool, der von Gridless/Grid/Storage gedeckt werden muss.
                        remainingDemand = Clean(remainingDemand + demandCut);

                        if (Trace)
                            TraceDiagServer($"[DISCHARGE-CAP] reduce DEMAND slot={i} reduce={demandCut:0.####} newDemand={dischargeToLoad:0.####} cap={storageDischargeCapKwhPerSlot:0.####} sell={sell:0.####}");
                    }
                }
            }

            // SOC reduzieren (Verkauf ist Entladung)
            socS = Clean(socS - sell);
            // socS has already been reduced by the sale, so the caller must not subtract it again.
            return sell;
        }

        // Entlädt (Reduziert SOC nicht unter Keep, zieht von Caps ab)
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double ApplyDischarge(ref double socS, double keep, double requested, ref double dischargeCapLeft)
        {
            // Discharges the smallest of the request, the energy above keep and the discharge
            // allowance, with no eta. Example: soc 5, keep 3, request 4, allowance 1.5 gives 1.5,
            // so soc becomes 3.5 and the allowance 0.
            if (requested <= EPS) return 0.0;
            if (dischargeCapLeft <= EPS) return 0.0;

            // An SOC at or below keep yields nothing. This also covers an SOC already under the
            // reserve.
            double avail = socS - keep;
            if (avail <= EPS) return 0.0;

            double x = requested;
            if (x > avail) x = avail;
            if (x > dischargeCapLeft) x = dischargeCapLeft;
            if (x <= EPS) return 0.0;

            socS = Clean(socS - x);
            dischargeCapLeft = dischargeCapLeft - x;
            return x;
        }

        // Lädt (Erhöht SOC nicht über Max, zieht von Caps ab)
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double ApplyCharge(ref double socS, double requested, ref double chargeCapLeft, double maxSoc, double eta = 1.0)
        {
            // The request is grid-side input energy, and only x * eta reaches the storage. The
            // return value is the input amount. Example: soc 9, max 10, eta 0.8, request 2,
            // allowance 3 gives a limit of 1.25 from the room. soc becomes 10, the allowance 1.75,
            // and 1.25 is returned.
            if (requested <= EPS) return 0.0;
            if (chargeCapLeft <= EPS) return 0.0;

            // A full or overfull storage accepts no charge, whatever the request.
            double cap = maxSoc - socS;
            if (cap <= EPS) return 0.0;

            double x = requested;
            // cap is storage-headroom; requested can be interpreted as GRID input
            double capAsGrid = (eta > EPS) ? (cap / eta) : cap;
            if (x > capAsGrid) x = capAsGrid;

            if (x > chargeCapLeft) x = chargeCapLeft;
            if (x <= EPS) return 0.0;

            socS = Clean(socS + x * eta);
            chargeCapLeft = chargeCapLeft - x;
            return x;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void EnsureCapacityAndClear<T>(ref T[] arr, int length)
        {
            // A null or too-short array is replaced by a new one, which the runtime fills with
            // default values. An array that is long enough is reused and only its first length
            // entries are reset, while entries beyond length keep their values.
            if (arr == null || arr.Length < length) { arr = new T[length]; return; }
            for (int i = 0; i < length; i++) arr[i] = default(T);
        }
        // ---------------------------------------------------------
        //   Hilfsfunktion: NetUsageChargeCostCENTKW in EUR/kWh holen
        // ---------------------------------------------------------
        private double GetNetUsageChargeCostEurPerKwh()
        {
            // A missing port or an empty value means no net usage fee. Otherwise the cent value is
            // converted with ConvertPriceToEurPerKwh.
            if (NetUsageChargeCostCENTKW == null) return 0.0;
            if (!(NetUsageChargeCostCENTKW.Value.HasValue)) return 0.0;

            double centPerKwh = NetUsageChargeCostCENTKW.Value.Value;
            return ConvertPriceToEurPerKwh(centPerKwh);
        }

        private double GetNetUsageDischargeCostEurPerKwh()
        {
            // Same rules as for the charge fee, applied to the discharge fee port.
            if (NetUsageDischargeCostCENTKW == null) return 0.0;
            if (!(NetUsageDischargeCostCENTKW.Value.HasValue)) return 0.0;

            double centPerKwh = NetUsageDischargeCostCENTKW.Value.Value;
            return ConvertPriceToEurPerKwh(centPerKwh);
        }


        // ---------------------------------------------------------
        //   Hilfsfunktion: StorageUsageCostCENTKW in EUR/kWh holen
        // ---------------------------------------------------------
        private double GetStorageUsageCostEurPerKwh()
        {
            // Without a configured value, 0.025 is returned as it is. A configured value is
            // converted and then halved, and ClampSellPlanToMinSocCore doubles it again when it
            // checks the PV storage margin.
            if (StorageUsageCostCENTKW == null) return 0.025;
            if (!(StorageUsageCostCENTKW.Value.HasValue)) return 0.025;

            double centPerKwh = StorageUsageCostCENTKW.Value.Value;
            return ConvertPriceToEurPerKwh(centPerKwh) / 2.0;
        }

        // ---------------------------------------------------------
        //   CurCostInStorageEUR online berechnen
        // ---------------------------------------------------------
        private void CalculateCurCostInStorageEUR(DateTime utcNow)
        {
            // Grundidee:
            //   - CurCostInStorageEUR wird (falls leer) initial mit dem Durchschnittspreis bepreist.
            //   - Danach wird fortlaufend integriert:
            //       deltaSOC = CurEnergyInStorageKWH - letzter Wert
            //       avgPowerKW = deltaSOC / deltaHours
            //       deltaCostEUR = Summe über Preissegmente (avgPowerKW * segHours * segPriceEURPerKWh)
            // Falls FixedImportPriceCENTKW.Value.HasValueGT0 == true, gilt der feste Importpreis statt der Schedules.
            bool useFixedImportPrice = (FixedImportPriceCENTKW != null && FixedImportPriceCENTKW.Value.HasValueGT0);
            // Unlike the schedule prices, the fixed price is turned into EUR per kWh by dividing
            // by 100: 30 becomes 0.30.
            double fixedImportPriceEURPerKWH = useFixedImportPrice ? FixedImportPriceCENTKW.Value.Value / 100.0 : 0.0; // CENTKW -> EUR/kWh

            // With no fixed price and no schedules, the method returns before the snapshot is
            // updated, so the next call integrates from the older snapshot.
            if (!useFixedImportPrice && (_ptt?.Schedules == null || _ptt.Schedules.Length == 0)) return;

            // Falls CurCostInStorageEUR leer -> initial bepreisen
            if (CurCostInStorageEUR != null && !CurCostInStorageEUR.Value.HasValue)
            {
                // The storage is priced once at the estimated average price times the current
                // energy. This only happens when the port exists and holds no value.
                double curPriceEURPerKWH_init = GetStorageAvgPriceKWH();

                CurCostInStorageEUR.Value = (DoubleN)(curPriceEURPerKWH_init * (CurEnergyInStorageKWH.Value.Value));
            }

            var utcNowLocal = utcNow;

            double curEnergyInStorageKWH = CurEnergyInStorageKWH.Value.Value;

            // On the first call there is no snapshot yet, so nothing is integrated and only the
            // snapshot is stored below.
            if (_lastEnergyInStorageKWH.HasValue)
            {
                // If time did not move forward, the method returns and keeps the old snapshot.
                if (utcNowLocal <= _lastEnergyInStorageTime)
                {
                    // Zeit rückwärts/identisch -> nichts integrieren
                    return;
                }

                // When the SOC change is within EPS, the method also returns without updating the
                // snapshot, so small changes add up until they exceed EPS. Example: 4 kWh rising
                // to 5 kWh over 0.5 h gives an average of 2 kW.
                double deltaSOC = curEnergyInStorageKWH - _lastEnergyInStorageKWH.Value;
                TimeSpan delta = utcNowLocal - _lastEnergyInStorageTime;
                double deltaHours = delta.TotalHours;

                // Wenn wir keinen relevanten Zeit- oder SOC-Unterschied haben, brauchen wir nichts zu integrieren.
                if (Math.Abs(deltaSOC) <= EPS || deltaHours <= 0) return;

                // Durchschnittliche Leistung (kW): positiv = Speicher geladen, negativ = Speicher entladen
                double deltaPowerKW = deltaSOC / deltaHours;

                // Bepreisung über alle Preisintervalle, weil sich der Preis innerhalb deltaHours ändern kann.
                double deltaCostEUR = 0.0;
                // Walks price segments from the last snapshot time to now. Each segment is billed
                // at average power times its duration, so 2 kW over 0.5 h with a price change
                // after 0.2 h bills 0.4 kWh at the first price and 0.6 kWh at the second.
                DateTime segStart = _lastEnergyInStorageTime;
                // Only the first matched schedule of each call is traced.
                bool traceCnt = true;
                while (segStart < utcNowLocal)
                {
                    double curPriceEURPerKWH;
                    DateTime segEnd;

                    if (useFixedImportPrice)
                    {
                        curPriceEURPerKWH = fixedImportPriceEURPerKWH;
                        segEnd = utcNowLocal;
                    }
                    else
                    {
                        // Aktiver Preis: der letzte Schedule, der zu segStart noch gilt
                        Schedule activeSchedule = FindLastScheduleAtOrBefore(_ptt.Schedules, segStart);
                        // Without a schedule at or before segStart, the part up to the first later
                        // schedule has no price basis and is skipped.
                        if (activeSchedule == null)
                        {
                            // The unpriced span is skipped up to the next schedule if it starts
                            // before now. Otherwise segStart becomes now, which ends the loop.
                            Schedule firstSchedule = FindFirstScheduleAfter(_ptt.Schedules, segStart);
                            segStart = (firstSchedule != null && firstSchedule.Timestamp < utcNowLocal) ? firstSchedule.Timestamp : utcNowLocal;
                            continue;
                        }

                        // The schedule's Value is read without a HasValue check here.
                        curPriceEURPerKWH = ConvertPriceToEurPerKwh(activeSchedule.Value.Value);

                        if (Trace && traceCnt)
                        {
                            traceCnt = false;
                            string message = $"Match First {segStart} Preis={curPriceEURPerKWH} for active={activeSchedule.Timestamp}";
                            MsgMfc.SendMessage(this, SystemMessageId.CurrentPortValue, new[] { message });
                        }

                        // Segmentende = nächster Schedule-Timestamp > segStart (sonst Ende des Intervalls)
                        Schedule nextSchedule = FindFirstScheduleAfter(_ptt.Schedules, segStart);
                        // The segment ends at the next schedule after segStart, or at now if there
                        // is none.
                        segEnd = (nextSchedule != null) ? nextSchedule.Timestamp : utcNowLocal;
                    }

                    if (segEnd > utcNowLocal)
                        segEnd = utcNowLocal; // safety clamp

                    delta = segEnd - segStart;
                    double segHours = delta.TotalHours;
                    double segEnergyKWH = deltaPowerKW * segHours;

                    // A discharging storage gives negative segment energy and so lowers the stored
                    // cost.
                    if (Math.Abs(segEnergyKWH) > EPS)
                        deltaCostEUR += segEnergyKWH * curPriceEURPerKWH;

                    segStart = segEnd;
                }

                // The stored cost is only updated when the port exists. The snapshot below is
                // updated either way.
                if (CurCostInStorageEUR != null)
                    CurCostInStorageEUR.Value = (DoubleN)(CurCostInStorageEUR.Value.Value + deltaCostEUR);
            }

            // The snapshot is set after the first call or after a full integration, and becomes
            // the starting point of the next call.
            _lastEnergyInStorageKWH = curEnergyInStorageKWH;
            _lastEnergyInStorageTime = utcNowLocal;
        }

        /// <summary>
        /// Estimates the average price of stored energy. A positive fixed import price wins. With
        /// no schedules, PriceLimitRAW divided by _pricePerkWhFactor is used. Otherwise the plain
        /// mean of all schedule values divided by that factor is used, with no weighting by
        /// duration. A positive result gets half the net charge fee plus the storage usage cost
        /// added. Example: a mean of 0.25 EUR/kWh with a fee of 0.08 and usage cost 0.025 gives
        /// 0.315.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private double GetStorageAvgPriceKWH()
        {
            double cur;
            if (FixedImportPriceCENTKW != null && FixedImportPriceCENTKW.Value.HasValueGT0)
            {
                cur = FixedImportPriceCENTKW.Value.Value / 100.0;
            }
            else if (_ptt?.Schedules == null || _ptt.Schedules.Length < 1)
            {
                // A missing or non-positive price limit gives 0, which later skips the surcharges
                // as well.
                cur = PriceLimitRAW == null || !PriceLimitRAW.Value.HasValueGT0 ? 0 : PriceLimitRAW.Value.Value / _pricePerkWhFactor;
            }
            else
            {
                // Nur eine grobe Schätzung
                double priceSum = 0;
                int priceCnt = 0;
                for (int i = 0; i < _ptt.Schedules.Length; i++)
                {
                    Schedule schedule = _ptt.Schedules[i];
                    // Null schedules and schedules without a value are left out of both the sum
                    // and the count.
                    if (schedule == null) continue;
                    if (!(schedule.Value.HasValue)) continue;

                    priceSum += schedule.Value.Value;
                    priceCnt++;
                }

                // With no usable schedule the estimate is 0.
                cur = priceCnt > 0 ? (priceSum / priceCnt) / _pricePerkWhFactor : 0;
            }

            // Surcharges are only added to a positive base price, so a zero estimate stays 0.
            if (cur > 0) cur += GetNetUsageChargeCostEurPerKwh() / 2 + GetStorageUsageCostEurPerKwh();
            return cur;
        }

        // Kopiert die Schedules in ein neues Array
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static Schedule[] CopySchedulesToArray(IList<Schedule> schedules)
        {
            // A null or empty list yields the shared empty array. Otherwise the Schedule
            // references are copied one by one into a new array of the same length.
            if (schedules == null) return Array.Empty<Schedule>();

            int len = schedules.Count;
            if (len == 0) return Array.Empty<Schedule>();

            var a = new Schedule[len];

            for (int i = 0; i < len; i++)
            {
                a[i] = schedules[i];
            }

            return a;
        }
    }
}
