namespace Lorralor.Assemble.Model.Ports.Logic
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text;
  using System.Threading;

  using Lorralor.Assemble.Model.Common;
  using Lorralor.Assemble.Model.Communication;
  using Lorralor.Assemble.Model.Communication.Awattar;
  using Lorralor.Assemble.Model.Compatibility;
  using Lorralor.Assemble.Model.Connect;
  using Lorralor.Assemble.Model.Serializer;

  /// <summary>
  /// AWATTAR PLC-Schnittstelle, Preisinformationen von Awattar.  
  /// </summary>
  public class AwattarPortMfc : LogicPortBaseMfc, ITimedGetValue, ISerializeMfc
  {
    /// <summary>
    /// Port type constants used as identifiers for the corresponding connectors.
    /// </summary>
    /// <remarks>
    /// The connector value ranges allow for a later expansion up to 48 connectors
    /// </remarks>
    public enum Connectors : byte
    {
      /// <summary>
      /// Verbindungsstatus zum Preisdienst.
      /// </summary>
      Current = 1,

      /// <summary>
      /// Freigabe für die Berechnung.
      /// </summary>
      Freigabe = 2,

      /// <summary>
      /// Preis der aktuellen Stunde.
      /// </summary>
      CurrentPrice = 11,

      /// <summary>
      /// Prozentsatz zwischen minimalen und maximalen Preis.
      /// </summary>
      CurrentPricePercent = 12,

      /// <summary>
      /// Minimaler Preis.
      /// </summary>
      MinPrice = 13,

      /// <summary>
      /// Maximaler Preis.
      /// </summary>
      MaxPrice = 14,

      /// <summary>
      /// Anzahl der verfügbare Stundenpreise.
      /// </summary>
      AvailableHours = 15,

      /// <summary>
      /// Konfigurierte Startstunde. Ohne Vorgabe die aktuelle Stunde.
      /// </summary>
      StartHour = 16,

      /// <summary>
      /// Konfigurierte Anzahl der zu berücksichtigenden Stundenpreise an Stelle der möglichen 48.
      /// </summary>
      /// <remarks>
      /// Ausgewählt werden die an den angegebenen Stundenpreis anschliessenden Preise.
      /// </remarks>
      NumberOfHours = 17,

      /// <summary>
      /// Minimale Stunde im ausgewählten Zeitabschnitt.
      /// </summary>
      MinHour = 18,

      /// <summary>
      /// Maximale Stunde im ausgewählten Zeitabschnitt. 
      /// </summary>
      MaxHour = 19,

      /// <summary>
      /// Aktuelle Stunde.
      /// </summary>
      CurrentHour = 20,

      /// <summary>
      /// Preis für die 48 Stunden ab Mitternacht.
      /// </summary>
      HourlyPrices = 32,
    }

    #region Connectors

    /// <summary>
    /// Ausgang: Strompreis der aktuellen Stunde.
    /// </summary>
    PortConnector currentPrice;

    /// <summary>
    /// Ausgang: relative Position des aktuellen Strompreises innerhalb des Preisintervals. 
    /// </summary>
    PortConnector currentPricePercent;

    /// <summary>
    /// Ausgang: minimaler Preis für einen Abschnitt.
    /// </summary>
    PortConnector minPrice;

    /// <summary>
    /// Ausgang: maximaler Preis für einen Abschnitt.
    /// </summary>
    PortConnector maxPrice;

    /// <summary>
    /// Ausgang: Anzahl an verfügbaren Stundenpreisen.
    /// </summary>
    PortConnector availableHours;
    #endregion

    #region Neuer für Version 2 vorgesehnener Connectoren.
    /// <summary>
    /// Parameter: erste zu berücksichtigende Stunde im 48 Stunden Raster.
    /// </summary>
    PortConnector startHour;

    /// <summary>
    /// Parameter: Anzahl an berücksichtigten Stundenpreisen im konfigurierten Preisabschnitt.
    /// </summary>
    PortConnector numberOfHours;

    /// <summary>
    /// Ausgang zur Anzeige der minimalen Stunde im konfigurierten Stundenabschnitt.
    /// </summary>
    PortConnector minHour;

    /// <summary>
    /// Ausgang zur Anzeige der maximalen Stunde im konfigurierten Stundenabschnitt.
    /// </summary>
    PortConnector maxHour;

    /// <summary>
    /// Ausgang zur Anzeige der aktuellen Stunde am 48 Stunden Raster.
    /// </summary>
    PortConnector currentHour;

    /// <summary>
    /// Ausgang, Anzeharray der Stundenpreise von Mitternacht, mit berücksichtigter Zeitzone des Servers.
    /// </summary>
    PortConnector[] prices = new PortConnector[48];
    #endregion

    #region Intern verwendete Variable

    /// <summary>
    /// Service Objekt einfach gehalten in der Variable service zwischenspeichern.
    /// </summary>
    AwattarService service;

    /// <summary>
    /// Zwischenspeicher für den Dateinamen des Timetables. Wird mit dem Constructor berechnet.
    /// </summary>
    string timetableFilename;

    /// <summary>
    /// Die nächste Stunde als UTC-Ticks, Voreinstellung ist 0 um einmalig den Webservice zu starten. Danach wird der letzte Abruf gespeichert.
    /// </summary>
    long nextExecutionTimeUtcTimeMS;

    /// <summary>
    /// False, wenn der Webserviceabruf nicht gerade ausgeführt wird, true, während der Webserviceabruf in einem ThreadPool Task durchgeführt wird.
    /// </summary>
    bool isRunningWebservice;

    /// <summary>
    /// Sammelt Fehlermeldungen beim Laden und Speichern des Fahrplans.
    /// </summary>
    StringBuilder errorMsgBuilder = new StringBuilder();
    #endregion // Intern verwendete Variable

    /// <summary>
    /// Standard constructor.
    /// </summary>
    /// <param name="fb">Die Funktionsbaustein-Instanz, zu der dieser Port gehört.</param>
    /// <param name="iFBAddress">Die Portadresse, die den Port innerhalb des Funktionsbausteins ansprechbar macht.</param>
    public AwattarPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
      : base(fb, iFBAddress, PortTypes.Awattar)
    {
      this.Construct();
    }

    /// <summary>
    /// Constructor für DeSerializer, der von diesem Port abgeleitet ist und eine andere PortTypes-Instanz mitbringt.
    /// </summary>
    /// <param name="fb">Die Funktionsbaustein-Instanz, zu der dieser Port gehört.</param>
    /// <param name="iFBAddress">Die Portadresse, die den Port innerhalb des Funktionsbausteins ansprechbar macht.</param>
    /// <param name="portType">Der Porttyp, der bei der Serialisierung auch abgespeichert wird.</param>
    public AwattarPortMfc(FunctionBlockMfc fb, ushort iFBAddress, PortTypes portType)
      : base(fb, iFBAddress, portType)
    {
      this.Construct();
    }

    /// <inheritdoc />
    public override bool Trace
    {
      get
      {
        return base.Trace;
      }

      set
      {
        // Passes the trace setting on to the shared service so its log output follows this port.
        if (this.service != null)
        {
          this.service.Trace = value;
        }

        base.Trace = value;
      }
    }

    #region Construction
    private void Construct()
    {
      this.timetableFilename = TimetableManager.GetTimetableFilename(cy.yq(-1704935790), cy.yq(-1704935784), cy.yq(-1704935798));
      // Polling interval of the timed value query, in seconds: 600 equals 10 minutes.
      this.GetValueInterval = 600; // 10 Minuten Standard

      this.Current = new PortConnector(this, (byte)Connectors.Current, false, true, PortConnectorValueTypes.Bit) { CanChangeLimits = false, Value = 0, Send2Flash = false };
      this.currentPrice = new PortConnector(this, (byte)Connectors.CurrentPrice, false, true, new PortConnectorValues(PortConnectorValueTypes.Real, 2, -10000, 10000));
      this.currentPricePercent = new PortConnector(this, (byte)Connectors.CurrentPricePercent, false, true, new PortConnectorValues(PortConnectorValueTypes.Real, 0, 0, 100)) { CanChangeLimits = false };
      this.minPrice = new PortConnector(this, (byte)Connectors.MinPrice, false, true, new PortConnectorValues(PortConnectorValueTypes.Real, 2, -10000, 10000));
      this.maxPrice = new PortConnector(this, (byte)Connectors.MaxPrice, false, true, new PortConnectorValues(PortConnectorValueTypes.Real, 2, -10000, 10000));
      this.availableHours = new PortConnector(this, (byte)Connectors.AvailableHours, false, true, new PortConnectorValues(PortConnectorValueTypes.Real, 0, 0, 48)) { CanChangeLimits = false };
      this.ConstructNewVersion2andMoreFields();

      // Connectoren registrieren, ansonsten können sie nicht verwendet werden.
      this.ConnectorList.Add(this.Current);
      this.ConnectorList.Add(this.currentPrice);
      this.ConnectorList.Add(this.currentPricePercent);
      this.ConnectorList.Add(this.minPrice);
      this.ConnectorList.Add(this.maxPrice);
      this.ConnectorList.Add(this.availableHours);

      // The version-2 connectors are always created, but they are registered only for schemas of
      // version 31 or higher. Older schemas keep the original connector set.
      if ((this.FunctionBlock != null) && (this.FunctionBlock.Schema != null) && (this.FunctionBlock.Schema.VersionNumber >= 31))
      {
        this.ConnectorList.Add(this.startHour);
        this.ConnectorList.Add(this.numberOfHours);
        this.ConnectorList.Add(this.currentHour);
        this.ConnectorList.Add(this.minHour);
        this.ConnectorList.Add(this.maxHour);
        for (int i = 0; i < 48; i++)
        {
          this.ConnectorList.Add(this.prices[i]);
        }
      }
    }

    #endregion Construction

    #region Ereignissteuerung Start und Stop
    /// <inheritdoc />
    public override void SchemaStarted()
    {
      base.SchemaStarted();

      // Wird dieser Port initial gesetzt und eine Freigabe vorliegt, dann soll dieser Baustein ebenfalls die Berechnung starten
      // und kann nicht auf eine Pegeländerung warten.
      if (this.FreigabeEIC)
      {
        this.ComputeResult();
      }
    }

    /// <inheritdoc />
    public override void SchemaStopping()
    {
      base.SchemaStopping();
    }

    /// <inheritdoc />
    public override void Dispose()
    {
      DisposeConnector(ref this.currentPrice);
      DisposeConnector(ref this.currentPricePercent);
      DisposeConnector(ref this.minPrice);
      DisposeConnector(ref this.maxPrice);
      DisposeConnector(ref this.availableHours);

      DisposeConnector(ref this.startHour);
      DisposeConnector(ref this.numberOfHours);
      DisposeConnector(ref this.currentHour);
      DisposeConnector(ref this.minHour);
      DisposeConnector(ref this.maxHour);

      for (int i = 0; i < 48; i++)
      {
        DisposeConnector(ref this.prices[i]);
      }

      base.Dispose();
    }
    #endregion

    #region Berechnungs- und Pegelprüfungsverfahren 
    /// <inheritdoc />
    public override void OnFreigabeChanged()
    {
      this.PortMonitorEnter();
      try
      {
        base.OnFreigabeChanged();

        if (this.FreigabeEuI)
        {
          // Resets the next execution time so the first ComputeResult after the release fires a
          // web query at once.
          this.nextExecutionTimeUtcTimeMS = 0;

          // Aktuelle Zeit in der Zeitzone des Servers bestimmen.
          DateTime currentTimeUtc = DateTime.UtcNow;
          TimeSpan serverTimeZoneOffset = this.FunctionBlock.Schema.SchemaTimeZone.GetUtcOffset(currentTimeUtc);
          DateTime currentTimeServerTime = currentTimeUtc + serverTimeZoneOffset;
          // Local midnight of the server's time zone, expressed as a UTC moment. Example: UTC+1 at
          // 10:00 UTC is 11:00 local, so local midnight is 23:00 UTC of the previous day.
          DateTime currentTimeServerTimeStartOfDay = currentTimeServerTime.Date - serverTimeZoneOffset;
          this.FillTimeZoneSpecificVariables(currentTimeServerTimeStartOfDay);
          if (this.service != null)
          {
            // Laufkennzeichen zurücksetzen und Tracermeldungen übergeben, Service neu starten.
            this.isRunningWebservice = false;
            this.service.Trace = this.Trace;
            this.ComputeResult();
          }
        }
      }
      finally
      {
        this.PortMonitorExit();
      }
    }

    /// <summary>
    /// Die Preise aus dem gespeicherten Fahrplan und die Awattar-Webservice Klasse
    /// werden mit diesem Verfahren einmalig geladen bzw. erstellt, solange noch kein Service vorhanden ist.
    /// </summary>
    /// <param name="startOfDayServerTime">Tagesbeginn in der Zeitzone des Servers. Der Fahrplan beginnt am angegebenen Tag
    /// um 00:00 und umfasst bis zu 48 Stunden.
    /// </param>
    private void FillTimeZoneSpecificVariables(DateTime startOfDayServerTime)
    {
      // Does its work only once, while no service exists. Later calls leave the connectors and the
      // service alone, even when the day has changed.
      if (this.service == null)
      {
        // Service erstellen, wegen anderer Zeitzonen.
        // Bei mehreren Awattar-Ports wird dieser einfach neu geladen.
        StringBuilder errorBuilder = new StringBuilder();
        try
        {
          var timetable = TimetableManager.LoadTimetable(this.timetableFilename, errorBuilder);
          if (timetable == null)
          {
            if (this.Trace)
            {
              LogMfc.Debug(cy.yq(-1704935705) + this.timetableFilename + cy.yq(-1704935732));
            }
          }
          else if (timetable.Schedules.Count > 0)
          {
            try
            {
              TimetableManager.RemoveOldSchedulesAndSave(timetable, startOfDayServerTime, this.timetableFilename, this.errorMsgBuilder);
            }
            catch (Exception ex)
            {
              MsgMfc.SendExceptionMessage(this, cy.yq(-1704935619) + this.errorMsgBuilder.ToString(), ex);
            }

            for (int i = 0; i < timetable.Schedules.Count; i++)
            {
              Schedule schedule = timetable.Schedules[i];
              int scheduleTimeOffset;
              // Integer division truncates toward zero. Any entry more than an hour before the
              // grid origin gets a negative offset, and the range check below skips it.
              scheduleTimeOffset = (int)((schedule.Timestamp.Ticks - startOfDayServerTime.Ticks) / TimeSpan.TicksPerHour);
              if ((scheduleTimeOffset >= 0) && (scheduleTimeOffset < this.prices.Length))
              {
                if (schedule.Value.HasValue)
                {
                  this.prices[scheduleTimeOffset].Value = schedule.Value.Value;
                }
                else
                {
                  // An entry with no price marks its hour as disturbed rather than leaving a
                  // previous value in place.
                  this.prices[scheduleTimeOffset].Value = NullReasons.Disturbance;
                }
              }
            }

            LogMfc.Debug(cy.yq(-1704935560) + timetable.Schedules.Count.ToString() + cy.yq(-1704935589));
          }
        }
        catch (Exception ex)
        {
          MsgMfc.SendExceptionMessage(this, cy.yq(-1704935705) + errorBuilder.ToString(), ex);
        }

        // Any region other than the two compared here falls back to the Austrian service.
        if ((this.FunctionBlock.Schema.TwoLetterISORegionName == cy.yq(-1704935606)) || (this.FunctionBlock.Schema.TwoLetterISORegionName == cy.yq(-1704935503)))
        {
          this.service = AwattarService.GetGermanInstance();
        }
        else
        {
          // Österreich als Standardemfpfänger verwenden.
          this.service = AwattarService.GetAustrianInstance();
        }

        // Resets the service's wait times right after a service is picked, so a first query is not
        // held back.
        this.service.ResetWaitTimes();
      }
    }

    /// <inheritdoc />
    public override void ConnectorValueChanged(PortConnector connector)
    {
      try
      {
        base.ConnectorValueChanged(connector);
        // Only parameter connectors, such as start hour and number of hours, trigger a
        // recalculation. It uses the prices already present and makes no web query.
        if (connector.IsParameter)
        {    // Änderung von Parametern löst eine neue Berechnung aus:
          this.PortMonitorEnter();
          try
          {
            // Aktuelle Zeit in der Zeitzone des Servers bestimmen.
            var currentTimeUtc = DateTime.UtcNow;
            TimeSpan serverTimeZoneOffset = this.FunctionBlock.Schema.SchemaTimeZone.GetUtcOffset(currentTimeUtc);
            DateTime currentTimeServerTime = currentTimeUtc + serverTimeZoneOffset;
            this.TryGetCurrentPrice(currentTimeServerTime);
          }
          finally
          {
            this.PortMonitorExit();
          }
        }
      }
      catch (Exception ex)
      {
        MsgMfc.SendCVCException(connector, ex);
      }
    }

    /// <inheritdoc />
    public override bool GetPortValue()
    {
      if (!this.FreigabeEIC)
      {
        return false;
      }

      this.ComputeResult();

      return true;
    }

    /// <inheritdoc />
    public override void ComputeResult()
    {
      if (!this.FreigabeEuI)
      {
        return;
      }

      this.PortMonitorEnter();
      try
      {
        var currentTimeUtc = DateTime.UtcNow;
        // A new background query starts when none is running, or when the next full hour has
        // passed even though a query is still flagged as running. Because of that, a query that
        // hangs cannot block the schedule forever.
        if ((!this.isRunningWebservice) || (this.nextExecutionTimeUtcTimeMS < currentTimeUtc.Ticks))
        {
          // The flag is set inside the port monitor before the work item runs.
          // BackgroundQueryTimerThread clears it in its finally block, under the same monitor.
          this.isRunningWebservice = ThreadPool.QueueUserWorkItem(this.BackgroundQueryTimerThread);

          if (this.isRunningWebservice)
          {
            // Vorbereitung der Awattar-Next-Execution-Method: Aktuell plus eine Stunde.
            DateTime nextPlusOneUtc = currentTimeUtc.AddHours(1);

            if (this.Trace)
            {
              LogMfc.Debug(cy.yq(-1704935496) + currentTimeUtc.ToString() + cy.yq(-1704935549) + nextPlusOneUtc.ToString());
            }

            // Zeitmarke für den nächsten Abruf: auf die volle Stunde der nächsten Stunde abgerundet.
            this.nextExecutionTimeUtcTimeMS = new DateTime(nextPlusOneUtc.Year, nextPlusOneUtc.Month, nextPlusOneUtc.Day, nextPlusOneUtc.Hour, 0, 0).Ticks;
          }
        }
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(this, cy.yq(-1704935425), ex);
      }
      finally
      {
        this.PortMonitorExit();
      }
    }

    /// <summary>
    /// Eine WebserviceAnfordeurng im Hintergrund als ThreadPool-Taks ausführen,
    /// damit der Rest der SchemaLoop nicht unverhältnismäßig lange aufhält.
    /// </summary>
    /// <param name="state">State wird von ThreadPool zurückgegebene, aber hier nicht verwendet.</param>
    private void BackgroundQueryTimerThread(object state)
    {
      try
      {
        var currentTimeUtc = DateTime.UtcNow;
        TimeSpan serverTimeZoneOffset = this.FunctionBlock.Schema.SchemaTimeZone.GetUtcOffset(currentTimeUtc);
        DateTime currentTimeServerTime = currentTimeUtc + serverTimeZoneOffset;
        // Grid origin: slot 0 is local midnight of the schedule's time zone, given as UTC. Prices
        // and the timetable are indexed relative to it.
        DateTime startOfDayServerTime = currentTimeServerTime.Date - serverTimeZoneOffset;
        if (this.Trace)
        {
          LogMfc.Debug(cy.yq(-1704935465) + currentTimeUtc.ToString() + cy.yq(-1704939471) + currentTimeServerTime.ToString());
        }

        this.FillTimeZoneSpecificVariables(startOfDayServerTime);

        /////////////
        // Teil 1: Internetseite abfragen
        //         Dauert je nach Internetverbindung bis zu 5 Sekunden.
        if (this.service != null)
        {
          this.service.Trace = this.Trace;
          // DateTimeOffset on a DateTime of kind Utc gives an offset of zero, so these
          // milliseconds are the Unix time of local midnight.
          long milliseconds = new DateTimeOffset(startOfDayServerTime).ToUnixTimeMilliseconds();
          this.service.GetPrices(milliseconds);

          long timePerWindow = 60L * 60L * 1000L; // Eine Stunde in Millisekunden
          int maximumNumberOfItemsInTimetable = 0;
          if (this.service.TimeRangePrices.Count < 1)
          {
            // With no prices from the service, the method returns early and the current price
            // outputs are not updated. The running flag is still cleared in the finally block.
            return;
          }

          AwattarWebServiceClient.TimeRangePrice firstTimeRangePricesValue = this.service.TimeRangePrices.First().Value;

          /////////////
          // Teil 2: Pegel aktualisieren und Ausgänge aktualisieren
          //        Dauert weniger als 100 ms
          // Den Anstoß geben, die Fahrplandatei aktuell zu hlaten, wenn der Port eingerichtet wurde.
          Timetable timetableToSaveNow = new Timetable()
          {
            Device = cy.yq(-1704935784),
            Unit = cy.yq(-1704939487),
            Version = cy.yq(-1704839559),
            Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(firstTimeRangePricesValue.start_timestamp).UtcDateTime,
            Schedules = new List<Schedule>(this.service.TimeRangePrices.Count),
          };
          foreach (KeyValuePair<long, AwattarWebServiceClient.TimeRangePrice> timePrice in this.service.TimeRangePrices)
          {
            // Slot index is hours since local midnight. Example: a price starting 26 hours after
            // startOfDayServerTime gives (26 * 3600000) / 3600000 = 26. After the loop the
            // variable holds the slot of the last price in the service's order, and that decides
            // where the clearing below begins.
            maximumNumberOfItemsInTimetable = (int)((timePrice.Key - milliseconds) / timePerWindow);
            // Every delivered price goes into the saved timetable, even one outside the 0..47
            // window; only the connector write below is range-checked.
            timetableToSaveNow.Schedules.Add(new Schedule() { Timestamp = startOfDayServerTime.AddHours(maximumNumberOfItemsInTimetable), Value = timePrice.Value.marketprice });
            if ((maximumNumberOfItemsInTimetable >= 0) && (maximumNumberOfItemsInTimetable < this.prices.Length))
            {
              this.prices[maximumNumberOfItemsInTimetable].Value = timePrice.Value.marketprice;
            }
          }

          // Every slot after the last delivered price is set to NullReasons.None, so hours no
          // longer delivered do not keep stale values. If the last slot is 47 or higher, nothing
          // is cleared.
          maximumNumberOfItemsInTimetable++;
          for (; maximumNumberOfItemsInTimetable < this.prices.Length; maximumNumberOfItemsInTimetable++)
          {
            this.prices[maximumNumberOfItemsInTimetable].Value = NullReasons.None;
          }

          /////////////
          // Teil 3: Datei in den Fahrplan schreiben. Netzwerkzugriff dauert bis zu 1 Sekunde):
          try
          {
            TimetableManager.SaveTimetable(timetableToSaveNow, this.errorMsgBuilder, this.timetableFilename, this, this.Trace);
          }
          catch (Exception ex)
          {
            MsgMfc.SendExceptionMessage(this, cy.yq(-1704939504) + this.errorMsgBuilder.ToString(), ex);
          }

          /////////////  
          // Teil 3: Wird der Fahrplan schon existieren?
          // Das Preisprotokoll enthält nur die künftigen Preisen. Vereinfachend aber auch die aktuellen und vergangenen einlesen.
          try
          {
            Timetable timetable = TimetableManager.LoadTimetable(this.timetableFilename, this.errorMsgBuilder);
            if (timetable == null)
            {
              MsgMfc.SendErrorMessage(this, cy.yq(-1704939396), this.errorMsgBuilder.ToString(), true);
            }
            else if (timetable.Schedules.Count > 0)
            {
              try
              {
                TimetableManager.RemoveOldSchedulesAndSave(timetable, startOfDayServerTime, this.timetableFilename, this.errorMsgBuilder);
              }
              catch (Exception ex)
              {
                MsgMfc.SendExceptionMessage(this, cy.yq(-1704939440) + this.errorMsgBuilder.ToString(), ex);
              }

              int made = 0, miss = 0;
              for (int i = 0; i < timetable.Schedules.Count; i++)
              {
                Schedule schedule = timetable.Schedules[i];
                int scheduleTimeOffset;
                scheduleTimeOffset = (int)((schedule.Timestamp.Ticks - startOfDayServerTime.Ticks) / TimeSpan.TicksPerHour);
                if ((scheduleTimeOffset >= 0) && (scheduleTimeOffset < this.prices.Length))
                {
                  if (schedule.Value.HasValue)
                  {
                    if (this.prices[scheduleTimeOffset].Value == (DoubleN)schedule.Value.Value)
                    {
                      made++;
                      continue;
                    }
                  }
                  else if (!schedule.Value.HasValue && (this.prices[scheduleTimeOffset].Value == (DoubleN)NullReasons.Disturbance))
                  {
                    made++;
                    continue;
                  }

                  miss++;
                }
              }

              LogMfc.Debug(cy.yq(-1704939353) + timetable.Schedules.Count.ToString() + cy.yq(-1704939361) + made.ToString() + cy.yq(-1704939382) + miss.ToString());
            }
          }
          catch (Exception ex)
          {
            MsgMfc.SendExceptionMessage(this, cy.yq(-1704939266), ex);
          }
        }

        this.TryGetCurrentPrice(currentTimeServerTime);
      }
      catch (Exception ex)
      {
        MsgMfc.SendExceptionMessage(this, cy.yq(-1704935425), ex);
      }
      finally
      {
        /////////////
        // Teil 3: Warten auf das nächste abfragen der Internet-Seite einstellen und wieder freigeben.
        this.PortMonitorEnter();
        // The flag is cleared under the port monitor so ComputeResult sees a consistent state when
        // it decides whether to start another query.
        try
        {
          this.isRunningWebservice = false;
        }
        finally
        {
          this.PortMonitorExit();
        }
      }
    }

    /// <summary>
    /// Sets the online bit, the current hour and price, and then min, max, their hours, the
    /// relative position and the count of available hours for the window chosen by startHour and
    /// numberOfHours. Without those parameters the window starts at the current hour and runs to
    /// the end of the 48 slots.
    /// </summary>
    private void TryGetCurrentPrice(DateTime localTimeTime)
    {
      if (this.service == null)
      {
        this.Current.Value = this.Current.Min;
      }
      else
      {
        this.Current.Value = this.service.IsOnline ? this.Current.Max : this.Current.Min;
      }

      if (this.currentHour != null)
      {
        this.currentHour.Value = localTimeTime.Hour;
      }

      // Uses only the hour of the day, so this index is always 0..23 and reads the first day of
      // the grid.
      this.currentPrice.Value = this.prices[localTimeTime.Hour].Value;

      // ab dieser Stelle Berechnung über Start, Dauer, Minima, Maxima
      int startHourNr = localTimeTime.Hour;

      if (this.startHour != null)
      {
        DoubleN startHourN = this.startHour.Value;
        if (startHourN.HasValue)
        {
          startHourN = this.startHour.Value;
          startHourNr = (int)startHourN.Value;
        }
      }

      int numberOfHoursNr = this.prices.Length;
      if (this.numberOfHours != null)
      {
        DoubleN numberOfHoursN = this.numberOfHours.Value;
        if (numberOfHoursN.HasValue)
        {
          numberOfHoursN = this.numberOfHours.Value;
          numberOfHoursNr = (int)numberOfHoursN.Value;
        }
      }

      // Ende berechnen:
      int EndHour = startHourNr + numberOfHoursNr;

      // aber nicht größer als vorhanden
      if (EndHour > this.prices.Length)
      {
        EndHour = this.prices.Length;
      }

      // availableHours counts valid prices across all 48 slots, before, inside and after the
      // window, not just inside it.
      int validHours = 0;
      for (int i = 0; i < startHourNr; i++)
      {
        DoubleN smallPrice;
        smallPrice = this.prices[i].Value;
        if (smallPrice.HasValue)
        {
          validHours++;
        }
      }

      double min = double.MaxValue, max = double.MinValue;
      int minIndex = 0;
      int maxIndex = 0;

      for (int i = startHourNr; i < EndHour; i++)
      {
        DoubleN smallPrice;
        smallPrice = this.prices[i].Value;
        if (smallPrice.HasValue)
        {
          smallPrice = this.prices[i].Value;
          double price = smallPrice.Value;

          // Strict comparisons keep the earliest hour when several hours share the same min or max
          // price.
          if (price > max)
          {
            max = price;
            maxIndex = i;
          }

          if (price < min)
          {
            min = price;
            minIndex = i;
          }

          validHours++;
        }
      }

      for (int i = EndHour; i < this.prices.Length; i++)
      {
        DoubleN smallPrice;
        smallPrice = this.prices[i].Value;
        if (smallPrice.HasValue)
        {
          validHours++;
        }
      }

      this.availableHours.Value = validHours;

      // min <= max holds only if at least one valid price lay in the window. With none, min stays
      // double.MaxValue and max stays double.MinValue, and every derived output is set to
      // Disturbance.
      if (min <= max)
      {
        this.minPrice.Value = min;

        if (this.minHour != null)
        {
          this.minHour.Value = minIndex;
        }

        this.maxPrice.Value = max;
        if (this.maxHour != null)
        {
          this.maxHour.Value = maxIndex;
        }

        DoubleN currentPriceN = this.currentPrice.Value;
        if (currentPriceN.HasValue)
        {
          // Relative position of the current price between min and max of the selected window.
          // Example: min 10, max 30, current 25 gives (25 - 10) / 20 * 100 = 75. When all valid
          // prices in the window are equal, max - min is 0. The current hour may also lie outside
          // the window, so the value can fall below 0 or above 100.
          this.currentPricePercent.Value = (this.currentPrice.Value - (DoubleN)min) / (DoubleN)(max - min) * 100;
        }
        else
        {
          this.currentPricePercent.Value = NullReasons.Disturbance;
        }
      }
      else
      {
        this.minPrice.Value = NullReasons.Disturbance;
        this.maxPrice.Value = NullReasons.Disturbance;
        if (this.minHour != null)
        {
          this.minHour.Value = NullReasons.Disturbance;
        }

        if (this.maxHour != null)
        {
          this.maxHour.Value = NullReasons.Disturbance;
        }

        this.currentPricePercent.Value = NullReasons.Disturbance;
      }
    }
    #endregion // Berechnungs- und Pegelprüfungsverfahren

    #region Zuordnung neuer Connectoren im Werk und bei de-serialisierung
    /// <summary>
    /// Version 2 oder höher. Erzeugt die neuen Connectoren. 
    /// </summary>
    private void ConstructNewVersion2andMoreFields()
    {
      // V2
      // startHour
      if (this.startHour == null)
      {
        this.startHour = new PortConnector(this, (byte)Connectors.StartHour, false, false, new PortConnectorValues(PortConnectorValueTypes.Real, 0, 0, 48)) { CanChangeLimits = false };
      }

      // numberOfHours
      if (this.numberOfHours == null)
      {
        this.numberOfHours = new PortConnector(this, (byte)Connectors.NumberOfHours, false, false, new PortConnectorValues(PortConnectorValueTypes.Real, 0, 0, 48)) { CanChangeLimits = false };
      }

      if (this.maxHour == null)
      {
        this.maxHour = new PortConnector(this, (byte)Connectors.MaxHour, false, true, new PortConnectorValues(PortConnectorValueTypes.Real, 0, 0, 48)) { CanChangeLimits = false };
      }

      if (this.minHour == null)
      {
        this.minHour = new PortConnector(this, (byte)Connectors.MinHour, false, true, new PortConnectorValues(PortConnectorValueTypes.Real, 0, 0, 48)) { CanChangeLimits = false };
      }

      // Wenn fehlend neu anlegen:
      if (this.currentHour == null)
      {
        this.currentHour = new PortConnector(this, (byte)Connectors.CurrentHour, false, true, new PortConnectorValues(PortConnectorValueTypes.Real, 0, 0, 48)) { CanChangeLimits = false };
      }

      #region Array für Verteilungspegel anlegen
      for (int i = 0; i < 48; i++)
      {
        if (this.prices[i] == null)
        {
          // Connector IDs for the hourly prices run from 32 to 79, one per hour of the 48-hour
          // grid, starting at local midnight.
          this.prices[i] = new PortConnector(this, (byte)((byte)Connectors.HourlyPrices + i), false, true, new PortConnectorValues(PortConnectorValueTypes.Real, 2, -10000, 10000));
        }

        // Hourly prices are stored with Send2Flash, so values loaded from the timetable or the
        // service persist.
        this.prices[i].Send2Flash = true;
      }
      #endregion Array für Verteilungspegel anlegen
    }

    /// <inheritdoc />
    public override void SetSerializeCompatiblity(SerializeVersion version)
    {
      base.SetSerializeCompatiblity(version);

      // The new connectors are added only when their ID is not yet in the list. This keeps a port
      // that was already built in the constructor from getting duplicate entries.
      if (version >= SerializeVersion.AddConnectorsVersion2)
      {
        this.ConstructNewVersion2andMoreFields();

        if (this.ConnectorList.FindConnectorByConID((byte)Connectors.StartHour) == null)
        {
          this.ConnectorList.Add(this.startHour);
        }

        if (this.ConnectorList.FindConnectorByConID((byte)Connectors.NumberOfHours) == null)
        {
          this.ConnectorList.Add(this.numberOfHours);
        }

        if (this.ConnectorList.FindConnectorByConID((byte)Connectors.CurrentHour) == null)
        {
          this.ConnectorList.Add(this.currentHour);
        }

        if (this.ConnectorList.FindConnectorByConID((byte)Connectors.MinHour) == null)
        {
          this.ConnectorList.Add(this.minHour);
        }

        if (this.ConnectorList.FindConnectorByConID((byte)Connectors.MaxHour) == null)
        {
          this.ConnectorList.Add(this.maxHour);
        }

        for (int i = 0; i < 48; i++)
        {
          if (this.ConnectorList.FindConnectorByConID((byte)((byte)Connectors.HourlyPrices + i)) == null)
          {
            this.ConnectorList.Add(this.prices[i]);
          }
        }
      }
      else if (version < SerializeVersion.AddConnectorsVersion2)
      {
        RemoveNewFeatureConnector(ref this.startHour);
        RemoveNewFeatureConnector(ref this.numberOfHours);
        RemoveNewFeatureConnector(ref this.currentHour);
        RemoveNewFeatureConnector(ref this.minHour);
        RemoveNewFeatureConnector(ref this.maxHour);
        for (int i = 0; i < 48; i++)
        {
          if (this.prices[i] != null)
          {
            this.ConnectorList.Remove(this.prices[i]);
          }
        }
      }
    }
    #endregion Neue Connectoren im Werk und bei de-serialisierung

    #region Serializer-Methods
    private byte serializerVersion = 1;

    /// <summary>
    /// Objekt serialisieren. Die Subklasse schreibt die zusätzlichen Felder rein oder ruf nur die Base-Klasse auf.
    /// </summary>
    /// <param name="serializer">Serializer-Objekt.</param>
    /// <param name="stream">Stream, welcher das Serielle Speichermedium repräsentiiert,
    /// zB. Netzwerksocket, RS232, Datei, Speicher</param>
    public void Serialize(SerializeMfc serializer, Stream stream)
    {
      stream.WriteByte(this.serializerVersion);

      base.Serialize(serializer, stream);
    }

    /// <summary>
    /// Objekt Deserialisieren. Die Subklasse liest die zusätzlichen Felder rein oder ruf nur die Base-Klasse auf.
    /// </summary>
    /// <param name="serializer">Serializer-Objekt.</param>
    /// <param name="stream">Stream, welcher das Serielle Speichermedium repräsentiiert,
    /// zB. Netzwerksocket, RS232, Datei, Speicher</param>
    public void DeSerialize(SerializeMfc serializer, Stream stream)
    {
      // The first byte is the format version of this port; only version 1 is understood, and
      // anything else throws.
      byte deserializerVersion = (byte)stream.ReadByte();
      if (deserializerVersion == 1)
      {
        base.DeSerialize(serializer, stream);
      }
      else
      {
        throw new NotSupportedException(cy.yq(-1704939310) + deserializerVersion.ToString());
      }
    }
    #endregion Serializer-Methods
  }
}
