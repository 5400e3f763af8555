/*
 * Plans battery sell arbitrage over a slot horizon and repairs buy plans against simulated failed
 * energy. RunArbitrage sorts buy slots by ascending import price and sell slots by descending
 * export price. For each sell slot it can buy earlier through PreBuyBeforeSell and TryPreBuy,
 * trims the amount against reserves and coming deficits, and keeps the sell only if simulation
 * stays within the baseline, otherwise restoring backed-up plans. TrySellWithPostBuy and
 * TryImproveWithPostBuy raise later buys to grid capacity, and ClampOverfill cuts extra buys that
 * overfill storage. These methods share buffers reached through sg and read sg._bufSocSim right
 * after simulating, so call order matters.
 */
using System;

namespace Lorralor.Assemble.Model.Ports.Logic
{
    public partial class PowerOptimizerPortMfc
    {
        // ================================
        // Simulation core
        // ================================
        private delegate bool SimulatePlansDelegate(
            double[] extraBuy,
            double[] sell,
            double[] socSim,
            double[] reqSim,
            double[] powerSim,
            out double failedSim,
            out double storageDeficitEnergyKwh,
            out double peakStorageDeficitKwhPerSlot,
            out double peakFailedDemandKwhPerSlot,
            out int firstFailedSlot);

        private sealed partial class SellArbitragePlanner
        {
            /// <summary>
            /// Adds amount as an extra buy in buySlot and accepts it if re-simulating from that
            /// slot gives failed energy no higher than state.curFailed. Otherwise it shrinks the
            /// amount by the excess and retries, at most 10 times. Example: amount 5, curFailed 2
            /// and a simulated failure of 3.5 give excess 1.5, so 3.5 is tried next. On false the
            /// plan is as it was, since each rejected amount is subtracted again.
            /// </summary>
            internal bool TryApplyFallbackBuy(int buySlot, double amount, out double applied, ref FallbackBuyState state)
            {
                applied = 0d;
                if (amount <= EPS)
                    return true;

                // Starting SOC for the partial simulation: the current storage energy for slot 0,
                // else what sg._bufSocSim holds for the previous slot. That buffer must therefore
                // already reflect the current plan.
                double socBefore = buySlot == 0 ? curEnergyInStorageKWH : sg._bufSocSim[buySlot - 1];
                double tryAmount = amount;

                for (int attempt = 0; attempt < 10; attempt++)
                {
                    if (tryAmount <= EPS)
                        break;

                    state.extraBuyPlanPC[buySlot] += tryAmount;
                    // sg._bufZero is passed as the sell plan here.
                    bool simulated = SimulateFrom(buySlot, socBefore, state.extraBuyPlanPC, sg._bufZero, out double failed, true, true);
                    if (simulated && failed <= state.curFailed + EPS)
                    {
                        applied = tryAmount;
                        return true;
                    }

                    state.extraBuyPlanPC[buySlot] -= tryAmount;
                    // A failed simulation, or an excess at or below EPS, leaves nothing to shrink
                    // by, so the attempt loop ends.
                    if (!simulated)
                        break;

                    double excess = failed - state.curFailed;
                    if (excess <= EPS)
                        break;
                    // Capping the excess at tryAmount keeps the next amount from going negative;
                    // at zero the next pass exits.
                    if (excess > tryAmount)
                        excess = tryAmount;
                    tryAmount -= excess;
                }

                return false;
            }

            /// <summary>
            /// Tries each sell slot greedily, best export price first, and either keeps it or rolls
            /// it back through the backups. Both plan arrays are changed in place and accumulate
            /// every accepted sell and pre-buy.
            /// </summary>
            internal void RunArbitrage(double[] extraBuyPlanPC, double[] sellPlanPC)
            {
                ArbitrageState state = default;
                state.extraBuyPlanPC = extraBuyPlanPC;
                state.sellPlanPC = sellPlanPC;

                // The backups and the PV table live in shared buffers. The PV table gets
                // slotCount+1 entries so that index slotCount can serve as an empty tail.
                EnsureCapacityAndClear(ref sg._bufExtraBuyBackup, slotCount);
                state.extraBuyBackup = sg._bufExtraBuyBackup;
                EnsureCapacityAndClear(ref sg._bufSellBackup, slotCount);
                state.sellBackup = sg._bufSellBackup;
                EnsureCapacityAndClear(ref sg._bufPvChargeCapFrom, slotCount + 1);
                state.pvChargeCapFrom = sg._bufPvChargeCapFrom;

                // PV surplus that can still be charged from each slot up to the end of the horizon.
                double pvChargeCap = 0d;
                // Walks backwards summing chargeable PV surplus, each slot capped by the charge
                // limit times SlotHours of that slot. Example with 1-hour slots and a 2 kW limit:
                // slot 2 has forecast 5 and demand 2, so its surplus of 3 is capped to 2. Slot 1
                // has forecast 1 and demand 3, so it adds nothing. pvChargeCapFrom[2] and [1] are
                // then both 2.
                for (int slot = slotCount - 1; slot >= 0; slot--)
                {
                    SlotInfo info = sg._slots[slot];
                    double forecast = info.Forecast.GetValueOrDefault();
                    double demand = info.Demand.GetValueOrDefault();
                    double pvToDemand = forecast < demand ? forecast : demand;
                    double surplus = forecast - pvToDemand;
                    if (surplus > EPS)
                    {
                        double chargeLimit = storageChargeLimitKW * sg.SlotHours(slot);
                        double charge = surplus;
                        if (charge > chargeLimit)
                            charge = chargeLimit;
                        if (charge > EPS)
                            pvChargeCap += charge;
                    }
                    state.pvChargeCapFrom[slot] = pvChargeCap;
                }
                state.pvChargeCapFrom[slotCount] = 0d;

                // The failed energy of the buy plan without sells is the baseline that every later
                // pre-buy and sell must not exceed.
                SimulateFrom(0, curEnergyInStorageKWH, state.extraBuyPlanPC, sg._bufZero, out state.failedBaseline, true, true);
                double priceLimitKwh = sg.PriceRawToEurPerKwh(priceLimitRAW);

                // Buy slots ordered by import price ascending.
                EnsureCapacityAndClear(ref sg._bufSlotsAsc, slotCount);
                int[] buySlotsAsc = sg._bufSlotsAsc;
                int buyCount = 0;
                // Insertion sort by import price; stopping on <= keeps equal prices in slot order.
                // Example: prices 0.3, 0.1 and 0.2 for slots 0 to 2 give the order 1, 2, 0. Slots
                // without a price or with NaN are left out, so buyCount can be below slotCount.
                for (int slot = 0; slot < slotCount; slot++)
                {
                    if (slot < sg._bufHasPriceBySlot.Length && sg._bufHasPriceBySlot[slot])
                    {
                        double price = sg._bufPriceKwhBySlot[slot];
                        if (!double.IsNaN(price))
                        {
                            int pos = buyCount;
                            for (; pos > 0; pos--)
                            {
                                int prev = buySlotsAsc[pos - 1];
                                if (sg._bufPriceKwhBySlot[prev] <= price)
                                    break;
                                buySlotsAsc[pos] = prev;
                            }
                            buySlotsAsc[pos] = slot;
                            buyCount++;
                        }
                    }
                }

                // Sell slots (all but the last) ordered by export price descending.
                EnsureCapacityAndClear(ref sg._bufArbSellSlots, slotCount);
                int[] sellSlotsDesc = sg._bufArbSellSlots;
                int sellCount = 0;
                // Same insertion sort, descending by export price, again keeping ties in slot
                // order. The last slot is never a sell candidate.
                for (int slot = 0; slot < slotCount; slot++)
                {
                    if (slot != slotCount - 1 && slot < sg._bufHasSellPriceBySlot.Length && sg._bufHasSellPriceBySlot[slot])
                    {
                        double price = sg._bufSellPriceKwhBySlot[slot];
                        if (!double.IsNaN(price))
                        {
                            int pos = sellCount;
                            for (; pos > 0; pos--)
                            {
                                int prev = sellSlotsDesc[pos - 1];
                                if (sg._bufSellPriceKwhBySlot[prev] >= price)
                                    break;
                                sellSlotsDesc[pos] = prev;
                            }
                            sellSlotsDesc[pos] = slot;
                            sellCount++;
                        }
                    }
                }

                for (int n = 0; n < sellCount; n++)
                {
                    int sellSlot = sellSlotsDesc[n];
                    double sellPrice = sg._bufSellPriceKwhBySlot[sellSlot];
                    double minFutureBuy = GetMinFutureImportPrice(sellSlot, sellPrice);
                    // GetMaxSellPriceFrom includes sellSlot itself, so the test below passes only
                    // when no later slot exports higher by more than EPS_PRICE. Example: 0.25 now
                    // and 0.30 later skips this slot.
                    double maxSellAhead = GetMaxSellPriceFrom(sellSlot);

                    // A slot is sold in only if no later slot sells higher and SellBeatsRestock approves the
                    // price against the cheapest later import.
                    if (!(sellPrice + EPS_PRICE >= maxSellAhead && SellBeatsRestock(sellPrice, minFutureBuy, 0.01)))
                        continue;

                    // The backup is taken before any change, so a rejected sell and its pre-buys
                    // can be undone with RestorePlans.
                    BackupPlans(ref state);
                    // Re-simulates with the plans accepted so far, so the SOC read below includes
                    // earlier accepted sells and buys.
                    SimulateFrom(0, Clean(curEnergyInStorageKWH), state.extraBuyPlanPC, state.sellPlanPC, out _, true, true);

                    double reserveAtSell = KeepReserve(reserveStart, sellSlot, minEnergyInStorageKWH);
                    // The last slot has no following slot, so the reserve at the sell slot is
                    // reused.
                    double reserveAfterSell = sellSlot + 1 < slotCount
                        ? KeepReserve(reserveStart, sellSlot + 1, minEnergyInStorageKWH)
                        : reserveAtSell;
                    double socBeforeSell = sellSlot == 0 ? curEnergyInStorageKWH : sg._bufSocSim[sellSlot - 1];
                    // Free capacity before the sell. Pre-buying needs an earlier slot, which is
                    // why sellSlot must be above 0.
                    double roomBeforeSell = maxEnergyInStorageKWH - socBeforeSell;

                    if (roomBeforeSell > EPS && sellSlot > 0)
                        PreBuyBeforeSell(sellSlot, sellPrice, roomBeforeSell, buySlotsAsc, buyCount, ref state);

                    SimulateFrom(0, Clean(curEnergyInStorageKWH), state.extraBuyPlanPC, state.sellPlanPC, out _, true, true);
                    // Energy that can be sold while keeping the reserve after the sell slot. When
                    // nothing is left, the plans are restored, which also drops the pre-buys just
                    // made.
                    double sellable = (sellSlot == 0 ? curEnergyInStorageKWH : sg._bufSocSim[sellSlot - 1]) - reserveAfterSell;
                    if (sellable <= EPS)
                    {
                        RestorePlans(ref state);
                        continue;
                    }

                    // A single slot's sell is capped by the lower of export and discharge power
                    // times the slot interval. Example: 5 kW export, 3 kW discharge and 0.25 h
                    // give 0.75 kWh.
                    double maxSellPerSlot = Math.Min(gridExportLimitKW, storageDischargeLimitKW) * sg._slotIntervalHours;
                    double sellAmount = sellable;
                    if (sellAmount > maxSellPerSlot)
                        sellAmount = maxSellPerSlot;

                    bool accepted = false;
                    // Each attempt restarts from the backup and redoes the pre-buy, so buys and
                    // sells from a rejected attempt never pile up. Only sellAmount carries over,
                    // and it shrinks between attempts.
                    for (int attempt = 0; attempt < 10 && sellAmount > EPS; attempt++)
                    {
                        RestorePlans(ref state);

                        if (roomBeforeSell > EPS && sellSlot > 0)
                        {
                            SimulateFrom(0, Clean(curEnergyInStorageKWH), state.extraBuyPlanPC, state.sellPlanPC, out _, true, true);
                            PreBuyBeforeSell(sellSlot, sellPrice, roomBeforeSell, buySlotsAsc, buyCount, ref state);
                        }

                        // Refreshes sg._bufSocSim with the pre-buys in place before the headroom
                        // check reads it.
                        SimulateAll(state.extraBuyPlanPC, state.sellPlanPC, out _, out _, out _, out _, out _, true, true);

                        // Do not sell below what the following slots up to the next cheap buy still need.
                        int horizonEnd = FindBuyHorizonEnd(sellSlot, sellPrice, priceLimitKwh);
                        double minHeadroom = double.PositiveInfinity;
                        double cumulativeDeficit = 0d;
                        // For each slot after the sell up to the horizon end, the floor is the
                        // larger of the demand keep and the minimum plus the deficit summed so
                        // far. The smallest SOC above that floor caps the sell. Example: SOC 8,
                        // minimum 2, summed deficit 3 and keep 4 give floor 5 and headroom 3.
                        for (int slot = sellSlot + 1; slot < horizonEnd; slot++)
                        {
                            double soc = slot == 0 ? curEnergyInStorageKWH : sg._bufSocSim[slot - 1];
                            double forecast = sg._slots[slot].Forecast.GetValueOrDefault();
                            double deficit = sg._slots[slot].Demand.GetValueOrDefault() - forecast;
                            if (deficit < 0d)
                                deficit = 0d;
                            cumulativeDeficit += deficit;

                            double keep = KeepForDemandFallback(reserveStart, slot, true, minEnergyInStorageKWH);
                            double needed = minEnergyInStorageKWH + cumulativeDeficit;
                            double floor = keep > needed ? keep : needed;
                            double headroom = soc - floor;
                            if (headroom < minHeadroom)
                                minHeadroom = headroom;
                        }

                        // Infinite headroom means no slot was checked because the horizon ends
                        // right after the sell slot, so no cap applies. Negative headroom is
                        // raised to zero.
                        if (!double.IsInfinity(minHeadroom))
                        {
                            if (minHeadroom < 0d)
                                minHeadroom = 0d;
                            if (sellAmount > minHeadroom + EPS)
                                sellAmount = minHeadroom;
                        }

                        double previousSell = state.sellPlanPC[sellSlot];
                        // The amount is added on top of any sell already planned for this slot.
                        state.sellPlanPC[sellSlot] = previousSell + sellAmount;
                        SimulateFrom(0, Clean(curEnergyInStorageKWH), state.extraBuyPlanPC, state.sellPlanPC, out _, true, true);

                        double socAfterSell = sg._bufSocSim[sellSlot];
                        // If the SOC after the sell falls below the following reserve, the
                        // shortfall is taken off and the next attempt retries with less.
                        if (socAfterSell < reserveAfterSell - EPS)
                        {
                            double shortfall = reserveAfterSell - socAfterSell;
                            if (shortfall > sellAmount)
                                shortfall = sellAmount;
                            sellAmount -= shortfall;
                        }
                        else
                        {
                            // The sell is kept only if a full simulation succeeds and failed
                            // energy stays within the baseline. The break leaves the plans holding
                            // this sell and its pre-buys.
                            if (SimulateFrom(0, Clean(curEnergyInStorageKWH), state.extraBuyPlanPC, state.sellPlanPC, out double failedWithSell, true, true)
                                && failedWithSell <= state.failedBaseline + EPS)
                            {
                                accepted = true;
                                break;
                            }

                            // Otherwise the amount shrinks by the added failed energy, and by at
                            // least EPS so the loop makes progress. Example: sell 3, baseline 1
                            // and failure 1.8 give 2.2 for the next attempt.
                            double excess = failedWithSell - state.failedBaseline;
                            if (excess <= EPS)
                                excess = EPS;
                            if (excess > sellAmount)
                                excess = sellAmount;
                            sellAmount -= excess;
                        }
                    }

                    // When every attempt was rejected or the amount reached zero, the last trial
                    // sell and pre-buys are undone.
                    if (!accepted)
                        RestorePlans(ref state);
                }
            }

            /// <summary>
            /// Spends up to room on earlier slots, cheapest import first. It takes only slots
            /// priced below the sell price by more than EPS_PRICE, lowers what is left by each
            /// applied amount, and stops once room is used up.
            /// </summary>
            private void PreBuyBeforeSell(int sellSlot, double sellPrice, double room, int[] buySlotsAsc, int buyCount, ref ArbitrageState state)
            {
                double remaining = room;
                for (int k = 0; k < buyCount && remaining > EPS; k++)
                {
                    int buySlot = buySlotsAsc[k];
                    if (buySlot < sellSlot
                        && sg._bufPriceKwhBySlot[buySlot] + EPS_PRICE < sellPrice
                        && TryPreBuy(buySlot, remaining, out double applied, ref state)
                        && applied > EPS)
                    {
                        remaining -= applied;
                    }
                }
            }

            /// <summary>
            /// Copies only the first slotCount entries, so the plan and backup arrays must be at
            /// least that long.
            /// </summary>
            internal void BackupPlans(ref ArbitrageState state)
            {
                Array.Copy(state.extraBuyPlanPC, state.extraBuyBackup, slotCount);
                Array.Copy(state.sellPlanPC, state.sellBackup, slotCount);
            }

            internal void RestorePlans(ref ArbitrageState state)
            {
                Array.Copy(state.extraBuyBackup, state.extraBuyPlanPC, slotCount);
                Array.Copy(state.sellBackup, state.sellPlanPC, slotCount);
            }

            /// <summary>
            /// Follows the same shrink-and-retry pattern as TryApplyFallbackBuy, with up to 12
            /// attempts, judged against failedBaseline and bounded by a SOC target. On false the
            /// plan is back where it started.
            /// </summary>
            internal bool TryPreBuy(int buySlot, double amount, out double applied, ref ArbitrageState state)
            {
                applied = 0d;
                if (amount <= EPS)
                    return true;

                double socBefore = buySlot == 0 ? curEnergyInStorageKWH : sg._bufSocSim[buySlot - 1];
                double tryAmount = amount;

                for (int attempt = 0; attempt < 12; attempt++)
                {
                    if (tryAmount <= EPS)
                        break;

                    // Leave room for the PV surplus that will still arrive.
                    double pvStillToCome = state.pvChargeCapFrom[buySlot];
                    // The target leaves room for the PV surplus still chargeable from this slot,
                    // but never drops below the slot's start reserve. Example: max 10, PV to come
                    // 3 and SOC before 4 give target 7 and room 3, so a try of 5 is cut to 3.
                    double socTarget = maxEnergyInStorageKWH - pvStillToCome;
                    if (socTarget < reserveStart[buySlot])
                        socTarget = reserveStart[buySlot];

                    double room = socTarget - socBefore;
                    if (room <= EPS)
                        break;
                    if (tryAmount > room)
                        tryAmount = room;

                    state.extraBuyPlanPC[buySlot] += tryAmount;
                    bool simulated = SimulateFrom(buySlot, socBefore, state.extraBuyPlanPC, sg._bufZero, out double failed, true, true);
                    if (simulated && failed <= state.failedBaseline + EPS)
                    {
                        applied = tryAmount;
                        return true;
                    }

                    state.extraBuyPlanPC[buySlot] -= tryAmount;
                    if (!simulated)
                        break;

                    double excess = failed - state.failedBaseline;
                    if (excess <= EPS)
                        break;
                    if (excess > tryAmount)
                        excess = tryAmount;
                    tryAmount -= excess;
                }

                return false;
            }

            /// <summary>
            /// Returns +Infinity when no later slot has a price, grid capacity and approval from
            /// SellBeatsRestock.
            /// </summary>
            internal double GetMinFutureImportPrice(int t, double sellP)
            {
                double minPrice = double.PositiveInfinity;
                // The scan starts after t, so the sell slot's own import price never counts. Slots
                // with grid capacity at or below EPS are skipped.
                for (int slot = t + 1; slot < slotCount; slot++)
                {
                    if (slot < sg._bufHasPriceBySlot.Length && sg._bufHasPriceBySlot[slot])
                    {
                        double price = sg._bufPriceKwhBySlot[slot];
                        if (!double.IsNaN(price) && SellBeatsRestock(sellP, price, 0d) && sg._bufGridCapBySlot[slot] > EPS && price < minPrice)
                            minPrice = price;
                    }
                }
                return minPrice;
            }

            /// <summary>
            /// Includes t0 itself and returns -Infinity when no slot from t0 on has a usable export
            /// price.
            /// </summary>
            internal double GetMaxSellPriceFrom(int t0)
            {
                double maxPrice = double.NegativeInfinity;
                bool found = false;
                for (int slot = t0; slot < slotCount; slot++)
                {
                    if (slot < sg._bufHasSellPriceBySlot.Length && sg._bufHasSellPriceBySlot[slot])
                    {
                        double price = sg._bufSellPriceKwhBySlot[slot];
                        if (!double.IsNaN(price))
                        {
                            if (!found || price > maxPrice)
                                maxPrice = price;
                            found = true;
                        }
                    }
                }

                if (!found)
                    return double.NegativeInfinity;
                return maxPrice;
            }

            /// <summary>
            /// The horizon ends at the first later slot whose import price is within the limit, no
            /// higher than the cheapest import after it, and approved by SellBeatsRestock. If no slot qualifies,
            /// it is slotCount.
            /// </summary>
            internal int FindBuyHorizonEnd(int tSell, double sellP, double priceLimitKwh)
            {
                // Only slots with a price and grid capacity above EPS are considered, and the
                // first match is returned.
                for (int slot = tSell + 1; slot < slotCount; slot++)
                {
                    if (slot < sg._bufHasPriceBySlot.Length && sg._bufHasPriceBySlot[slot] && sg._bufGridCapBySlot[slot] > EPS)
                    {
                        double price = sg._bufPriceKwhBySlot[slot];
                        if (!double.IsNaN(price) && !(price > priceLimitKwh + EPS_PRICE))
                        {
                            double minFuture = GetMinFutureImportPriceWithCapacity(slot, slotCount, sg._bufPriceKwhBySlot, sg._bufHasPriceBySlot, sg._bufGridCapBySlot, priceLimitKwh, 1e-09);
                            if (!(price > minFuture + EPS_PRICE) && SellBeatsRestock(sellP, price, 0d))
                                return slot;
                        }
                    }
                }
                return slotCount;
            }

            /// <summary>
            /// NaN failed energy counts as worse, and a NaN baseline accepts any other value. The
            /// tolerance is EPS or 0.01% of the baseline, whichever is larger; for a baseline of 50
            /// the relative part is 0.005.
            /// </summary>
            internal bool IsNotWorseThanBaseline(double failedSim)
            {
                if (double.IsNaN(failedSim))
                    return false;
                if (double.IsNaN(baselineFailedEnergy))
                    return true;

                double tolerance = Math.Max(EPS, Math.Abs(baselineFailedEnergy) * 0.0001);
                return failedSim <= baselineFailedEnergy + tolerance;
            }

            // Simulates the plans, then collects the import slots (cheapest first, ties: earlier slot)
            // before the first slot whose SOC reaches its demand floor. Returns the candidate count.
            private int CollectPostBuyCandidates(int startSlot, double[] extraBuyPlan, double[] sellPlan, double sellPriceEurPerKwh)
            {
                SimulateAll(extraBuyPlan, sellPlan, out _, out _, out _, out _, out _, true, true);

                // The horizon ends at the first slot after startSlot whose SOC is at or below
                // max(keep, minimum plus uncovered demand from startSlot through that slot).
                // Without such a slot, all later slots stay eligible.
                int horizonEnd = slotCount;
                for (int slot = startSlot + 1; slot < slotCount; slot++)
                {
                    double soc = slot == 0 ? curEnergyInStorageKWH : sg._bufSocSim[slot - 1];
                    double demandAhead = UncoveredDemandBetween(startSlot, slot + 1);
                    double keep = KeepForDemandFallback(reserveStart, slot, true, minEnergyInStorageKWH);
                    double floor = keep > minEnergyInStorageKWH + demandAhead ? keep : minEnergyInStorageKWH + demandAhead;
                    if (soc <= floor + EPS)
                    {
                        horizonEnd = slot;
                        break;
                    }
                }

                int count = 0;
                for (int slot = startSlot + 1; slot < horizonEnd; slot++)
                {
                    // Candidates need a price, a raw price within priceLimitRAW and approval from
                    // SellBeatsRestock. They are gathered in sg._bufIdxWork first.
                    if (sg._bufHasPriceBySlot[slot] && !(sg._bufPriceRawBySlot[slot] > priceLimitRAW + 1e-09))
                    {
                        double price = sg._bufPriceKwhBySlot[slot];
                        if (SellBeatsRestock(sellPriceEurPerKwh, price, 0d))
                            sg._bufIdxWork[count++] = slot;
                    }
                }

                if (count == 0)
                    return 0;

                // Selection sort in which a price lower by more than EPS_PRICE wins and prices
                // within EPS_PRICE go to the earlier slot. Example: 0.20 at slot 7 and 0.20 at
                // slot 4 put slot 4 first.
                for (int outer = 0; outer < count - 1; outer++)
                {
                    int best = outer;
                    double bestPrice = sg._bufPriceKwhBySlot[sg._bufIdxWork[outer]];
                    int bestSlot = sg._bufIdxWork[outer];

                    for (int inner = outer + 1; inner < count; inner++)
                    {
                        int slot = sg._bufIdxWork[inner];
                        double price = sg._bufPriceKwhBySlot[slot];
                        if (price < bestPrice - EPS_PRICE || (Math.Abs(price - bestPrice) <= EPS_PRICE && slot < bestSlot))
                        {
                            best = inner;
                            bestPrice = price;
                            bestSlot = slot;
                        }
                    }

                    if (best != outer)
                    {
                        int temp = sg._bufIdxWork[outer];
                        sg._bufIdxWork[outer] = sg._bufIdxWork[best];
                        sg._bufIdxWork[best] = temp;
                    }
                }

                EnsureCapacityAndClear(ref sg._bufPostBuyCandidates, slotCount);
                int[] candidates = sg._bufPostBuyCandidates;
                // Callers may rely only on the first count entries of the candidate buffer.
                for (int k = 0; k < count; k++)
                    candidates[k] = sg._bufIdxWork[k];

                return count;
            }

            /// <summary>
            /// First tries the sell as given and returns true without buying if failed energy is
            /// not worse than the baseline. Otherwise it raises candidates one by one to grid
            /// capacity, each on top of the previous, until a simulation is not worse. With
            /// commitBuys the raises go into extraBuyBase itself and stay there even when false is
            /// returned; without it a copy in sg._bufPostBuyWork is used. failedOut holds the last
            /// simulated value.
            /// </summary>
            internal bool TrySellWithPostBuy(int startSlot, double startSoc, double[] extraBuyBase, double[] sellPlanTry, double sellPriceEurPerKwh, bool commitBuys, out double failedOut)
            {
                failedOut = 0d;
                if (!SimulateFrom(startSlot, startSoc, extraBuyBase, sellPlanTry, out failedOut, false, false))
                    return false;
                if (IsNotWorseThanBaseline(failedOut))
                    return true;

                int candidateCount = CollectPostBuyCandidates(startSlot, extraBuyBase, sellPlanTry, sellPriceEurPerKwh);

                double[] buyPlan;
                if (commitBuys)
                {
                    buyPlan = extraBuyBase;
                }
                else
                {
                    EnsureCapacityAndClear(ref sg._bufPostBuyWork, slotCount);
                    buyPlan = sg._bufPostBuyWork;
                    Array.Copy(extraBuyBase, buyPlan, slotCount);
                }

                if (candidateCount == 0)
                    return false;

                int[] candidates = sg._bufPostBuyCandidates;
                for (int k = 0; k < candidateCount; k++)
                {
                    int slot = candidates[k];
                    double cap = Math.Max(0d, sg._gridCapOrZero(slot));
                    double planned = buyPlan[slot];
                    // A negative planned buy is reset to zero so the added amount fills the whole
                    // capacity. Example: cap 4 and planned 1 give add 3.
                    if (planned < 0d)
                    {
                        SetPlan(ref buyPlan[slot], 0d);
                        planned = 0d;
                    }

                    double add = cap - planned;
                    if (add <= EPS)
                        continue;

                    AddPlanDelta(ref buyPlan[slot], add);
                    if (SimulateFrom(startSlot, startSoc, buyPlan, sellPlanTry, out failedOut, false, false) && IsNotWorseThanBaseline(failedOut))
                        return true;
                }

                return false;
            }

            /// <summary>
            /// Unlike TrySellWithPostBuy, this tries every candidate and remembers the plan whose
            /// failed energy beats the best so far by more than EPS. Raises accumulate in the work
            /// copy, so later candidates are tested on top of earlier ones, even those that did not
            /// help.
            /// </summary>
            internal bool TryImproveWithPostBuy(int startSlot, double startSoc, double[] extraBuyPlanIn, double[] sellPlanIn, double sellPriceEurPerKwh, out double improvedFailedOut)
            {
                // Stays +Infinity when the first simulation fails; otherwise it ends at or below
                // the starting failed energy.
                improvedFailedOut = double.PositiveInfinity;
                if (!SimulateFrom(startSlot, startSoc, extraBuyPlanIn, sellPlanIn, out double baseFailed, false, false))
                    return false;

                double bestFailed = baseFailed;
                double[] bestPlan = null;

                int candidateCount = CollectPostBuyCandidates(startSlot, extraBuyPlanIn, sellPlanIn, sellPriceEurPerKwh);
                if (candidateCount == 0)
                {
                    improvedFailedOut = bestFailed;
                    return false;
                }

                int[] candidates = sg._bufPostBuyCandidates;
                EnsureCapacityAndClear(ref sg._bufPostBuyWork, slotCount);
                double[] workPlan = sg._bufPostBuyWork;
                Array.Copy(extraBuyPlanIn, workPlan, slotCount);

                if (sg.Trace)
                    sg.TraceDiagServer($"[SELL-POSTBUY-IMPROVE] startSlot={startSlot} baseFailed={baseFailed:F2} sellPrice={sellPriceEurPerKwh:F4} candidates={candidateCount}");

                for (int k = 0; k < candidateCount; k++)
                {
                    int slot = candidates[k];
                    double cap = Math.Max(0d, sg._bufGridCapBySlot[slot]);
                    double planned = workPlan[slot];
                    if (planned < 0d)
                    {
                        SetPlan(ref workPlan[slot], 0d);
                        planned = 0d;
                    }

                    double add = cap - planned;
                    if (add <= EPS)
                        continue;

                    AddPlanDelta(ref workPlan[slot], add);
                    if (SimulateFrom(startSlot, startSoc, workPlan, sellPlanIn, out double failed, false, false) && failed + EPS < bestFailed)
                    {
                        bestFailed = failed;
                        // A clone is taken because the work plan keeps changing as later
                        // candidates are added.
                        bestPlan = (double[])workPlan.Clone();

                        if (sg.Trace)
                            sg.TraceDiagServer($"[SELL-POSTBUY-IMPROVE-BEST] slot={slot} add={add:F2} bestFailed={bestFailed:F2}");

                        // Failed energy at or below EPS leaves nothing to improve, so the search
                        // stops.
                        if (bestFailed <= EPS)
                            break;
                    }
                }

                if (bestPlan != null)
                {
                    // Only the best plan is written back into the caller's array; when nothing
                    // improved, that array is untouched.
                    Array.Copy(bestPlan, extraBuyPlanIn, slotCount);
                    improvedFailedOut = bestFailed;

                    if (sg.Trace)
                        sg.TraceDiagServer($"[SELL-POSTBUY-IMPROVE-APPLY] improvedFailed={bestFailed:F2} (from {baseFailed:F2})");

                    return true;
                }

                improvedFailedOut = bestFailed;
                return false;
            }

            /// <summary>
            /// A sell at curSellIdx is infeasible if a later slot with a planned sell, whose import
            /// price is more than EPS_PRICE above this sell price, lacks energy above the minimum
            /// to cover that sell. socSim is indexed by the later slot itself. Example: socSim 5,
            /// minimum 2 and a later sell of 4 give 3 &lt; 4, so false.
            /// </summary>
            internal bool IsSellFeasible(int curSellIdx, double[] socSim, double[] sellTry)
            {
                double sellPrice = sg._bufSellPriceKwhBySlot[curSellIdx];
                for (int slot = curSellIdx + 1; slot < slotCount; slot++)
                {
                    double futureSell = sellTry[slot];
                    if (futureSell <= EPS)
                        continue;
                    if (sg._bufPriceKwhBySlot[slot] <= sellPrice + EPS_PRICE)
                        continue;
                    if (socSim[slot] - minEnergyInStorageKWH + EPS < futureSell)
                        return false;
                }
                return true;
            }

            /// <summary>
            /// Runs up to 12 passes, each simulating, finding the first slot whose SOC exceeds the
            /// maximum, and cutting extra buys by the overflow from that slot back towards slot 0.
            /// Example: max 10 and SOC 11 at slot 4, with buys of 0.4 at slot 4 and 2 at slot 3,
            /// leave 0 and 1.4. Later passes catch later slots, and the sell plan is never changed.
            /// </summary>
            internal void ClampOverfill(double[] extraBuyPlanClamp, double[] sellPlanClamp)
            {
                for (int pass = 0; pass < 12; pass++)
                {
                    SimulateFrom(0, curEnergyInStorageKWH, extraBuyPlanClamp, sellPlanClamp, out _, true, true);

                    int overSlot = -1;
                    double overflow = 0d;
                    for (int slot = 0; slot < slotCount; slot++)
                    {
                        double soc = sg._bufSocSim[slot];
                        if (soc > maxEnergyInStorageKWH + EPS)
                        {
                            overSlot = slot;
                            overflow = soc - maxEnergyInStorageKWH;
                            break;
                        }
                    }

                    if (overSlot < 0 || overflow <= EPS)
                        return;

                    // Take back extra buys from the overflowing slot backwards.
                    for (int slot = overSlot; slot >= 0 && overflow > EPS; slot--)
                    {
                        double buy = extraBuyPlanClamp[slot];
                        if (buy <= EPS)
                            continue;

                        double cut = Math.Min(buy, overflow);
                        extraBuyPlanClamp[slot] = Clean(buy - cut);
                        overflow = Clean(overflow - cut);
                    }

                    // Overflow that no earlier buy covers cannot be removed here, so clamping
                    // ends.
                    if (overflow > EPS)
                        return;
                }
            }
        }

        /// <summary>
        /// State for TryApplyFallbackBuy: the buy plan it edits in place, and curFailed, the failed
        /// energy an added buy must not exceed.
        /// </summary>
        private struct FallbackBuyState
        {
            public double[] extraBuyPlanPC;
            public double curFailed;
            public int orderedBuyCount;
            public int[] orderedByBuyPrice;
        }

        /// <summary>
        /// Per-run state of RunArbitrage: the live plans, their backups for rollback, the PV
        /// surplus still chargeable from each slot in slotCount+1 entries, and the baseline failed
        /// energy.
        /// </summary>
        private struct ArbitrageState
        {
            public double[] extraBuyPlanPC;
            public double[] extraBuyBackup;
            public double[] sellPlanPC;
            public double[] sellBackup;
            public double[] pvChargeCapFrom;
            public double failedBaseline;
        }

        private struct CandItem
        {
            public int Idx;
            public double SellValue;
        }

        /// <summary>
        /// Values are assigned explicitly rather than by position, so reordering members does not
        /// change them. They fall into a low range from 1 to 32 and a high range from 235 to 254.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            TTForecasts = 10,
            TTDemands = 11,
            ENTSOEPricesLink = 12,
            GridImportLimitKW = 13,
            PriceLimitRAW = 14,
            CurEnergyInStorageKWH = 15,
            MaxEnergyInStorageKWH = 16,
            PowerRequiredKWH = 17,
            StatusForecasts = 18,
            StatusDemands = 19,
            StatusPrices = 20,
            NetUsageDischargeCostCENTKW = 21,
            NewCostInStorageEUR = 22,
            AllocCostEUR = 23,
            AllocEnergyKWH = 24,
            FailedEnergyKWH = 25,
            FirstFailHour = 26,
            TotalForecastKWH = 27,
            TotalDemandKWH = 28,
            PlusDemandPerHourKWH = 29,
            CurCostInStorageEUR = 30,
            NewAveragePriceRAW = 31,
            NetUsageChargeCostCENTKW = 9,
            MinEnergyInStorageKWH = 8,
            GridExportLimitKW = 7,
            DischargeRevenueEUR = 6,
            DischargeEnergyKWH = 5,
            StorageChargeLimitKW = 4,
            NewEnergyInStorageKWH = 3,
            HighPowerWinterTTLinks = 254,
            HighPowerAutumnTTLinks = 253,
            HighPowerSummerTTLinks = 252,
            HighPowerSpringTTLinks = 251,
            HighPowerTTActive = 250,
            FixedExportPriceCENTKW = 244,
            CostAfterOpt = 242,
            CostBeforeOpt = 243,
            UseGrid2Storage = 235,
            UseStorage2Grid = 236,
            UsePVPlus2Storage = 237,
            UsePVPlus2Grid = 238,
            UseStorage2Demand = 239,
            CostWithoutStorage = 241,
            FixedImportPriceCENTKW = 245,
            StorageEfficiency = 246,
            StorageUsageCostCENTKW = 247,
            StorageDischargeLimitKW = 248,
            HighPowerGridImportLimitKW = 249,
            GridPowerKW = 32,
        }
    }
}
