/*
 * Sets up and tears down a port that holds the settings, inputs and outputs of a storage power
 * optimizer, and ties its timers, price source link and connector events together. Init creates
 * both timers in a stopped state, builds the fixed connectors with their indices, ranges and flash
 * flags, and registers them in ConnectorList. It then sets ConnectorCount to 1 so that the
 * count-changed handler builds the GridPowerKW set. SchemaStarted, SchemaStopping, the count
 * handler and enabling or disabling the port all go through StartStopTimer, which attaches or
 * drops the price publisher, reloads or stops the forecast and demand watchers, and schedules a
 * reprocess. ConnectorValueChanged sends changes to the check methods or to a delayed reprocess,
 * but only while the port is enabled and the schema runs. Dispose stops the timers and, under the
 * port monitor, releases the watchers, the connectors and then the timers.
 */
using System;
using System.IO.Compression;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Xml.XPath;
using System.Threading;
using System.Net.NetworkInformation;

using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;
namespace Lorralor.Assemble.Model.Ports.Logic
{
public partial class PowerOptimizerPortMfc : LogicPortBaseMfc, ISerializeMfc, IDisposable
{
    #region constructor and dispose

    /// <summary>
    /// Must run before the port is used. It creates every fixed connector and subscribes both
    /// handlers, so connectors added here also need a matching DisposeConnector call in Dispose.
    /// </summary>
    private void Init()
    {
        // Timeout.Infinite is used for both the due time and the period, so neither callback runs
        // until something calls Change on that timer.
        _reprocessTimer = new System.Threading.Timer(ReprocessCallback, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        _optimizerTimer = new System.Threading.Timer(PowerOptimizerCallback, null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        this.ConfigChanged += PowerOptimizerPortMfc_ConfigChanged;

        // params
        StorageChargeLimitKW    = new PortConnector(this, 4, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = true, IsImportantForLogic = true };
        // The storage charge and discharge limits share the same non-negative upper bound as the
        // other power and energy connectors, and the limits can be changed.
        StorageDischargeLimitKW = new PortConnector(this, 248, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = true, IsImportantForLogic = true };

        // use 0 .. 1000 to PM200 UI
        StorageUsageCostCENTKW  = new PortConnector(this, 247, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 1000)) { CanChangeLimits = true, Send2Flash = true, Value = 0.0 };
        // Efficiency is limited to 1.0 through 100.0 with one decimal place, so zero is not a
        // valid value.
        StorageEfficiency = new PortConnector(this, 246, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.OnePlace, 1.0, 100.0)) { CanChangeLimits = true, Send2Flash = true, IsImportantForLogic = false };

        // use 0 .. 100.000 to PM200 UI
        FixedImportPriceCENTKW  = new PortConnector(this, 245, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 100000)) { CanChangeLimits = true, Send2Flash = true, IsImportantForLogic = false };
        // Fixed import and export prices accept 0 through 100000 and are not marked important for
        // logic, unlike the storage limits.
        FixedExportPriceCENTKW  = new PortConnector(this, 244, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 100000)) { CanChangeLimits = true, Send2Flash = true, IsImportantForLogic = false };

        // tt schedule name external pm200 storage
        TTForecasts = new PortConnector(this, 10, true, false, PortConnectorValueTypes.STRING100) { CanChangeLimits = false, Send2Flash = true };
        TTForecasts.IsImportantForLogic = true;
        
        TTDemands   = new PortConnector(this, 11, true, false, PortConnectorValueTypes.STRING100) { CanChangeLimits = false, Send2Flash = true };
        TTDemands.IsImportantForLogic = true;

        // LinkOnly carries no value of its own. StartStopTimer only searches this connector's sink
        // connections for a price publisher when its ValueType is still LinkOnly, and otherwise
        // reports "Link?".
        ENTSOEPricesLink = new PortConnector(this, 12, true, false, PortConnectorValueTypes.LinkOnly) { IsImportantForLogic = true };

        // Unlike the fixed prices, the price limit and the extra hourly demand allow negative
        // values (down to -1000 and -10000).
        PriceLimitRAW           = new PortConnector(this, 14, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, -1000, 1000)) { CanChangeLimits = true, Send2Flash = true };
        PlusDemandPerHourKWH    = new PortConnector(this, 29, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, -10000, 10000)) { CanChangeLimits = true, Send2Flash = true };

        // use 0..1000 PM200 range
        NetUsageChargeCostCENTKW    = new PortConnector(this, 9, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 1000)) { CanChangeLimits = true, Send2Flash = true , Value = 0.0 };
        NetUsageDischargeCostCENTKW = new PortConnector(this, 21, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 1000)) { CanChangeLimits = true, Send2Flash = true , Value = 0.0};

        // Minimum and maximum stored energy share the same range, and nothing here makes sure that
        // the minimum stays at or below the maximum.
        MinEnergyInStorageKWH = new PortConnector(this, 8, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = true , Value = 0.0, IsImportantForLogic = true };
        MaxEnergyInStorageKWH = new PortConnector(this, 16, false, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = true, IsImportantForLogic = true };

        // VISIONARY_MODE: Grid limits as float PortConnectors for PM200 float UI compatibility
        GridImportLimitKW = new PortConnector(this, 13, true, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = true, IsImportantForLogic = true };
        // GridImportLimitKW has no initial Value, while GridExportLimitKW starts at 0.0. Both are
        // marked important for logic.
        GridExportLimitKW = new PortConnector(this, 7, true, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = true , Value = 0.0, IsImportantForLogic = true };
        // The high-power import limit uses the same range as the normal grid limits but is not
        // marked important for logic.
        HighPowerGridImportLimitKW = new PortConnector(this, 249, true, false,
            new PortConnectorValues(
                PortConnectorValueTypes.Float,
                (Byte)PortConnectorPrecisions.NineChars,
                0,
                2.251799813685248e15
            )
        )
        {
            CanChangeLimits = true,
            Send2Flash = true
        };

        // The active slot must be a whole number from 1 through 4, and this range is fixed because
        // CanChangeLimits is false.
        HighPowerTTActive = new PortConnector(this, 250, true, false,
            new PortConnectorValues(
                PortConnectorValueTypes.Float,
                (Byte)PortConnectorPrecisions.Integers, // ganze Zahl
                1,  // min TT-Slot
                4   // max TT-Slot
            )
        )
        {
            CanChangeLimits = false,
            Send2Flash = true
        };

        // The four seasonal link connectors have no initializer, so every property keeps its
        // PortConnector default.
        HighPowerSpringTTLinks = new PortConnector(this, 251, true, false, PortConnectorValueTypes.LinkOnly);
        HighPowerSummerTTLinks = new PortConnector(this, 252, true, false, PortConnectorValueTypes.LinkOnly);
        HighPowerAutumnTTLinks = new PortConnector(this, 253, true, false, PortConnectorValueTypes.LinkOnly);
        HighPowerWinterTTLinks = new PortConnector(this, 254, true, false, PortConnectorValueTypes.LinkOnly);

        // Current stored energy is the only energy connector whose range is symmetric around zero,
        // down to the negative of the usual upper bound. A change to it with a value starts a
        // storage cost recalculation in ConnectorValueChanged.
        CurEnergyInStorageKWH = new PortConnector(this, 15, true, false, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, -2.251799813685248e15, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = true, IsImportantForLogic = true };

        // outputs / statuses
        Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Bit) { CanChangeLimits = false, Send2Flash = false };

        // The three status connectors hold text. StartStopTimer writes the price status as
        // "Connected …", "PricePublisher?" or "Link?".
        StatusForecasts = new PortConnector(this, 18, false, true, PortConnectorValueTypes.STRING100) { CanChangeLimits = false, Send2Flash = false };
        StatusDemands   = new PortConnector(this, 19, false, true, PortConnectorValueTypes.STRING100) { CanChangeLimits = false, Send2Flash = false };
        StatusPrices    = new PortConnector(this, 20, false, true, PortConnectorValueTypes.STRING100) { CanChangeLimits = false, Send2Flash = false };

        // VISIONARY_MODE: Output PortConnectors as float for dashboard compatibility
        AllocCostEUR   = new PortConnector(this, 23, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.Cent, -1e8, 1e8)) { CanChangeLimits = true, Send2Flash = false , Value = 0.0 };
        // The cost outputs use cent precision and the range -1e8 through 1e8, so negative costs
        // (revenue) can be shown.
        CostWithoutStorage   = new PortConnector(this, 241, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.Cent, -1e8, 1e8)) { CanChangeLimits = true, Send2Flash = false , Value = 0.0 };
        CostAfterOpt   = new PortConnector(this, 242, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.Cent, -1e8, 1e8)) { CanChangeLimits = true, Send2Flash = false , Value = 0.0 };
        CostBeforeOpt   = new PortConnector(this, 243, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.Cent, -1e8, 1e8)) { CanChangeLimits = true, Send2Flash = false , Value = 0.0 };
        AllocEnergyKWH = new PortConnector(this, 24, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = false , Value = 0.0 };
        TotalForecastKWH = new PortConnector(this, 27, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = false , Value = 0.0 };
        TotalDemandKWH = new PortConnector(this, 28, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = false , Value = 0.0 };

        PowerRequiredKW = new PortConnector(this, 17, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = false };
        FailedEnergyKWH = new PortConnector(this, 25, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = false };
        // FirstFailHour is an integer output limited to 0 through 100.
        FirstFailHour = new PortConnector(this, 26, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.Integers, 0, 100)) { CanChangeLimits = true, Send2Flash = false };

        NewEnergyInStorageKWH = new PortConnector(this, 3, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = false , Value = 0.0 };
        // The five routing flags are single-bit outputs, and none of them is written to flash.
        UseGrid2Storage        = new PortConnector(this, 235, false, true, PortConnectorValueTypes.Bit) { CanChangeLimits = false, Send2Flash = false };
        UseStorage2Grid     = new PortConnector(this, 236, false, true, PortConnectorValueTypes.Bit) { CanChangeLimits = false, Send2Flash = false };
        UsePVPlus2Storage     = new PortConnector(this, 237, false, true, PortConnectorValueTypes.Bit) { CanChangeLimits = false, Send2Flash = false };
        UsePVPlus2Grid       = new PortConnector(this, 238, false, true, PortConnectorValueTypes.Bit) { CanChangeLimits = false, Send2Flash = false };
        UseStorage2Demand = new PortConnector(this, 239, false, true, PortConnectorValueTypes.Bit) { CanChangeLimits = false, Send2Flash = false };

        // CurCostInStorageEUR, DischargeRevenueEUR and DischargeEnergyKWH are the only outputs
        // with Send2Flash set to true.
        CurCostInStorageEUR  = new PortConnector(this, 30, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.Cent, -1e8, 1e8)) { CanChangeLimits = true, Send2Flash = true };
        NewCostInStorageEUR = new PortConnector(this, 22, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.Cent, -1e8, 1e8)) { CanChangeLimits = true, Send2Flash = false };

        // The average price output allows six decimal places over 0 through 1000000.
        NewAveragePriceRAW  = new PortConnector(this, 31, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.SixPlaces, 0, 1000000)) { CanChangeLimits = true, Send2Flash = false };

        DischargeRevenueEUR = new PortConnector(this, 6, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.Cent, -1e8, 1e8)) { CanChangeLimits = true, Send2Flash = true , Value = 0.0 };
        DischargeEnergyKWH  = new PortConnector(this, 5, false, true, new PortConnectorValues(PortConnectorValueTypes.Float, (Byte)PortConnectorPrecisions.NineChars, 0, 2.251799813685248e15)) { CanChangeLimits = true, Send2Flash = true , Value = 0.0 };

        // Keeps the configuration of this port locked.
        CanChangeConfig = false;

        // The fixed connectors use indices 1 through 31 and 235 through 254.
        // CreateTimevaluePortCon starts the GridPowerKW indices at 32, so that set must stay below
        // index 235.
        ConnectorList.Add(PriceLimitRAW);
        ConnectorList.Add(PlusDemandPerHourKWH);
        ConnectorList.Add(NetUsageChargeCostCENTKW);
        ConnectorList.Add(NetUsageDischargeCostCENTKW);
        ConnectorList.Add(MinEnergyInStorageKWH);
        ConnectorList.Add(MaxEnergyInStorageKWH);
        ConnectorList.Add(StorageChargeLimitKW);
        ConnectorList.Add(StorageDischargeLimitKW);
        ConnectorList.Add(StorageUsageCostCENTKW);
        ConnectorList.Add(StorageEfficiency);
        ConnectorList.Add(FixedImportPriceCENTKW);
        ConnectorList.Add(FixedExportPriceCENTKW);
        ConnectorList.Add(TTForecasts);
        ConnectorList.Add(TTDemands);
        ConnectorList.Add(ENTSOEPricesLink);
        ConnectorList.Add(CurEnergyInStorageKWH);
        ConnectorList.Add(GridImportLimitKW);
        ConnectorList.Add(GridExportLimitKW);
        ConnectorList.Add(HighPowerGridImportLimitKW);
        ConnectorList.Add(HighPowerTTActive);
        ConnectorList.Add(HighPowerSpringTTLinks);
        ConnectorList.Add(HighPowerSummerTTLinks);
        ConnectorList.Add(HighPowerAutumnTTLinks);
        ConnectorList.Add(HighPowerWinterTTLinks);

        ConnectorList.Add(StatusForecasts);
        ConnectorList.Add(StatusDemands);
        ConnectorList.Add(StatusPrices);
        ConnectorList.Add(Current);
        ConnectorList.Add(UseStorage2Demand);
        ConnectorList.Add(UseStorage2Grid);
        ConnectorList.Add(UsePVPlus2Storage);
        ConnectorList.Add(UsePVPlus2Grid);
        ConnectorList.Add(UseGrid2Storage);
        ConnectorList.Add(CurCostInStorageEUR);
        ConnectorList.Add(AllocCostEUR);
        ConnectorList.Add(AllocEnergyKWH);
        ConnectorList.Add(DischargeRevenueEUR);
        ConnectorList.Add(DischargeEnergyKWH);
        ConnectorList.Add(TotalForecastKWH);
        ConnectorList.Add(TotalDemandKWH);
        ConnectorList.Add(PowerRequiredKW);
        ConnectorList.Add(FailedEnergyKWH);
        ConnectorList.Add(FirstFailHour);
        ConnectorList.Add(NewEnergyInStorageKWH);
        ConnectorList.Add(NewCostInStorageEUR);
        ConnectorList.Add(NewAveragePriceRAW);
        ConnectorList.Add(CostBeforeOpt);
        ConnectorList.Add(CostWithoutStorage);
        ConnectorList.Add(CostAfterOpt);

        // The handler is subscribed before ConnectorCount is assigned so that the assignment on
        // the next line can reach it.
        ConnectorCountChanged += PowerOptimizerPortMfc_ConnectorCountChanged;
        // The setter signals only when the value differs from the stored count, so GridPowerKW is
        // built here only if _connectorCount was not already 1.
        ConnectorCount = 1;//damit die bei FB-Start richtig angelegt werden

    }

    /// <summary>
    /// The getter reads the base value while the setter writes _connectorCount directly. Assigning
    /// the same count does nothing. A different count is stored first and then
    /// SignalConnectorCountChanged is called, which leads to the handler that Init subscribes.
    /// </summary>
    public override ushort ConnectorCount
    {
        get { return base.ConnectorCount; }
        set
        {
            if (value != _connectorCount)
            {
                _connectorCount = value;
                SignalConnectorCountChanged();
            }
        }
    }

    private void PowerOptimizerPortMfc_ConfigChanged(object sender)
    {
    }

    // Port / FB freigegeben
    public override void OnFreigabeChanged()
    {
        // Enabling links the price source and the timetables again; disabling lets them go.
        StartStopTimer(FreigabeEuI);
    }

    // FB Kompletter hochstart, ohne DIP, Linkumkonfiguration
    public override void SchemaStarted()
    {
        // im Schematest isStarting = SchemaStarted und nicht in Start, Start ist immer (AusFactory und schema)
        if (Trace)
        {
            // The trace is written only when Trace is set.
            TraceDiagServer("PowerOptimizerPort IsStarting SchemaStarted BEGIN");
        }

        // The three checks run before StartStopTimer(true), so any forecast or demand watcher that
        // exists after them is reloaded, and the price link has already been checked.
        CheckTTForecastsName();
        CheckTTDemandsname();
        CheckTTPricesLink();

        // Passing true takes the reload path: it attaches a price publisher if none is attached,
        // reloads the watchers and schedules a reprocess.
        StartStopTimer(true);

        if (Trace)
        {
            TraceDiagServer("PowerOptimizerPort IsStarting SchemaStarted BEGIN");
        }
    }

    // FB Kompletter herunterfahren
    public override void SchemaStopping()
    {
        // Passing false drops the price publisher and calls StartStopTimer(100) on each watcher.
        // It still schedules a reprocess at the end.
        StartStopTimer(false);
    }


    // Dispose des Objements, weil vom Game weggeschmissen
    // Mit Timer / möglichkeit auf weitere Anfragen.
    public override void Dispose()
    {


        // The flag is set first, before the call that waits for the port monitor.
        _disposed = true;
        PortMonitorEnter();
        try
        {

            // Both timers are stopped before the watchers and connectors they may read are
            // released. The empty catch also absorbs the ObjectDisposedException that Change
            // throws on a timer that was already disposed.
            try { _reprocessTimer?.Change(-1, -1); } catch { }
            try { _optimizerTimer?.Change(-1, -1); } catch { }

            // Each watcher is disposed and its field cleared, so the null checks in StartStopTimer
            // skip it afterwards.
            if (_forecastsWatcher != null)
            {
                _forecastsWatcher.Dispose();
                _forecastsWatcher = null;
            }

            if (_demandsWatcher != null)
            {
                _demandsWatcher.Dispose();
                _demandsWatcher = null;
            }

            // GridPowerKW is a set built by ManageMultiPortConnector, so it is released through
            // the plural helper. The fixed connectors are passed by reference one at a time.
            DisposeConnectors(GridPowerKW);
            DisposeConnector(ref TTForecasts);
            DisposeConnector(ref TTDemands);
            DisposeConnector(ref ENTSOEPricesLink);
            DisposeConnector(ref PriceLimitRAW);
            DisposeConnector(ref NewCostInStorageEUR);
            DisposeConnector(ref NewEnergyInStorageKWH);
            DisposeConnector(ref PlusDemandPerHourKWH);
            DisposeConnector(ref NetUsageChargeCostCENTKW);
            DisposeConnector(ref NetUsageDischargeCostCENTKW);
            DisposeConnector(ref MinEnergyInStorageKWH);
            DisposeConnector(ref MaxEnergyInStorageKWH);
            DisposeConnector(ref CurEnergyInStorageKWH);
            DisposeConnector(ref GridImportLimitKW);
            DisposeConnector(ref GridExportLimitKW);
            DisposeConnector(ref HighPowerGridImportLimitKW);
            DisposeConnector(ref StorageChargeLimitKW);
            DisposeConnector(ref StorageEfficiency);
            DisposeConnector(ref StorageDischargeLimitKW);
            DisposeConnector(ref StorageUsageCostCENTKW);
            DisposeConnector(ref HighPowerTTActive);
            DisposeConnector(ref HighPowerSpringTTLinks);
            DisposeConnector(ref HighPowerSummerTTLinks);
            DisposeConnector(ref HighPowerAutumnTTLinks);
            DisposeConnector(ref HighPowerWinterTTLinks);
            DisposeConnector(ref StatusForecasts);
            DisposeConnector(ref StatusDemands);
            DisposeConnector(ref StatusPrices);
            DisposeConnector(ref Current);
            DisposeConnector(ref AllocCostEUR);
            DisposeConnector(ref CostBeforeOpt);
            DisposeConnector(ref CostWithoutStorage);
            DisposeConnector(ref CostAfterOpt);
            DisposeConnector(ref AllocEnergyKWH);
            DisposeConnector(ref PowerRequiredKW);
            DisposeConnector(ref FailedEnergyKWH);
            DisposeConnector(ref FirstFailHour);
            DisposeConnector(ref CurCostInStorageEUR);
            DisposeConnector(ref NewAveragePriceRAW);
            DisposeConnector(ref DischargeRevenueEUR);
            DisposeConnector(ref DischargeEnergyKWH);
            DisposeConnector(ref UseGrid2Storage );
            DisposeConnector(ref UseStorage2Grid);
            DisposeConnector(ref UsePVPlus2Storage);
            DisposeConnector(ref UsePVPlus2Grid);
            DisposeConnector(ref UseStorage2Demand);
            DisposeConnector(ref TotalForecastKWH);
            DisposeConnector(ref TotalDemandKWH);
            DisposeConnector(ref FixedImportPriceCENTKW);
            DisposeConnector(ref FixedExportPriceCENTKW);

            // Try in Sauber
            try { _reprocessTimer?.Dispose(); } catch { }
            // The timers are disposed only after the connectors are released, and both fields are
            // then set to null.
            try { _optimizerTimer?.Dispose(); } catch { }

            _reprocessTimer = null;
            _optimizerTimer = null;
        }
        finally
        {
            // Releasing the monitor in finally frees it even if a disposal call throws.
            // base.Dispose runs after the monitor has been released.
            PortMonitorExit();
        }
        base.Dispose();
    }
    /// <summary>
    /// Rebuilds the GridPowerKW set for the new count, using CreateTimevaluePortCon to make each
    /// new element. When a FunctionBlock is attached, it also drops the price publisher and stops
    /// the watchers through StartStopTimer(false). When FunctionBlock is null, only the set is
    /// rebuilt.
    /// </summary>
    private void PowerOptimizerPortMfc_ConnectorCountChanged(object sender)
    {
        ManageMultiPortConnector(ref GridPowerKW, CreateTimevaluePortCon);
        if (FunctionBlock != null)
            StartStopTimer(false);
    }



    /// <summary>
    /// The reload value chooses between two paths. False unsubscribes and clears the price
    /// publisher and calls StartStopTimer(100) on each watcher. True attaches a publisher if none
    /// is held and calls ReloadTimer(true) on each watcher. Both paths end by scheduling a
    /// reprocess.
    /// </summary>
    private void StartStopTimer(bool reload)
    {
        #region pricelink
        if (reload == false)
        {
            if (_pricePublisher != null)
            {
                // The handler is removed before the reference is cleared, so the old publisher no
                // longer triggers reprocessing.
                _pricePublisher.PriceScheduleChanged -= PricePublisher_PriceScheduleChanged;
                _pricePublisher = null;
            }
        }
        else
        {
            // A publisher that is already attached is kept, so a true call only switches sources
            // after a false call has cleared it.
            if (_pricePublisher == null)//link hinzugekommen
            {
                if (ENTSOEPricesLink.ValueType == PortConnectorValueTypes.LinkOnly)
                {
                    
                    // The first sink connection whose source port implements IPricePublisher is
                    // used, and break ignores any others. With zero sink connections the loop does
                    // not run and the status becomes "PricePublisher?".
                    for (int t = 0; t < ENTSOEPricesLink.SinkConnectionsCount; t++)
                    {
                        var sblock = ENTSOEPricesLink.SinkConnectionList.Value(t);
                        if (sblock.Source.Port is IPricePublisher ipriceP)
                        {
                            _pricePublisher = ipriceP;
                            _pricePublisher.PriceScheduleChanged += PricePublisher_PriceScheduleChanged;
                            // The handler is subscribed before the current values are triggered,
                            // so a schedule raised by that call reaches
                            // PricePublisher_PriceScheduleChanged. The status line reads _ptt
                            // after that call.
                            _pricePublisher.TriggerPriceScheduleChangedForCurrentValues();
                            StatusPrices.Value = new DoubleN("Connected " + _ptt.MinutesOfPeriod + " " + _ptt.ExchangeRate);
                            break;
                        }
                    }

                    if (_pricePublisher == null)
                        StatusPrices.Value = new DoubleN("PricePublisher?");
                }
                else
                    StatusPrices.Value = new DoubleN("Link?");
            }
        }
        #endregion


        // A watcher that exists is reloaded on a true call and stopped with StartStopTimer(100) on
        // a false call. A null watcher is skipped.
        if (_forecastsWatcher != null)
        {
            if (reload)
                _forecastsWatcher.ReloadTimer(true);
            else
                _forecastsWatcher.StartStopTimer(100);
        }

        if (_demandsWatcher != null)
        {
            if (reload)
                _demandsWatcher.ReloadTimer(true);
            else
                _demandsWatcher.StartStopTimer(100);
        }

        ReprocessIn5Seconds();
    }

    /// <summary>
    /// Stores the latest schedule arguments in _ptt and, instead of optimizing at once, schedules a
    /// reprocess.
    /// </summary>
    private void PricePublisher_PriceScheduleChanged(object sender, EntsoEPriceScheduleChangedEventArgs e)
    {
        _ptt = e;
        ReprocessIn5Seconds();
    }

    /// <summary>
    /// Each element of the GridPowerKW set gets the index 32 plus its position. For example,
    /// position 0 gives 32 and position 202 gives 234. Position 203 would give 235, which is
    /// already UseGrid2Storage, and positions from 224 upward pass 255, where the byte cast wraps
    /// around to low indices.
    /// </summary>
    private PortConnector CreateTimevaluePortCon(Int32 iConIndex)
    {
        return new PortConnector(this, (Byte)(32 + iConIndex), false, true, PortConnectorValueTypes.Float) { Send2Flash = false };
    }



    /// <summary>
    /// The base handler always runs first. Anything further happens only when FreigabeEuI is set, a
    /// FunctionBlock is attached and its schema is running. Changes to connectors that are neither
    /// inputs nor parameters, such as outputs, end after the base call.
    /// </summary>
    public override void ConnectorValueChanged(PortConnector connector)
    {
        try
        {
            base.ConnectorValueChanged(connector);

            if (FreigabeEuI && FunctionBlock != null && FunctionBlock.Schema.IsRunning)
            {
                if (connector.IsInput)
                {
                    if (connector == ENTSOEPricesLink)
                    {
                        CheckTTPricesLink();
                    }
                    else if (connector == CurEnergyInStorageKWH)
                    {
                        // Without a value the cost is not recalculated, but a reprocess is still
                        // scheduled.
                        if (CurEnergyInStorageKWH.Value.HasValue)
                        {
                            // One timestamp is passed to both calls so that the cost calculation
                            // and the slot check use the same moment.
                            var utcNow = DateTime.UtcNow;

                            CalculateCurCostInStorageEUR(utcNow);

                            // If current cost was updated before the delayed reoptimization slot 0 was reached,
                            // run the delayed reoptimization now instead of waiting for the already late fast reprocess.
                            if (TryTriggerReoptOnSocDeviationSlot0(utcNow))
                            {
                                // When TryTriggerReoptOnSocDeviationSlot0 returns true, returning
                                // here skips the 5-second reprocess. When it returns false,
                                // execution falls through to schedule it.
                                return;
                            }
                        }
                        ReprocessIn5Seconds();
                    }
                    else
                        ReprocessIn5Seconds();
                }
                else if (connector.IsParameter)
                {
                    // A change to a timetable name parameter only re-runs its name check. Any
                    // other parameter change schedules a reprocess.
                    if (connector == TTForecasts)
                    {
                        CheckTTForecastsName();
                    }
                    else if (connector == TTDemands)
                    {
                        CheckTTDemandsname();
                    }
                    else
                        ReprocessIn5Seconds();
                }
            }
        }
        catch (Exception ex)
        {
            // An exception thrown here or in the base handler is passed to SendCVCException
            // together with the connector and is not rethrown.
            MsgMfc.SendCVCException(connector, ex);
        }
    }



    #endregion

        #region Optimization helpers

        /// <summary>
        /// Returns exactly 0.0 when the absolute value is strictly below EPS, whether the value is
        /// positive or negative, and returns every other value unchanged. A value equal to EPS
        /// passes through because the test is strict, and NaN also passes through because comparing
        /// it gives false.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static double Clean(double v) => Math.Abs(v) < EPS ? 0.0 : v;


        #endregion






}
}
