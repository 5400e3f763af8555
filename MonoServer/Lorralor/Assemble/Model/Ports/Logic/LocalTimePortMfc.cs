/*
 * Publishes time-of-day labels for fixed-length periods of the day. A one-shot timer, armed by
 * StartStopTimer when the enable signal, the schema state or a parameter changes, runs
 * RefreshValuesCallback. RefreshValues works out the current period index, rearms the timer to the
 * next multiple of the period length in UTC seconds of day, and writes labels to Current,
 * CurrentPeriod and every Times output starting at FromPeriod. When nothing was rearmed, or an
 * exception occurred, the callback retries after one minute. Times outputs are rebuilt whenever
 * ConnectorCount changes, and serialization writes a version byte ahead of the base data.
 */
using System;
using System.IO;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Serializer;
using System.Threading;

namespace Lorralor.Assemble.Model.Ports.Logic;

public class LocalTimePortMfc : LogicPortBaseMfc, ISerializeMfc
{
    #region Declaration
    /// <summary>
    /// Connector numbers; the Times outputs are numbered from 32 upward, one per index.
    /// </summary>
    public enum Connectors : byte
    {
        Current = 1,

        Freigabe = 2,

        MinutesOfPeriod = 10,
        FromPeriod = 11,
        MaxDays = 12,
        Format = 13,
        CurrentPeriod = 14,
        Times = 32
    }
    private System.Threading.Timer _refreshvaluesTimer;
    private Lorralor.Assemble.Model.Connect.PortConnector FromPeriod;
    private Lorralor.Assemble.Model.Connect.PortConnector Format;
    private Lorralor.Assemble.Model.Connect.PortConnector MinutesOfPeriod;
    private Lorralor.Assemble.Model.Connect.PortConnector CurrentPeriod;
    private Lorralor.Assemble.Model.Connect.PortConnector MaxDays;
    /// <summary>
    /// Stays empty until the ConnectorCount handler builds the outputs, and RefreshValues does
    /// nothing while it is empty.
    /// </summary>
    public PortConnector[] Times = new PortConnector[0];
    /// <summary>
    /// Written by Serialize as the first byte; DeSerialize accepts only this value.
    /// </summary>
    private byte _versionNumber = 1;
    #endregion

    #region Constructor
    public LocalTimePortMfc(Lorralor.Assemble.Model.Connect.FunctionBlockMfc fb, UInt16 iFBAddress)
        : base(fb, iFBAddress, PortTypes.LocalTime)
    {
        // Every Change call also passes Infinite as the period, so the timer only ever fires once
        // per arming.
        _refreshvaluesTimer = new System.Threading.Timer(RefreshValuesCallback, null, 
            System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite); // do not start now
        Init();
    }

    private void RefreshValuesCallback(object state)
    {
        // Returning here leaves the timer unarmed until StartStopTimer arms it again.
        if (FunctionBlock == null || !FunctionBlock.Schema.IsRunning) // quit if schema not running
            return;
        bool retryLater = false;
        try
        {
            retryLater = RefreshValues();
        }
        catch (Exception e)
        {
            MsgMfc.SendCRException(this, e);
        }
        finally
        {
            // This also runs when RefreshValues threw after arming the aligned timer, so the
            // one-minute delay replaces that arming.
            if (!retryLater)
            {
                if (Trace)
                    MsgMfc.SendMessage(this, SystemMessageId.Changed, "CheckTimestamp NextTimer in 1 min");
                _refreshvaluesTimer.Change(60000, Timeout.Infinite); // retry in 1 min
            }
        }
    }

    private bool RefreshValues()
    {
        bool retryLater = false;
        // The positive check also guards the divisions in GetPeriodFromTime and
        // SetClockAllignedTimer against a zero period.
        if (Times.Length < 1 || ! MinutesOfPeriod.Value.HasValueGT0)
        {
            if (Trace)
                LogMfc.Debug("RefreshValues " + Name + " wo. Times");
            return retryLater;
        }
        DateTime beginOfDayUtc;
        DateTime currentTimeUtc;
        FunctionBlock.Schema.GetBeginOfDayAndCurrentTime(out beginOfDayUtc, out currentTimeUtc);

        int deltaSeconds = 60 * (int)MinutesOfPeriod.Value.Value;
        int useStartFrom = GetPeriodFromTime(beginOfDayUtc, currentTimeUtc);
        int nextTimerMs;
        var nextTimeUtc = SetClockAllignedTimer(deltaSeconds, useStartFrom, out nextTimerMs);
        // Tells the callback that the aligned timer is already armed, so no one-minute retry is
        // needed.
        retryLater = true;

        CalculateConnectorValues(beginOfDayUtc, currentTimeUtc);
        return retryLater;
    }

    /// <summary>
    /// Example with deltaSeconds 900 at 10:07:30 UTC: sec is 36450 and modul is 450, so the timer
    /// fires in 450000 ms, at 10:15:00. The return value is midnight plus 36000 seconds (10:00)
    /// plus 900 seconds for each useStartFrom. The alignment uses UTC seconds of day, not the
    /// schema's begin of day.
    /// </summary>
    protected DateTime SetClockAllignedTimer(int deltaSeconds, int useStartFrom, out int nextTimerMs)
    {
        DateTime currentTime = System.DateTime.UtcNow;
        int sec = (int)currentTime.TimeOfDay.TotalSeconds; // utc seconds of day
        int modul = sec % deltaSeconds; // uses delta Seconds of MinAvgDeltaSeconds
        nextTimerMs = (deltaSeconds - modul) * 1000; // resume next secord containing deltaSeconds
        _refreshvaluesTimer.Change(nextTimerMs, Timeout.Infinite); // trigger next periodic processing			
        currentTime = System.DateTime.UtcNow; // refresh current time after .Change (ntp- correction!)
        currentTime = currentTime.Date; // beginOfDayUtc midnight(utc)
        return currentTime.AddSeconds(sec - modul + deltaSeconds * useStartFrom); // begin of 1st useful period
    }

    void Init()
    {
        // Defaults: format "HH:mm", 60-minute periods, FromPeriod 0 and MaxDays 1.
        CanChangeConfig = false;

        Format = new Lorralor.Assemble.Model.Connect.PortConnector(this, (byte)Connectors.Format, false, false, PortConnectorValueTypes.String);
        Format.CanChangeLimits = false;
        Format.Send2Flash = true;
        Format.Value = new DoubleN("HH:mm");

        MinutesOfPeriod = new Lorralor.Assemble.Model.Connect.PortConnector(this, (byte)Connectors.MinutesOfPeriod, false, false,
            new PortConnectorValues(PortConnectorValueTypes.Int64, 0, 1, 60 * 24)); // <= 24 hours must be on 1 day, Range 1..60*24
        MinutesOfPeriod.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
        MinutesOfPeriod.CanChangeLimits = false;
        MinutesOfPeriod.Send2Flash = true;
        MinutesOfPeriod.Value = (DoubleN)60;

        FromPeriod = new Lorralor.Assemble.Model.Connect.PortConnector(this, (byte)Connectors.FromPeriod, false, false,
            new PortConnectorValues(PortConnectorValueTypes.Int64, 0, 0)); // Out of range => 0 = from 1st period until now
        FromPeriod.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
        FromPeriod.CanChangeLimits = false;
        FromPeriod.Send2Flash = true;
        FromPeriod.Value = (DoubleN)0;
        MaxDays = new Lorralor.Assemble.Model.Connect.PortConnector(this, (byte)Connectors.MaxDays, false, false,
            new PortConnectorValues(PortConnectorValueTypes.Int64, 0, 0)); // 0 => from first period until now
        MaxDays.AlternateValueTypes = new PortConnectorValueTypes[] { PortConnectorValueTypes.Number };
        MaxDays.CanChangeLimits = false;
        MaxDays.Send2Flash = true;
        MaxDays.Value = (DoubleN)1;

        Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.String);
        // At 1-minute periods a day holds 1440 periods, so the range 0..1440 covers every index.
        CurrentPeriod = new PortConnector(this, (byte)Connectors.CurrentPeriod, false, true,
            new PortConnectorValues(PortConnectorValueTypes.Int64, 0, 0, 60 * 24));
        CurrentPeriod.CanChangeLimits = false;

        ConnectorList.Add(Format);
        ConnectorList.Add(MinutesOfPeriod);
        ConnectorList.Add(FromPeriod);
        ConnectorList.Add(MaxDays);
        ConnectorList.Add(Current);
        ConnectorList.Add(CurrentPeriod);

        // The handler is subscribed before the count is set, so setting 49 triggers the first
        // build of Times.
        ConnectorCountChanged += PeriodTimePortMfc_ConnectorCountChanged;
        ConnectorCount = 49;
    }

    public override UInt16 ConnectorCount
    {
        get
        {
            return base.ConnectorCount;
        }
        set
        {
            // Setting an unchanged count does not signal, so Times is not rebuilt and the timer is
            // not restarted.
            if (value != _connectorCount)
            {
                _connectorCount = value;
                SignalConnectorCountChanged();
            }
        }
    }
    #endregion

    public override void OnFreigabeChanged()
    {
        StartStopTimer();
    }

    public override void SchemaStarted()
    {
        StartStopTimer();
    }

    public override void SchemaStopping()
    {
        StartStopTimer();
    }

    /// <summary>
    /// Arms the timer only while the port is enabled and the schema is running, with a default
    /// delay of 100 ms; in every other case it stops the timer.
    /// </summary>
    protected void StartStopTimer(int delay = 100)
    {
        if (FreigabeEuI && FunctionBlock != null && FunctionBlock.Schema.IsRunning)
        {
            _refreshvaluesTimer.Change(delay, Timeout.Infinite); // start timer within 1 sec
        }
        else // terminate the timer now
        {
            _refreshvaluesTimer.Change(Timeout.Infinite, Timeout.Infinite); // stop
        }
    }

    public override void Dispose()
    {
        // The handler is removed and the timer disposed first, so no rebuild or further tick is
        // scheduled while the connectors are disposed.
        ConnectorCountChanged -= PeriodTimePortMfc_ConnectorCountChanged;
        _refreshvaluesTimer.Dispose();
        DisposeConnectors(Times);
        DisposeConnector(ref CurrentPeriod);
        DisposeConnector(ref Current);
        DisposeConnector(ref MaxDays);
        DisposeConnector(ref FromPeriod);
        DisposeConnector(ref MinutesOfPeriod);
        DisposeConnector(ref Format);
        base.Dispose();
    }

    private void PeriodTimePortMfc_ConnectorCountChanged(object sender)
    {
        ManageMultiPortConnector(ref Times,
            new CreateMultiPortConnector(CreateTimevaluePortCon));
        // Restarts the timer so that newly created outputs receive labels soon.
        StartStopTimer();
    }

    private PortConnector CreateTimevaluePortCon(int iConIndex)
    {
        // The connector number is 32 plus the index, for example 35 for index 3. Send2Flash is off
        // because these values are recomputed on each refresh.
        return new PortConnector(this, (byte)
            (((int)Connectors.Times) + iConIndex), false, true, PortConnectorValueTypes.String)
        { Send2Flash = false };
    }
    public override void ConnectorValueChanged(PortConnector connector)
    {
        try
        {
            base.ConnectorValueChanged(connector);
            if (FreigabeEuI && FunctionBlock != null && FunctionBlock.Schema.IsRunning && connector.IsParameter)
            {
                // Any parameter change rearms the timer with a 1-second delay, so the next refresh
                // uses the new settings.
                StartStopTimer(1000); // start in 1 sec restart timer with new parameters
            }
        }
        catch (Exception e)
        {
            MsgMfc.SendCVCException(connector, e);
        }
    }

    void CalculateConnectorValues(DateTime beginOfDayUtc, DateTime currentTimeUtc)
    {
        int currentPeriod = GetPeriodFromTime(beginOfDayUtc, currentTimeUtc);
        CurrentPeriod.Value = (DoubleN)currentPeriod;
        // If FromPeriod has no value, the Times labels start at the current period; with the
        // default 0 they start at the first period of the day.
        int fromPeriod = currentPeriod; //  through period 0 ==> now 
        if (FromPeriod.Value.HasValue)
        { // ValueForConnector
            fromPeriod = (int)FromPeriod.Value.Value;
        }
        string format = "HH:mm";
        if (Format.Value.HasValue) // show ": when known
        {
            try
            {
                format = Format.Value.ToString();
                // A trial format against the current time checks the pattern, and an invalid one
                // falls back to "HH:mm".
                DateTime.Now.ToString(format);
            }
            catch
            {
                format = "HH:mm";
            }
        }
        int maxDays;
        if (MaxDays.Value.HasValue)
        {
            maxDays = (int)MaxDays.Value.Value;
        }
        else
        {
            // An unset MaxDays is passed as -1, the same value Current always uses.
            maxDays = -1;
        }
        Current.Value = new DoubleN(FunctionBlock.Schema.GetConnectorLabelTime(currentPeriod, (int)MinutesOfPeriod.Value.Value,
            format, -1));

        for (int i = 0; i < Times.Length; i++)
        {
            // Times[i] shows period fromPeriod + i; with 60-minute periods and FromPeriod 0,
            // Times[5] labels period 5.
            Times[i].Value = new DoubleN(FunctionBlock.Schema.GetConnectorLabelTime(i + fromPeriod,
                (int)MinutesOfPeriod.Value.Value, format, maxDays));
        }
    }

    private int GetPeriodFromTime(DateTime beginOfDayUtc, DateTime currentTimeUtc)
    {
        // Integer division rounds down: with 60-minute periods, 10:07:30 after the begin of day is
        // 607.5 minutes, which gives period 10.
        return (int)((currentTimeUtc.Ticks - beginOfDayUtc.Ticks) /
            ((long)MinutesOfPeriod.Value.Value * TimeSpan.TicksPerMinute));
    }

    #region ISerializeMfc Members
    public void Serialize(SerializeMfc serializer, Stream stream)
    {
        stream.WriteByte(_versionNumber);
        base.Serialize(serializer, stream);
    }

    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
        // At the end of the stream ReadByte returns -1, which casts to 255 and is rejected like
        // any version other than 1.
        byte version = (byte)stream.ReadByte();
        if (version == 1)
        {
            base.DeSerialize(serializer, stream);
        }
        else
            throw new NotSupportedException("PeriodTimePortMfc can't DeSerialize VersionNumber=" + version);
    }
    #endregion
}
