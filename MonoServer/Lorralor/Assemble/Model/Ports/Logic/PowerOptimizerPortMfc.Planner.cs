/*
 * Plans how a storage battery is charged, discharged and sold from over a run of time slots, and
 * holds the port's helpers for schedules, price units, serialization and tests. The nested
 * SellArbitragePlanner reads price, sell-price, grid-cap and slot arrays from its owning port
 * through the sg field. It replays a given extra-buy plan and sell plan slot by slot and writes
 * state of charge, grid request and storage power into caller arrays and the port's per-slot
 * buffers. A simulation changes planner fields such as remainingHeadroomSellKwh and
 * executedPreSellBySlot, as well as the port's _bufSellPlan, so repeated calls do not start from
 * the same state. ReduceSellsUntilNoDeficit hands the strict simulation and the min-SoC clamp to
 * core routines on the port as callbacks.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;
using Lorralor.Assemble.Model.Communication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Lorralor.Assemble.Model.Ports.Logic
{
	public partial class PowerOptimizerPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
	{
		/// <summary>
		/// Per-slot record; the planner code here reads only Forecast, Demand and IsHighPowerSlot,
		/// and it treats a missing forecast or demand as zero.
		/// </summary>
		public class SlotInfo
		{
			public DateTime TimestampUtc;
			public double EnergyLeft;
			public double? Price;
			public double? Forecast;
			public double? Demand;
			public double SlotEnergyKwh;
			public double Required;
			public bool IsHighPowerSlot;
			public bool HighPowerInitialized;
		}

		/// <summary>
		/// Groups four per-slot arrays; the constructor keeps the given references, so writes
		/// through this object land in the caller's arrays.
		/// </summary>
		private sealed class SimCtx
		{
			public readonly double[] Soc;
			public readonly double[] Req;
			public readonly double[] Power;
			public readonly double[] DemandDisplace;

			public SimCtx(double[] soc, double[] req, double[] power, double[] demandDisplace)
			{
				Soc = soc;
				Req = req;
				Power = power;
				DemandDisplace = demandDisplace;
			}
		}

		private static readonly TimeSpan _minSocDeviationReoptInterval = TimeSpan.FromSeconds(30);

		private sealed partial class SellArbitragePlanner
		{
			/// <summary>
			/// Limits in kW are turned into per-slot kWh by multiplying with sg.SlotHours(slot);
			/// energies are in kWh.
			/// </summary>
			public double highPowerGridLimitKW;
			public double gridImportLimitKW;
			public double gridExportLimitKW;
			public double netUsageChargeCostKWH;
			public double storageUsageCostKWH;
			public double etaStorage;
			public double netUsageDischargeCostKWH;
			public int slotCount;
			public double minEnergyInStorageKWH;
			/// <summary>
			/// SimulateAllInto reads reserveStart[p + 1] for every slot p, so this array must hold
			/// at least slotCount + 1 entries.
			/// </summary>
			public double[] reserveStart;
			public double storageAvgPriceEurPerKwh;
			public double[] futureBestPriceRaw;
			public double curEnergyInStorageKWH;
			public double maxEnergyInStorageKWH;
			public double priceLimitRAW;
			public double storageChargeLimitKW;
			public double minSoc;
			public double[] pvHeadroomNeedStored;
			public int firstPvSurplusSlot;
			public bool[] headroomSellSlots;
			public double storageDischargeLimitKW;
			public double pvSpillAvgNetExportValueKwh;
			public double[] finalPrePvSellPlan;
			public double[] executedPreSellBySlot;
			/// <summary>
			/// Shared sell budget across slots; SimulateAllInto lowers it as sells execute, and the
			/// lowered value stays for later calls.
			/// </summary>
			public double remainingHeadroomSellKwh;
			public double cycleCostEurPerKwh;
			public double baselineFailedEnergy;
			public PowerOptimizerPortMfc sg;

			/// <summary>
			/// Per-slot import cap: a 10 kW limit over a 0.25 h slot gives 2.5 kWh; high-power
			/// slots use the separate high-power limit.
			/// </summary>
			internal double GridImportCapKwh(int sidx, SlotInfo s)
			{
				double gridLim = (s.IsHighPowerSlot ? highPowerGridLimitKW : gridImportLimitKW);
				return gridLim * sg.SlotHours(sidx);
			}

			internal double GridExportCapKwh(int sidx)
			{
				// A non-positive export limit means nothing may be exported.
				if (gridExportLimitKW <= 0.0)
				{
					return 0.0;
				}
				return gridExportLimitKW * sg.SlotHours(sidx);
			}

			/// <summary>
			/// Cost of putting 1 kWh back into storage and getting it out again: buy price plus
			/// charge fee plus storage fee, divided by efficiency, then discharge fee plus storage
			/// fee again. Example: (0.20 + 0.05 + 0.01) / 0.9 = 0.289, plus 0.03 + 0.01 gives
			/// 0.329. A NaN or infinite price gives +infinity, which callers read as "cannot
			/// restock".
			/// </summary>
			internal double RestockCostKwh(double futureBuyPriceKwh)
			{
				if (double.IsNaN(futureBuyPriceKwh) || double.IsInfinity(futureBuyPriceKwh))
				{
					return double.PositiveInfinity;
				}
				double value = futureBuyPriceKwh + netUsageChargeCostKWH + storageUsageCostKWH;
				// Efficiency at or below EPS skips the division so the cost stays finite.
				if (etaStorage > EPS)
				{
					value /= etaStorage;
				}
				return value + netUsageDischargeCostKWH + storageUsageCostKWH;
			}

			/// <summary>
			/// True when the sell price minus the discharge fee beats the restock cost plus margin
			/// plus EPS_PRICE. Example: selling at 0.40 with a 0.03 fee gives 0.37, which beats a
			/// 0.329 restock cost. It always returns false when the restock cost is infinite or
			/// NaN.
			/// </summary>
			internal bool SellBeatsRestock(double sellPriceKwh, double futureBuyPriceKwh, double marginKwh = 0.0)
			{
				double restockCost = RestockCostKwh(futureBuyPriceKwh);
				if (double.IsInfinity(restockCost) || double.IsNaN(restockCost))
				{
					return false;
				}
				return (sellPriceKwh - netUsageDischargeCostKWH) > (restockCost + marginKwh + EPS_PRICE);
			}

			/// <summary>
			/// Returns the first slot strictly after the start whose buy price makes a sell at
			/// sellPriceKwh beat restocking. It returns slotCount when no slot qualifies or the
			/// sell price is NaN.
			/// </summary>
			internal int FindRebuySlot(int startSlotExclusive, double sellPriceKwh)
			{
				if (double.IsNaN(sellPriceKwh))
				{
					return slotCount;
				}
				for (int i = startSlotExclusive + 1; i < slotCount; i++)
				{
					if (sg._bufHasPriceBySlot[i] && SellBeatsRestock(sellPriceKwh, sg._bufPriceKwhBySlot[i]))
					{
						return i;
					}
				}
				return slotCount;
			}

			/// <summary>
			/// Sums demand minus PV over slots strictly between the two bounds, with the upper
			/// bound clamped to slotCount. A PV surplus in one slot does not offset deficits in
			/// other slots.
			/// </summary>
			internal double UncoveredDemandBetween(int startSlotExclusive, int stopSlotExclusive)
			{
				double totalDemandKwh = 0.0;
				int endSlot = stopSlotExclusive > slotCount ? slotCount : stopSlotExclusive;
				for (int i = startSlotExclusive + 1; i < endSlot; i++)
				{
					double pv = sg._slots[i].Forecast.GetValueOrDefault();
					double net = sg._slots[i].Demand.GetValueOrDefault() - pv;
					if (net > 0.0)
					{
						totalDemandKwh += net;
					}
				}
				return totalDemandKwh;
			}

			/// <summary>
			/// The minimum storage energy, raised to reserveStart at this slot when that is higher.
			/// A null array or an index out of range falls back to the minimum.
			/// </summary>
			internal double KeepKwhAt(int slotIndex)
			{
				double keep = minEnergyInStorageKWH;
				if (reserveStart != null && slotIndex >= 0 && slotIndex < reserveStart.Length && reserveStart[slotIndex] > keep)
				{
					keep = reserveStart[slotIndex];
				}
				return keep;
			}

			/// <summary>
			/// Sums only positive planned extra buys strictly between the bounds; a null plan
			/// yields 0.
			/// </summary>
			internal double PlannedExtraBuyBetween(int startSlotExclusive, int stopSlotExclusive)
			{
				if (sg._bufExtraBuyPlan == null)
				{
					return 0.0;
				}
				int endSlot = stopSlotExclusive > slotCount ? slotCount : stopSlotExclusive;
				double total = 0.0;
				for (int i = startSlotExclusive + 1; i < endSlot; i++)
				{
					double extra = sg._bufExtraBuyPlan[i];
					if (extra > 0.0)
					{
						total += extra;
					}
				}
				return total;
			}

			/// <summary>
			/// Energy that may be sold now: SOC minus the keep level, the uncovered demand up to
			/// the rebuy slot, and the planned extra buys up to that slot. Example: SOC 10, keep 2,
			/// demand 3, extra buys 1 gives 4. The result can be negative, and the three out values
			/// return the pieces.
			/// </summary>
			internal double SellableKwh(int slotIndex, double socKwh, double sellPriceKwh, out int rebuildSlotOut, out double demandCarryOut, out double committedBuyReserveOut)
			{
				rebuildSlotOut = FindRebuySlot(slotIndex, sellPriceKwh);
				demandCarryOut = UncoveredDemandBetween(slotIndex, rebuildSlotOut);
				committedBuyReserveOut = PlannedExtraBuyBetween(slotIndex, rebuildSlotOut);
				double keepSocKwh = KeepKwhAt(slotIndex);
				return socKwh - (keepSocKwh + demandCarryOut + committedBuyReserveOut);
			}

			/// <summary>
			/// Decides whether PV surplus should charge storage (true) or be exported (false).
			/// Charging wins when SOC is below the slot reserve, when there is no sell price, when
			/// the net sell value is not positive, or when it is below the stored energy's average
			/// price minus twice the storage fee. It also wins when a later best price beats the
			/// current sell by more than the restock margin.
			/// </summary>
			internal bool PvSurplusShouldCharge(int i, double socS)
			{
				if (socS + 1e-9 < reserveStart[i])
				{
					return true;
				}
				if (!sg._bufHasSellPriceBySlot[i])
				{
					return true;
				}

				double sellPriceKwh = sg._bufHasSellPriceBySlot[i] ? sg._bufSellPriceKwhBySlot[i] : 0.0;
				double netSellValueKwh = sellPriceKwh - netUsageDischargeCostKWH;
				if (netSellValueKwh <= 1e-9)
				{
					return true;
				}

				double sewingCost = storageAvgPriceEurPerKwh - storageUsageCostKWH - storageUsageCostKWH;
				if (netSellValueKwh + 1e-9 < sewingCost)
				{
					return true;
				}

				// The future best price is in raw units and is converted before it is compared;
				// without a next slot it counts as 0, which skips the test.
				double futurePriceBySlot = (i + 1 < futureBestPriceRaw.Length) ? FutureBestNext(futureBestPriceRaw, i) : 0.0;
				if (futurePriceBySlot > 0.0)
				{
					double futureSellGainKwh = sg.PriceRawToEurPerKwh(futurePriceBySlot) - sellPriceKwh;
					double restockMarginKwh = RestockCostKwh(sellPriceKwh) - netSellValueKwh;
					if (futureSellGainKwh > (restockMarginKwh + 1e-9))
					{
						return true;
					}
				}

				return false;
			}

			/// <summary>
			/// Replays the plans from the current storage energy. Each slot goes through PV to
			/// demand, PV charging, storage discharge for demand, grid import up to the cap, sells,
			/// netting and extra buys. When SOC leaves the range from minSoc to the ceiling, it
			/// returns false at once unless allowFail is set. With allowFail, the excess counts as
			/// failed energy and SOC is clamped. After an early false, output arrays hold values
			/// only up to the failing slot.
			/// </summary>
			internal bool SimulateAllInto(double[] extraBuy, double[] sell,
				double[] socSim, double[] reqSim, double[] powerSim,
				out double failedSim, out double storageDeficitEnergyKwh, out double peakStorageDeficitKwhPerSlot,
				out double peakFailedDemandKwhPerSlot, out int firstFailedSlot, bool demandFirst = false, bool allowFail = false)
			{
				failedSim = 0.0;
				storageDeficitEnergyKwh = 0.0;
				peakStorageDeficitKwhPerSlot = 0.0;
				peakFailedDemandKwhPerSlot = 0.0;
				firstFailedSlot = -1;
				// Cleared so slots the loop never reaches, after an early return, read as zero.
				Array.Clear(sg._bufSellAppliedSim, 0, slotCount);
				Array.Clear(sg._bufDemandDisplaceSim, 0, slotCount);
				Array.Clear(sg._bufPvChargeSim, 0, slotCount);
				Array.Clear(sg._bufPvExportSim, 0, slotCount);
				double soc = Clean(curEnergyInStorageKWH);
				double ceiling = maxEnergyInStorageKWH;
				EnsureCapacityAndClear(ref sg._bufTmpDischargeValueKwh, slotCount);
				// One extra entry holds the zero sentinel at index slotCount for the suffix-max
				// pass.
				EnsureCapacityAndClear(ref sg._bufFutureMaxDischargeValueKwh, slotCount + 1);
				double[] tmpDischargeValueKwh = sg._bufTmpDischargeValueKwh;
				double[] futureMaxDischargeValueKwh = sg._bufFutureMaxDischargeValueKwh;
				EnsureCapacityAndClear(ref sg._bufTmpDemandValueKwh, slotCount);
				EnsureCapacityAndClear(ref sg._bufFutureMaxDemandValueKwh, slotCount + 1);
				double[] tmpDemandValueKwh = sg._bufTmpDemandValueKwh;
				double[] futureMaxDemandValueKwh = sg._bufFutureMaxDemandValueKwh;
				// Value of discharging 1 kWh in each slot. Covering net demand is worth the buy
				// price plus the charge fee when a price exists, selling is worth the sell price
				// minus the discharge fee with a floor of 0, and the higher of the two is kept.
				for (int p = 0; p < slotCount; p++)
				{
					SlotInfo s = sg._slots[p];
					double pv = s.Forecast.GetValueOrDefault();
					double dem = s.Demand.GetValueOrDefault();
					double netDemandKwh = dem - Math.Min(dem, pv);
					if (netDemandKwh < 0.0)
					{
						netDemandKwh = 0.0;
					}
					double demandValueOfFuture = (netDemandKwh > EPS && sg._bufHasPriceBySlot[p])
						? (sg._bufPriceKwhBySlot[p] + netUsageChargeCostKWH)
						: 0.0;
					tmpDemandValueKwh[p] = demandValueOfFuture;
					double sellValue = 0.0;
					if (sg._bufHasSellPriceBySlot[p])
					{
						sellValue = sg._bufSellPriceKwhBySlot[p] - netUsageDischargeCostKWH;
						if (sellValue < 0.0) sellValue = 0.0;
					}
					tmpDischargeValueKwh[p] = Math.Max(demandValueOfFuture, sellValue);
				}

				// Suffix maximum: entry i is the best value from slot i onward. Example: values
				// [0.1, 0.3, 0.2] give [0.3, 0.3, 0.2, 0].
				futureMaxDischargeValueKwh[slotCount] = 0.0;
				for (int i = slotCount - 1; i >= 0; i--)
				{
					futureMaxDischargeValueKwh[i] = Math.Max(
						tmpDischargeValueKwh[i],
						futureMaxDischargeValueKwh[i + 1]);
				}

				futureMaxDemandValueKwh[slotCount] = 0.0;
				for (int i = slotCount - 1; i >= 0; i--)
				{
					futureMaxDemandValueKwh[i] = Math.Max(
						tmpDemandValueKwh[i],
						futureMaxDemandValueKwh[i + 1]);
				}
				// Price limit in EUR/kWh; buying at or below it lets an extra buy stay in the
				// plan.
				double maxRetainableEurPerKwh = sg.PriceRawToEurPerKwh(priceLimitRAW);
				for (int p = 0; p < slotCount; p++)
				{
					SlotInfo s = sg._slots[p];
					double pv = s.Forecast.GetValueOrDefault();
					double dem = s.Demand.GetValueOrDefault();
					double chargeCeilingSoc = ceiling;
					// Look ahead: next slot cannot sell PV profitably → leave room for its PV surplus
					if (p + 1 < slotCount && sg._bufHasSellPriceBySlot[p + 1] &&
						(sg._bufSellPriceKwhBySlot[p + 1] - netUsageDischargeCostKWH) <= 1e-9)
					{
						double nextPv = sg._slots[p + 1].Forecast.GetValueOrDefault();
						double nextDem = sg._slots[p + 1].Demand.GetValueOrDefault();
						double futureExportEnergyKwh = Math.Max(0.0, nextPv - nextDem) * sg._slotIntervalHours;
						double chargeLimitNextSlotKwh = storageChargeLimitKW * sg.SlotHours(p);
						double maxChargeInNextKwh = Math.Min(futureExportEnergyKwh, chargeLimitNextSlotKwh);
						if (maxChargeInNextKwh > EPS)
						{
							// Example: ceiling 10 kWh and 3 kWh chargeable next slot gives a
							// charge ceiling of 7, but never below minSoc.
							double chargeCeilingSocKwh = ceiling - maxChargeInNextKwh;
							if (chargeCeilingSocKwh < minSoc)
							{
								chargeCeilingSocKwh = minSoc;
							}
							chargeCeilingSoc = chargeCeilingSocKwh;
						}
					}
					// Energy above which storage would crowd out later PV. Example: max 10, need 4
					// gives 6; SOC 6.5 exceeds 6 + 0.2, so holding is required. Preserving only
					// applies before the first PV surplus slot.
					double pvHeadroomExtraSoc = maxEnergyInStorageKWH - pvHeadroomNeedStored[p];
					bool pvHeadroomRequiresHolding = pvHeadroomNeedStored[p] > EPS && soc > pvHeadroomExtraSoc + 0.2;
					bool preserveForPvHeadroom = pvHeadroomRequiresHolding && firstPvSurplusSlot >= 0 && p < firstPvSurplusSlot;
					double gridBuyCapKwh = Math.Max(0.0, sg._bufGridCapBySlot[p]);
					double futureBuyPriceFromCapacityEurPerKwh = GetMinFutureImportPriceWithCapacity(p, slotCount, sg._bufPriceKwhBySlot, sg._bufHasPriceBySlot, sg._bufGridCapBySlot, maxRetainableEurPerKwh, 1e-9);
					// Extra buys survive only if this slot is not preserving headroom, has a price
					// within the retain limit, and is not dearer than the future import price from
					// GetMinFutureImportPriceWithCapacity.
					bool canHoldForCheaperBuy = !preserveForPvHeadroom
						&& sg._bufHasPriceBySlot[p]
						&& sg._bufPriceKwhBySlot[p] <= maxRetainableEurPerKwh + EPS_PRICE
						&& sg._bufPriceKwhBySlot[p] <= futureBuyPriceFromCapacityEurPerKwh + EPS_PRICE;
					// Infinite without a price, so netting never prefers importing in an unpriced
					// slot.
					double gridBuyValueKwh = sg._bufHasPriceBySlot[p] ? (sg._bufPriceKwhBySlot[p] + netUsageChargeCostKWH) : double.PositiveInfinity;
					double sellValueKwh = 0.0;
					if (sg._bufHasSellPriceBySlot[p])
					{
						sellValueKwh = sg._bufSellPriceKwhBySlot[p] - netUsageDischargeCostKWH;
						if (sellValueKwh < 0.0) sellValueKwh = 0.0;
					}
					double extraBuyKwh = Math.Max(0.0, extraBuy[p]);
					double sellKwh = Math.Max(0.0, sell[p]);
					bool allowHeadroomExport = headroomSellSlots != null && p >= 0 && p < headroomSellSlots.Length && headroomSellSlots[p];
					// A planned sell is dropped when it is worth less than keeping the energy for
					// later demand, net of restock cost. Example: future demand value 0.40,
					// restock 0.30, net 0.10; a sell value of 0.08 drops the sell. Headroom slots
					// skip this test.
					if (sellKwh > EPS && sellValueKwh > EPS && !allowHeadroomExport)
					{
						double futureRestockBestRaw = futureMaxDemandValueKwh[Math.Min(p + 1, slotCount)];
						double futureRestockBestEur = futureBuyPriceFromCapacityEurPerKwh;
						double futureRestockBestNet = double.PositiveInfinity;
						if (!double.IsInfinity(futureRestockBestEur) && !double.IsNaN(futureRestockBestEur))
						{
							futureRestockBestNet = RestockCostKwh(futureRestockBestEur);
						}
						// With no finite restock cost, the raw future demand value is the bar to
						// beat.
						double netRestockValueKwh = futureRestockBestRaw;
						if (!double.IsInfinity(futureRestockBestNet))
						{
							netRestockValueKwh = futureRestockBestRaw - futureRestockBestNet;
							if (netRestockValueKwh < 0.0) netRestockValueKwh = 0.0;
						}
						if (sellValueKwh + EPS_PRICE < netRestockValueKwh)
						{
							sellKwh = 0.0;
						}
					}
					// Per-slot budgets passed by ref, so every charge or discharge later in this
					// slot draws from the same amount.
					double chargeLimitKwh = storageChargeLimitKW * sg.SlotHours(p);
					double dischargeLimitKwh = storageDischargeLimitKW * sg.SlotHours(p);

					// PV covers demand first; the remaining PV may charge the storage.
					double exportEnergy = Math.Min(pv, dem);
					double remainingPvForCharge = pv - exportEnergy;
					double remainingDemand = dem - exportEnergy;
					bool pvExportPreferred = false;
					double pvChargeKwh = 0.0;
					// Surplus that is not charged marks the slot as export-preferred, which can
					// start a PV-spill sell below.
					if (remainingPvForCharge > EPS)
					{
						bool pvChargePreferred = PvSurplusShouldCharge(p, soc);
						pvExportPreferred = !pvChargePreferred;
						if (pvChargePreferred)
						{
							pvChargeKwh = ApplyCharge(ref soc, remainingPvForCharge, ref chargeLimitKwh, chargeCeilingSoc, etaStorage);
						}
					}

					double displacedKwh = 0.0;
					// First discharge pass. Storage covers demand when this slot's discharge value
					// matches the best future value, when the price exceeds the retain limit, or
					// when headroom holding is required. It is skipped when a planned sell here is
					// worth more than grid power, so the energy stays for that sell.
					if (remainingDemand > EPS)
					{
						bool importHoldingForCheaperSlots = false;
						double currentGridPriceForHolding = sg._bufHasPriceBySlot[p]
							? sg._bufPriceKwhBySlot[p]
							: double.NegativeInfinity;
						bool allowBuyForStorage = tmpDischargeValueKwh[p] + EPS_PRICE >= futureMaxDischargeValueKwh[p]
							|| (sg._bufHasPriceBySlot[p] && currentGridPriceForHolding > maxRetainableEurPerKwh + EPS_PRICE);

						if (((allowBuyForStorage) || pvHeadroomRequiresHolding))
						{
							importHoldingForCheaperSlots = true;
						}

						if (importHoldingForCheaperSlots && sellKwh > EPS && sellValueKwh > gridBuyValueKwh + EPS_PRICE)
						{
							importHoldingForCheaperSlots = false;
						}

						if (importHoldingForCheaperSlots)
						{
							double demandKeepSocKwh = KeepForDemandDisplace(reserveStart, p, minSoc);
							displacedKwh = ApplyDischarge(ref soc, demandKeepSocKwh, remainingDemand, ref dischargeLimitKwh);
							if (displacedKwh > EPS)
							{
								remainingDemand -= displacedKwh;
							}
						}
					}

					double gridToStorExtra = 0.0;
					// Second pass: in a priced slot, discharge only if holding is required or the
					// price beats the cheapest future import plus twice the storage fee. A NaN
					// future price becomes minus infinity, which allows it; an unpriced slot
					// always allows it.
					if (remainingDemand > EPS)
					{
						bool allowDischargeForDemand = true;
						if (sg._bufHasPriceBySlot[p])
						{
							double currentGridPriceKwh = sg._bufPriceKwhBySlot[p];
							double minFutureImportPriceEurPerKwh = GetMinFutureImportPriceWithCapacity(p, slotCount, sg._bufPriceKwhBySlot, sg._bufHasPriceBySlot, sg._bufGridCapBySlot, sg.PriceRawToEurPerKwh(priceLimitRAW), 1e-9);
							double futureRestockCostKwh = (double.IsNaN(minFutureImportPriceEurPerKwh) ? double.NegativeInfinity : minFutureImportPriceEurPerKwh) + 2.0 * storageUsageCostKWH;
							allowDischargeForDemand =
								pvHeadroomRequiresHolding || currentGridPriceKwh > futureRestockCostKwh + EPS_PRICE;
						}
						if (allowDischargeForDemand)
						{
							double demandKeepSocKwh = KeepForDemandFallback(reserveStart, p, demandFirst, minSoc);
							double fallbackKwh = ApplyDischarge(ref soc, demandKeepSocKwh, remainingDemand, ref dischargeLimitKwh);
							if (fallbackKwh > EPS)
							{
								displacedKwh += fallbackKwh;
								remainingDemand -= fallbackKwh;
							}
						}
					}

					// Remaining demand is imported up to the grid cap; anything left after that
					// counts as failed demand.
					if (remainingDemand > EPS && gridBuyCapKwh > EPS)
					{
						gridToStorExtra = remainingDemand;
						if (gridToStorExtra > gridBuyCapKwh)
						{
							gridToStorExtra = gridBuyCapKwh;
						}
						remainingDemand -= gridToStorExtra;
					}

					if (remainingDemand > 1e-9)
					{
						failedSim += remainingDemand;
						if (firstFailedSlot < 0)
							firstFailedSlot = p;
						if (remainingDemand > peakFailedDemandKwhPerSlot)
							peakFailedDemandKwhPerSlot = remainingDemand;
						remainingDemand = 0.0;
					}

					double sellApplied = 0.0;
					bool isHeadroomAllowed = headroomSellSlots != null && p >= 0 && p < headroomSellSlots.Length && headroomSellSlots[p];
					// Sell from storage only in reserved headroom slots, PV-landing slots or when PV spill beats later sells.
					if (sellKwh <= EPS && sg._bufHasSellPriceBySlot[p])
					{
						// Only preserve-for-headroom slots, export-preferred PV slots and
						// headroom-sell slots may create a sell when none is planned.
						if (preserveForPvHeadroom || (pvExportPreferred && remainingPvForCharge > EPS) || isHeadroomAllowed)
						{
							bool headroomSlot = isHeadroomAllowed;
							bool pvSpillCandidate = !preserveForPvHeadroom && pvExportPreferred && remainingPvForCharge > EPS;
							bool spillBeatsFutureSell = false;
							if (pvSpillCandidate)
							{
								double futureBestRaw = FutureBestNext(futureBestPriceRaw, p);
								if (futureBestRaw > 0.0)
								{
									double futureSellValueKwh = sg.PriceRawToEurPerKwh(futureBestRaw) - netUsageDischargeCostKWH;
									if (futureSellValueKwh < 0.0) futureSellValueKwh = 0.0;
									spillBeatsFutureSell = sg._bufSellPriceKwhBySlot[p] + 1e-9 >= futureSellValueKwh - EPS;
								}
							}
							double sellValueIdleKwh = sg._bufSellPriceKwhBySlot[p] - netUsageDischargeCostKWH;
							if (sellValueIdleKwh < 0.0) sellValueIdleKwh = 0.0;
							// Profitable when the sell beats restock by a 0.02 margin or beats the
							// average PV spill export value by 0.005.
							bool sellIsProfitable = SellBeatsRestock(sg._bufSellPriceKwhBySlot[p], futureBuyPriceFromCapacityEurPerKwh, 0.02)
								|| sellValueIdleKwh > pvSpillAvgNetExportValueKwh + 0.005;
							// A sell starts in a headroom slot, or in a PV-spill slot whose price
							// is at least the best later net sell value; it also needs more than
							// 0.3 kWh of headroom need.
							bool isSellTrigger = headroomSlot || (pvSpillCandidate && spillBeatsFutureSell);
							bool hasHeadroomNeed = pvHeadroomNeedStored[p] > 0.3;

							if (isSellTrigger && hasHeadroomNeed && sellValueIdleKwh > EPS && sellIsProfitable)
							{
								double targetForFullRestock = KeepForDemandDisplace(reserveStart, p, minSoc);
								double targetForPhysicalFallback = KeepForDemandFallback(reserveStart, p, true, minSoc);
								double headroomSellTargetSoc = Math.Max(targetForFullRestock, targetForPhysicalFallback);
								bool isPvHeadroomSource = preserveForPvHeadroom || headroomSlot;
								double laterPreSellReserveKwh = 0.0;
								double preSellRemainderKwh = 0.0;
								if (isPvHeadroomSource && headroomSellSlots != null && finalPrePvSellPlan != null)
								{
									if (p >= 0 && p < headroomSellSlots.Length && p < finalPrePvSellPlan.Length && headroomSellSlots[p])
									{
										double prevDone = (executedPreSellBySlot != null && p < executedPreSellBySlot.Length)
											? executedPreSellBySlot[p]
											: 0.0;
										preSellRemainderKwh = finalPrePvSellPlan[p] - prevDone;
										if (preSellRemainderKwh < 0.0) preSellRemainderKwh = 0.0;
									}
									// Keep the SOC needed for later pre-sell slots that are not executed yet.
									for (int later = p + 1; later < slotCount && later < headroomSellSlots.Length && later < finalPrePvSellPlan.Length; later++)
									{
										if (headroomSellSlots[later] && finalPrePvSellPlan[later] > 0.0)
										{
											double executedLater = (executedPreSellBySlot != null && later < executedPreSellBySlot.Length)
												? executedPreSellBySlot[later]
												: 0.0;
											double laterReserveLeft = finalPrePvSellPlan[later] - executedLater;
											if (laterReserveLeft > 0.0)
											{
												laterPreSellReserveKwh += laterReserveLeft;
											}
										}
									}
								}
								// For headroom sources the floor also keeps the unexecuted
								// pre-sells of later slots. Example: SOC 8, target 3, later
								// pre-sells 2 gives floor 5 and 3 kWh sellable. A remaining
								// pre-sell of 1.5 for this slot then cuts that to 1.5.
								double sellFloorSoc = isPvHeadroomSource ? headroomSellTargetSoc + laterPreSellReserveKwh : pvHeadroomExtraSoc;
								if (!isPvHeadroomSource && sellFloorSoc < headroomSellTargetSoc)
								{
									sellFloorSoc = headroomSellTargetSoc;
								}
								double maxNetExportKwh = soc - sellFloorSoc;
								double maxSafeExportKwh = soc - headroomSellTargetSoc;
								if (maxNetExportKwh > maxSafeExportKwh)
								{
									maxNetExportKwh = maxSafeExportKwh;
								}
								if (remainingHeadroomSellKwh > 0.0 && maxNetExportKwh > remainingHeadroomSellKwh)
								{
									maxNetExportKwh = remainingHeadroomSellKwh;
								}
								if (isPvHeadroomSource)
								{
									if (preSellRemainderKwh <= 0.0)
									{
										maxNetExportKwh = 0.0;
									}
									else if (preSellRemainderKwh < maxNetExportKwh)
									{
										maxNetExportKwh = preSellRemainderKwh;
									}
								}
								// Sells of 0.2 kWh or less are ignored. The cap below also sets
								// the sell to zero once remainingHeadroomSellKwh is zero.
								if (maxNetExportKwh > 0.2)
								{
									sellKwh = maxNetExportKwh;
									if (sellKwh > remainingHeadroomSellKwh)
									{
										sellKwh = remainingHeadroomSellKwh;
									}
								}
							}
						}
					}

					if (sellKwh > EPS)
					{
						// Returns the applied sell in kWh; SOC, displaced energy, demand and both
						// limit budgets are passed by ref.
						sellApplied = sg.ApplySellAfterDemand(
							p,
							sellKwh,
							remainingPvForCharge,
							ref pvChargeKwh,
							ref soc,
							chargeCeilingSoc,
							GridExportCapKwh(p),
							storageDischargeLimitKW * sg.SlotHours(p),
							minSoc,
							reserveStart,
							ref displacedKwh,
							ref remainingDemand,
							ref dischargeLimitKwh,
							ref chargeLimitKwh);

						if (sellApplied > EPS && remainingHeadroomSellKwh > 0.0)
						{
							remainingHeadroomSellKwh -= sellApplied;
							if (remainingHeadroomSellKwh < 0.0) remainingHeadroomSellKwh = 0.0;
							if (preserveForPvHeadroom && executedPreSellBySlot != null && p >= 0 && p < executedPreSellBySlot.Length)
							{
								// Executed pre-sell per slot is capped at the planned amount; like
								// the budget, it persists across calls.
								executedPreSellBySlot[p] += sellApplied;
								double queueMax = (finalPrePvSellPlan != null && p < finalPrePvSellPlan.Length)
									? finalPrePvSellPlan[p]
									: executedPreSellBySlot[p];
								if (executedPreSellBySlot[p] > queueMax) executedPreSellBySlot[p] = queueMax;
							}
						}
						if (sellApplied > EPS)
						{
							if (preserveForPvHeadroom
								&& sg._bufSellPlan != null
								&& p >= 0
								&& p < sg._bufSellPlan.Length)
							{
								if (executedPreSellBySlot != null
									&& p < executedPreSellBySlot.Length
									&& executedPreSellBySlot[p] > sg._bufSellPlan[p])
								{
									// The port's sell plan is raised to what was executed, then
									// capped at the export cap.
									sg._bufSellPlan[p] = executedPreSellBySlot[p];
								}
								double maxAllowedPreSellValueKwh = GridExportCapKwh(p);
								if (sg._bufSellPlan[p] > maxAllowedPreSellValueKwh)
								{
									sg._bufSellPlan[p] = maxAllowedPreSellValueKwh;
								}
							}
						}
					}

					// Netting: grid import and storage export in the same slot cancel each other
					// when buying from the grid is not cheaper than the sell value.
					if (gridToStorExtra > EPS && sellApplied > EPS && gridBuyValueKwh >= sellValueKwh + EPS_PRICE)
					{
						double cancel = gridToStorExtra;
						if (cancel > sellApplied)
							cancel = sellApplied;
						gridToStorExtra = Clean(gridToStorExtra - cancel);
						displacedKwh = Clean(displacedKwh + cancel);
						sellApplied = Clean(sellApplied - cancel);
					}
					if (gridBuyValueKwh > sellValueKwh + EPS_PRICE)
					{
						NetPvExportAgainstGridCharge(remainingPvForCharge, ref pvChargeKwh, ref extraBuyKwh, ref soc,
							chargeCeilingSoc, storageChargeLimitKW * sg.SlotHours(p), true, etaStorage);
					}
					// Extra buys are dropped where holding is not allowed and in the last slot.
					if (!canHoldForCheaperBuy)
					{
						extraBuyKwh = 0.0;
					}
					if (p == slotCount - 1)
					{
						extraBuyKwh = 0.0;
					}
					if (extraBuyKwh > EPS)
					{
						extraBuyKwh = ClampGridToStorageExtra(
							extraBuyKwh, gridBuyCapKwh, gridToStorExtra,
							soc, chargeCeilingSoc, chargeLimitKwh, etaStorage);
						// Stored energy gains the bought amount times efficiency.
						if (extraBuyKwh > EPS)
							soc = Clean(soc + extraBuyKwh * etaStorage);
					}
					// Falling short of the next slot's reserve, with minSoc as the lower bound, is
					// summed and its peak tracked, but it does not stop the run.
					double rdRestock = reserveStart[p + 1];
					if (rdRestock < minSoc) rdRestock = minSoc;
					if (soc + 1e-9 < rdRestock)
					{
						double rdDef = rdRestock - soc;
						storageDeficitEnergyKwh = storageDeficitEnergyKwh + rdDef;
						if (rdDef > peakStorageDeficitKwhPerSlot)
							peakStorageDeficitKwhPerSlot = rdDef;
					}
					if (soc < minSoc - EPS)
					{
						failedSim += (minSoc - soc);
						if (!allowFail)
						{
							return false;
						}
						soc = minSoc;
					}
					if (soc > ceiling + EPS)
					{
						failedSim += (soc - ceiling);
						if (!allowFail)
						{
							return false;
						}
						soc = ceiling;
					}
					socSim[p] = soc;
					// Grid request is the import for demand plus the extra buy.
					reqSim[p] = Clean(gridToStorExtra + extraBuyKwh);
					if (sg._bufSellAppliedSim != null)
					{
						sg._bufSellAppliedSim[p] = sellApplied;
					}
					if (sg._bufDemandDisplaceSim != null)
					{
						sg._bufDemandDisplaceSim[p] = displacedKwh;
					}
					if (sg._bufPvChargeSim != null)
					{
						sg._bufPvChargeSim[p] = pvChargeKwh;
					}
					if (sg._bufPvExportSim != null)
					{
						double remainderPostPvChargeKwh = remainingPvForCharge - pvChargeKwh;
						sg._bufPvExportSim[p] = Math.Max(0.0, remainderPostPvChargeKwh);
					}
					// Positive means net energy into storage; the extra buy counts before the
					// efficiency loss.
					powerSim[p] = Clean(pvChargeKwh + extraBuyKwh - displacedKwh - sellApplied);
				}
				return true;
			}

			internal bool ClampSellPlanToMinSoc(double[] extraBuyPlanClamp, double[] sellPlanClamp)
			{
				// Passes the planner's limits and the port's price buffers to the shared clamp
				// routine.
				return sg.ClampSellPlanToMinSocCore(extraBuyPlanClamp, sellPlanClamp,
					slotCount, curEnergyInStorageKWH, maxEnergyInStorageKWH, minEnergyInStorageKWH,
					priceLimitRAW, etaStorage, cycleCostEurPerKwh,
					storageChargeLimitKW, storageDischargeLimitKW, gridExportLimitKW,
					sg._bufGridCapBySlot, sg._bufHasPriceBySlot,
					sg._bufPriceRawBySlot, sg._bufPriceKwhBySlot, sg._bufSellPriceKwhBySlot,
					reserveStart, sg._bufMinReplacementPriceFrom, futureBestPriceRaw);
			}

			internal bool ReduceSellsUntilNoDeficit(double[] extraBuyPlanAdj, double[] sellPlanAdj,
				double[] socTmpArr, double[] reqTmp, double[] powTmp,
				out double failedAfter, out double storageDefAfter, out double peakDefAfter)
			{
				// Uses the strict run, which is neither demand-first nor failure-tolerant, so any
				// SOC out of range rejects the tried plan.
				SimulatePlansDelegate reduceSimulate = SimulateAllStrictForReduce;
				return sg.ReduceSellsUntilNoDeficitCore(extraBuyPlanAdj, sellPlanAdj,
					socTmpArr, reqTmp, powTmp, slotCount, reduceSimulate,
					ClampSellPlanToMinSoc,
					out failedAfter, out storageDefAfter, out peakDefAfter);
			}

			internal bool SimulateAllStrictForReduce(double[] eb, double[] se, double[] soc, double[] req, double[] pow,
				out double failed, out double storDef, out double peakStorDef,
				out double peakFailed, out int firstFailed)
			{
				return SimulateAllInto(eb, se, soc, req, pow, out failed, out storDef, out peakStorDef, out peakFailed, out firstFailed, false, false);
			}
		}

		/// <summary>
		/// Walks forward and stops at the first non-null schedule after utc, which assumes
		/// ascending order. When nothing qualifies before that stop, it scans every entry for the
		/// latest timestamp at or before utc. Null entries are skipped, and it returns null when
		/// none qualifies.
		/// </summary>
		private static Schedule FindLastScheduleAtOrBefore(Schedule[] schedules, DateTime utc)
		{
			if (schedules == null || schedules.Length == 0)
			{
				return null;
			}
			Schedule last = null;
			for (int i = 0; i < schedules.Length; i++)
			{
				Schedule schedule = schedules[i];
				if (schedule != null)
				{
					if (!(schedule.Timestamp <= utc))
					{
						break;
					}
					last = schedule;
				}
			}
			if (last == null)
			{
				// Fallback for unsorted schedules: pick the latest one at or before utc.
				for (int i = 0; i < schedules.Length; i++)
				{
					Schedule schedule = schedules[i];
					if (schedule != null && schedule.Timestamp <= utc)
					{
						if (last == null || schedule.Timestamp > last.Timestamp)
						{
							last = schedule;
						}
					}
				}
			}
			return last;
		}

		/// <summary>
		/// Returns the first qualifying schedule in array order, not the earliest one.
		/// </summary>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private static Schedule FindFirstScheduleAfter(Schedule[] schedules, DateTime utc)
		{
			if (schedules == null || schedules.Length == 0)
			{
				return null;
			}
			for (int i = 0; i < schedules.Length; i++)
			{
				Schedule schedule = schedules[i];
				if (schedule != null && schedule.Timestamp > utc)
				{
					return schedule;
				}
			}
			return null;
		}

		private double ConvertPriceToEurPerKwh(double priceInTimetableUnit)
		{
			// A non-positive factor counts as 1. Example: factor 1000 turns 250 into 0.25.
			int factor = _pricePerkWhFactor;
			if (factor <= 0)
			{
				factor = 1;
			}
			return priceInTimetableUnit / factor;
		}

		public void Serialize(SerializeMfc serializer, Stream stream)
		{
			// The version byte comes before the base data, and DeSerialize reads it in the same
			// order.
			stream.WriteByte(_versionNumber);
			base.Serialize(serializer, stream);
		}

		public void DeSerialize(SerializeMfc serializer, Stream stream)
		{
			// At end of stream ReadByte returns -1, and the cast makes it 255, so it throws like
			// any other version except 1.
			byte version = (byte)stream.ReadByte();
			if (version == 1)
			{
				base.DeSerialize(serializer, stream);
				return;
			}
			throw new NotSupportedException("PowerOptimizerPortMfc can't DeSerialize VersionNumber=" + version.ToString());
		}

		public PowerOptimizerPortMfc(Timetable demand, Timetable forecats, Timetable prices, byte exchangeRate = 0)
			: base(null, 0, PortTypes.PowerOptimizer)
		{
			// Init runs before the watchers and price schedule are set up.
			Init();
			_demandsWatcher = new TimetableWatcher(demand);
			_forecastsWatcher = new TimetableWatcher(forecats);
			_ptt = new EntsoEPriceScheduleChangedEventArgs(exchangeRate, 60, CopySchedulesToArray(prices.Schedules));
		}

		public static PowerOptimizerPortMfc TestHook_CreateForTests(Timetable demand, Timetable forecats, Timetable prices, ushort outputSlots, byte exchangeRate = 0)
		{
			// ConnectorCount sets the slot count used by TestHook_RunOnce.
			var port = new PowerOptimizerPortMfc(demand, forecats, prices, exchangeRate) { ConnectorCount = outputSlots };
			return port;
		}

		public DoubleN[] TestHook_RunOnce(DateTime start)
		{
			// Fills slots over a window of _connectorCount hours and bumps the dirty version
			// atomically. It then runs the optimizer callback on this thread and copies the
			// resulting grid power values.
			UpdateSlots(start, start.AddHours(_connectorCount));
			System.Threading.Interlocked.Increment(ref _optDirtyVersion);
			PowerOptimizerCallback(null);
			var result = new DoubleN[GridPowerKW.Length];
			for (int i = 0; i < GridPowerKW.Length; i++)
			{
				result[i] = GridPowerKW[i].Value;
			}
			return result;
		}

		private double PriceRawToEurPerKwh(double priceRAW)
		{
			return ConvertPriceToEurPerKwh(priceRAW);
		}

		private double _gridCapOrZero(int slot)
		{
			// Returns 0 for a null buffer or an out-of-range slot.
			return _bufGridCapBySlot != null && slot >= 0 && slot < _bufGridCapBySlot.Length ? _bufGridCapBySlot[slot] : 0.0;
		}

		private static readonly Comparison<CandItem> _candComparison =
			(a, b) =>
			{
				// Orders by descending sell value, and on a tie by descending index.
				int c = b.SellValue.CompareTo(a.SellValue);
				if (c == 0)
					return b.Idx.CompareTo(a.Idx);
				return c;
			};

		private static readonly Comparison<Schedule> _scheduleTimestampComparison =
			(a, b) => a.Timestamp.CompareTo(b.Timestamp);

		/// <summary>
		/// One insertion-sort step that keeps orderedByBuyPrice in ascending buy price. Equal
		/// prices stay ahead of the new slot. Example: prices [0.1, 0.3] plus 0.2 shifts 0.3 right
		/// and inserts at index 1. The array needs room for orderedBuyCount + 1 entries.
		/// </summary>
		private void InsertByBuyPrice(int slotId, ref FallbackBuyState a)
		{
			double newBuyPrice = _bufPriceKwhBySlot[slotId];
			int insertAt = a.orderedBuyCount;
			int candidateSlotId;
			while (insertAt > 0)
			{
				candidateSlotId = a.orderedByBuyPrice[insertAt - 1];
				double existingBuyPrice = _bufPriceKwhBySlot[candidateSlotId];
				if (existingBuyPrice <= newBuyPrice)
					break;
				a.orderedByBuyPrice[insertAt] = candidateSlotId;
				--insertAt;
			}
			a.orderedByBuyPrice[insertAt] = slotId;
			int i;
			i = a.orderedBuyCount + 1;
			a.orderedBuyCount = i;
		}
	}
}
