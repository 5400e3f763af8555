/*
 * Distributes a power setpoint from the Current connector across the schema's balance clients
 * whose ActiveBalancerId matches this port's BalancerId. On schema start the port registers itself
 * with the schema and computes once. On stop and on dispose it deregisters. Every connector change
 * and every Freigabe change reruns ComputeResult, which runs under the port monitor and zeroes
 * clients that cannot take part. It then splits the setpoint either proportionally to SOC or in
 * SOC-ordered groups, and publishes the client count in Registered and the unassigned leftover in
 * RemainingPower. A positive setpoint charges, a negative one discharges, and a zero or missing
 * one sets all bound clients to 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Communication;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Serializer;


namespace Lorralor.Assemble.Model.Ports.Logic

{
    /// <summary>
    /// Die Stellgröße wird realisiert als Float
    /// </summary>
    public class BalanceMasterPortMfc : LogicPortBaseMfc, IBalanceMaster
    {
        #region Constructor
        /// <summary>
        /// Builds the five connectors and adds them to ConnectorList. Only BalancerID and
        /// Proportional have Send2Flash set to true; Current, Registered and RemainingPower have it
        /// set to false.
        /// </summary>
        public BalanceMasterPortMfc(FunctionBlockMfc fb, UInt16 iFBAddress)
            : base(fb, iFBAddress, PortTypes.BalanceMaster)
        {
            Current = new PortConnector(this, (byte)Connectors.Current, true, false, PortConnectorValueTypes.DoubleN);
            Current.Send2Flash = false;
            Current.IsImportantForLogic = true;
            // CanChangeLimits is false, so the value range given here for the balancer number
            // stays fixed.
            BalancerID = new PortConnector(this, (byte)Connectors.BalancerID, false, false, new PortConnectorValues(PortConnectorValueTypes.DoubleN, 0, 1, 99));
            BalancerID.Send2Flash = true;
            BalancerID.CanChangeLimits = false;
            BalancerID.IsImportantForLogic = true;
            Proportional = new PortConnector(this, (byte)Connectors.Proportional, false, false, new PortConnectorValues(PortConnectorValueTypes.BoolN));
            Proportional.Send2Flash = true;
            Proportional.CanChangeLimits = false;

            Registered = new PortConnector(this, (byte)Connectors.Registered, false, true, new PortConnectorValues(PortConnectorValueTypes.DoubleN) { Max = 1000 });
            Registered.Send2Flash = false;
            Registered.CanChangeLimits = false;
            RemainingPower = new PortConnector(this, (byte)Connectors.RemainingPower, false, true, PortConnectorValueTypes.DoubleN);
            RemainingPower.Send2Flash = false;


            ConnectorList.Add(BalancerID);
            ConnectorList.Add(Proportional);
            ConnectorList.Add(Current);
            ConnectorList.Add(Registered);
            ConnectorList.Add(RemainingPower);
        }

        /// <summary>
        /// Written as the first byte by Serialize; DeSerialize accepts only the value 1.
        /// </summary>
        private byte _versionNumber = 1;

        #endregion Constructor

        /// <summary>
        /// Truncates the connector value to int when it is greater than 0, and otherwise yields 0
        /// (for example 3.7 gives 3, and null gives 0). In the charge and discharge branches there
        /// is no BalancerId &gt; 0 guard, so with 0 they match clients whose ActiveBalancerId is
        /// null or 0.
        /// </summary>
        public int BalancerId => (int)(
                                    BalancerID.Value.HasValueGT0
                                        ? BalancerID.Value.Value
                                        : 0d
                                );

        #region Connectors of Function Block

        /// <summary>
        /// Byte numbers passed as the connector id to each PortConnector created in the
        /// constructor.
        /// </summary>
        public enum Connectors : byte
        {
            Current = 1,
            Freigabe = 2,
            BalancerID = 11,
            Proportional = 12,
            Registered = 13,
            RemainingPower = 14
        }

        private PortConnector BalancerID;
        private PortConnector Registered;
        private PortConnector Proportional;
        private PortConnector RemainingPower;
        #endregion Connectors of Function Block

        #region Public Methods

        /// <summary>
        /// The base runs first. Then the port is registered with the schema, and one computation
        /// gives the bound clients an initial assignment.
        /// </summary>
        public override void SchemaStarted()
        {
            // Im Kontext des Function Block Autorestart aufgerufen

            base.SchemaStarted();

            FunctionBlock.Schema.ActivateBalanceMaster(this);

            ComputeResult();
        }

        /// <summary>
        /// Deregisters from the schema before the base stop logic runs.
        /// </summary>
        public override void SchemaStopping()
        {
            // Im Kontext des Function Block Autorestart aufgerufen
            FunctionBlock.Schema.RemoveBalanceMaster(this);
            base.SchemaStopping();
        }

        /// <summary>
        /// Works only while FreigabeEuI is set and the schema is running; otherwise no client and
        /// no output connector is touched. The monitor is released in finally, so the early returns
        /// below cannot leave it held.
        /// </summary>
        public override void ComputeResult()
        {
            PortMonitorEnter();

            try
            {
                if (FreigabeEuI && FunctionBlock.Schema.IsRunning)
                {
                    var remainingPower = 0d;
                    // A missing or exactly zero setpoint falls into this branch; any other value
                    // is sorted by sign below.
                    if (!Current.Value!.HasValue || Current.Value.Value == 0d)
                    {
                        // Kein Sollwert: alle zugeordneten Clients auf 0 setzen
                        var previousClients = FunctionBlock.Schema.BalanceClients
                            .Where(c => BalancerId > 0 && c.ActiveBalancerId.GetValueOrDefault() == BalancerId)
                            .ToList();
                        // Sets every client bound to this balancer to 0. With BalancerId 0 nothing
                        // matches, so Registered becomes 0. RemainingPower stays at 0 in this
                        // branch.
                        foreach (var client in FunctionBlock.Schema.BalanceClients
                                     .Where(c => BalancerId > 0 && c.ActiveBalancerId.GetValueOrDefault() == BalancerId))
                        {
                            client.Power = 0;
                        }

                        Registered.Value = previousClients.Count;
                    }
                    else if (Current.Value.HasValueGT0)
                    {
                        // Laden: volle oder nicht nutzbare Clients auf 0
                        var previousClients = FunctionBlock.Schema.BalanceClients
                            .Where(c => c.ActiveBalancerId.GetValueOrDefault() == BalancerId)
                            .Where(c => c.SOC is null or >= 100 || c.MAX is null or < 0.01)
                            .ToList();
                        // Clients that are full (SOC missing or at least 100) or unusable (MAX
                        // missing or below 0.01) get 0. They are still counted in Registered but
                        // are left out of the distribution.
                        foreach (var client in previousClients)
                        {
                            client.Power = 0;
                        }

                        // remainingPower starts at the whole setpoint and shrinks with every
                        // assignment. requestedPower keeps the base that the shares are computed
                        // from.
                        remainingPower = Current.Value.Value;
                        var requestedPower = remainingPower;

                        // Sorted by ascending SOC, so the emptiest client comes first. The grouped
                        // mode depends on this order.
                        var clients = FunctionBlock.Schema.BalanceClients
                                .Where(c => c.ActiveBalancerId.GetValueOrDefault() == BalancerId)
                                .Where(c => c.SOC is < 100 && c.MAX is >= 0.01)
                                .OrderBy(c => c.SOC!.Value)
                                .ToList()
                            ;
                        Registered.Value = clients.Count + previousClients.Count;

                        // With no eligible client the method returns before RemainingPower is
                        // written, so that connector keeps its previous value.
                        if (clients.Count < 1)
                        {
                            return; // Kein Fehler
                        }

                        if (Proportional.Value!.HasValueGT0)
                        {
                            // Sums the headroom 100 − SOC. For example, SOCs 20 and 60 give 80 +
                            // 40 = 120.
                            var sumSoc = clients
                                .Sum(c => 100 - c.SOC!.Value);

                            /* Erst mal proportional */
                            var internet = false;
                            foreach (var client in clients)
                            {
                                if (Math.Round(remainingPower, 2) < 0.01)
                                {
                                    client.Power = 0;
                                    continue;
                                }

                                // Share is requested × headroom ÷ sumSoc, rounded to 2 places and
                                // capped at MAX. With 10 requested and SOCs 20 and 60, the shares
                                // are 6.67 and 3.33. If the first client's MAX is 5, it gets 5 and
                                // the remainder is 1.67.
                                var maxOrFull =
                                    Math.Min(
                                        Math.Round(requestedPower *
                                                   (100 - client.SOC!.Value) /
                                                   sumSoc, 2),
                                        client.MAX!.Value);
                                if (maxOrFull > 0)
                                {
                                    internet = true;
                                    client.Power = maxOrFull;
                                    remainingPower -= maxOrFull;
                                }
                                else
                                {
                                    client.Power = 0;
                                }
                            }

                            // Spreads the remainder again, based on the leftover only, as long as
                            // the previous pass placed something. It stops once no client has free
                            // capacity or the rounded remainder reaches 0.
                            while (internet && Math.Round(remainingPower, 2) > 0)
                            {
                                // Dann der Rest
                                requestedPower = remainingPower;
                                internet = false;
                                foreach (var client in clients)
                                {
                                    if (Math.Round(remainingPower, 2) < 0.01) break;
                                    // Power is set for every client in the pass above, so it is
                                    // not null here.
                                    var iCanAccept = client.MAX!.Value - client.Power!.Value;
                                    if (iCanAccept > 0)
                                    {
                                        // The extra 0.01 makes even tiny shares move something, so
                                        // the remainder keeps shrinking. For example, 1.67 left
                                        // with a client at SOC 60 gives round(1.67 × 40 ÷ 120) +
                                        // 0.01 = 0.57.
                                        var idealLoad = Math.Round(requestedPower * (100 - client.SOC!.Value) / sumSoc,
                                            2) +
                                                        0.01;
                                        if (idealLoad > 0)
                                        {
                                            var currentLoad = Math.Min(idealLoad, iCanAccept);
                                            client.Power += currentLoad;
                                            remainingPower -= currentLoad;
                                            internet = true;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Per-client amounts are collected here and written to the clients
                            // only after the loop.
                            var assigned = new double[clients.Count];
                            var currentIndex = 0;
                            /* Nicht Proportional
                            Zuerst niedrigster SOC, ggfs alle ähnlichen gleich, dann nächster ... */
                            while (currentIndex < clients.Count)
                            {
                                var currentClient = clients[currentIndex];
                                if (Math.Round(remainingPower, 2) < 0.01) break;
                                var nextIndex = currentIndex + 1;
                                var sumMaxPowerOfAllowed = currentClient.MAX!.Value;
                                // Groups the following clients whose SOC is less than 5 points
                                // above the current one. For example, SOCs 10, 12, 14.9 and 20
                                // group the first three. currentIndex only moves forward, so
                                // assigned entries ahead of it are still 0 and the sum is the
                                // group's total MAX.
                                while (nextIndex < clients.Count &&
                                       clients[nextIndex].SOC < currentClient.SOC + 5)
                                {
                                    sumMaxPowerOfAllowed += clients[nextIndex].MAX!.Value - assigned[nextIndex];
                                    nextIndex++;
                                }

                                // Within a group, each client gets the same fraction of its free
                                // capacity. For example, 6 left with MAX 4, 4 and 4 gives a ratio
                                // of 0.5, so each client gets 2. With 20 left the ratio is at
                                // least 1, so each gets 4 and 8 carries over to the next group.
                                if (nextIndex > currentIndex + 1)
                                {
                                    /* Gleich OK */
                                    var proportional = remainingPower / sumMaxPowerOfAllowed;
                                    for (; currentIndex < nextIndex; currentIndex++)
                                    {
                                        currentClient = clients[currentIndex];
                                        double nowAssigned;
                                        if (proportional < 1)
                                        {
                                            nowAssigned = Math.Min(
                                                Math.Round((currentClient.MAX!.Value - assigned[currentIndex]) *
                                                           proportional,
                                                    2), remainingPower);
                                        }
                                        else
                                        {
                                            nowAssigned = Math.Min(
                                                currentClient.MAX!.Value - assigned[currentIndex], remainingPower);
                                        }

                                        assigned[currentIndex] += nowAssigned;
                                        remainingPower -= nowAssigned;
                                    }
                                }
                                else
                                {
                                    /* Zu hoher Unterschied */
                                    var nowAssigned = Math.Min(
                                        currentClient.MAX!.Value - assigned[currentIndex], remainingPower);
                                    // A lone client takes as much as its MAX and the remainder
                                    // allow, and the loop moves on to the next SOC.
                                    assigned[currentIndex] += nowAssigned;
                                    remainingPower -= nowAssigned;
                                    currentIndex++;
                                }
                            }

                            // Amounts below 0.01 are written as 0.
                            for (var cx = 0; cx < assigned.Length; cx++)
                            {
                                if (assigned[cx] < 0.01) clients[cx].Power = 0;
                                else clients[cx].Power = assigned[cx];
                            }
                        }
                    }
                    else
                    {
                        // Entladen: leere oder nicht nutzbare Clients auf 0
                        var previousClients = FunctionBlock.Schema.BalanceClients
                            .Where(c => c.ActiveBalancerId.GetValueOrDefault() == BalancerId)
                            .Where(c => c.SOC is null or <= 0 || c.MAX is null or < 0.01)
                            .ToList();
                        // In discharge, empty clients (SOC missing or at most 0) and unusable ones
                        // (MAX missing or below 0.01) get 0. They are counted in Registered but
                        // not used.
                        foreach (var client in previousClients)
                        {
                            client.Power = 0;
                        }

                        // Here the setpoint is negative, so every assignment below is negative and
                        // subtracting it moves remainingPower up toward 0.
                        remainingPower = Current.Value.Value;
                        var requestedPower = remainingPower;

                        // Sorted by descending SOC, so the fullest client gives power first.
                        var clients = FunctionBlock.Schema.BalanceClients
                                .Where(c => c.ActiveBalancerId.GetValueOrDefault() == BalancerId)
                                .Where(c => c.SOC is > 0 && c.MAX is >= 0.01)
                                .OrderByDescending(c => c.SOC!.Value)
                                .ToList()
                            ;
                        Registered.Value = clients.Count + previousClients.Count;

                        if (clients.Count < 1)
                        {
                            return; // Kein Fehler
                        }

                        if (Proportional.Value!.HasValueGT0)
                        {
                            // The weight is the SOC itself. For example, −10 requested with SOCs
                            // 80 and 40 gives −6.67 and −3.33.
                            var sumSoc = clients
                                .Sum(c => c.SOC!.Value);

                            /* Erst mal proportional */
                            var internet = false;
                            foreach (var client in clients)
                            {
                                // Once the unrounded remainder is above −0.01, the remaining
                                // clients get 0.
                                if (remainingPower > -0.01)
                                {
                                    client.Power = 0;
                                    continue;
                                }

                                // Math.Max with −MAX caps the discharge at the client's MAX. For
                                // example, a share of −6.67 with MAX 5 becomes −5.
                                var maxOrFull =
                                    Math.Max(
                                        Math.Round(requestedPower *
                                                   client.SOC!.Value /
                                                   sumSoc, 2),
                                        -client.MAX!.Value);
                                if (maxOrFull < 0)
                                {
                                    internet = true;
                                    client.Power = maxOrFull;
                                    remainingPower -= maxOrFull;
                                }
                                else
                                {
                                    client.Power = 0;
                                }
                            }

                            // Mirror of the charge remainder loop. It runs while the previous pass
                            // placed something and the rounded remainder is still negative.
                            while (internet && Math.Round(remainingPower, 2) < 0)
                            {
                                // Dann der Rest
                                requestedPower = remainingPower;
                                internet = false;
                                foreach (var client in clients)
                                {
                                    if (Math.Round(remainingPower, 2) > -0.01) break;
                                    // Negative free capacity: how much further the client can go
                                    // down before reaching −MAX.
                                    var iCanAccept = -client.MAX!.Value - client.Power!.Value;
                                    if (iCanAccept < 0)
                                    {
                                        // Subtracting 0.01 keeps every share at least slightly
                                        // negative, so the remainder keeps moving toward 0.
                                        var idealLoad = Math.Round(requestedPower * client.SOC!.Value / sumSoc,
                                            2) -
                                                        0.01;
                                        if (idealLoad < 0)
                                        {
                                            var currentLoad = Math.Max(idealLoad, iCanAccept);
                                            client.Power += currentLoad;
                                            remainingPower -= currentLoad;
                                            internet = true;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            var assigned = new double[clients.Count];
                            var currentIndex = 0;
                            /* Nicht Proportional
                            Zuerst höchster SOC, ggfs alle ähnlichen gleich, dann nächster ... */
                            while (currentIndex < clients.Count)
                            {
                                var currentClient = clients[currentIndex];
                                if (remainingPower > -0.01) break;
                                var nextIndex = currentIndex + 1;
                                // Sums negative capacities of clients whose SOC is less than 5
                                // points below the current one. Both this sum and the remainder
                                // are negative, so the ratio computed below is positive.
                                var sumMaxPowerOfAllowed = -currentClient.MAX!.Value;
                                while (nextIndex < clients.Count &&
                                       clients[nextIndex].SOC > currentClient.SOC - 5)
                                {
                                    sumMaxPowerOfAllowed += -clients[nextIndex].MAX!.Value - assigned[nextIndex];
                                    nextIndex++;
                                }

                                if (nextIndex > currentIndex + 1)
                                {
                                    /* Gleich OK */
                                    var proportional = remainingPower / sumMaxPowerOfAllowed;
                                    // For example, −6 left with MAX 4, 4 and 4 gives a ratio of
                                    // 0.5, so each client gets −2. With −20 left each gets −4 and
                                    // −8 carries over.
                                    for (; currentIndex < nextIndex; currentIndex++)
                                    {
                                        currentClient = clients[currentIndex];
                                        double nowAssigned;
                                        if (proportional < 1)
                                        {
                                            nowAssigned = Math.Max(
                                                Math.Round((-currentClient.MAX!.Value - assigned[currentIndex]) *
                                                           proportional,
                                                    2), remainingPower);
                                        }
                                        else
                                        {
                                            nowAssigned = Math.Max(
                                                -currentClient.MAX!.Value - assigned[currentIndex], remainingPower);
                                        }

                                        assigned[currentIndex] += nowAssigned;
                                        remainingPower -= nowAssigned;
                                    }
                                }
                                else
                                {
                                    /* Zu hoher Unterschied */
                                    var nowAssigned = Math.Max(
                                        -currentClient.MAX!.Value - assigned[currentIndex], remainingPower);
                                    // A lone client gives as much as −MAX and the remainder allow.
                                    assigned[currentIndex] += nowAssigned;
                                    remainingPower -= nowAssigned;
                                    currentIndex++;
                                }
                            }

                            for (var cx = 0; cx < assigned.Length; cx++)
                            {
                                // Amounts above −0.01 are written as 0.
                                if (assigned[cx] > -0.01) clients[cx].Power = 0;
                                else clients[cx].Power = assigned[cx];
                            }
                        }
                    }
                    // Publishes the part of the setpoint that could not be placed. It is 0 after
                    // the zero-setpoint branch.
                    RemainingPower.Value = remainingPower;
                }
            }
            finally
            {
                PortMonitorExit();
            }
        }

        /// <summary>
        /// Deregisters from the schema first, then releases the four connectors held in this
        /// class's fields by ref, and finally runs the base cleanup.
        /// </summary>
        public override void Dispose()
        {
            FunctionBlock.Schema.RemoveBalanceMaster(this);
            DisposeConnector(ref BalancerID);
            DisposeConnector(ref Registered);
            DisposeConnector(ref Proportional);
            DisposeConnector(ref RemainingPower);
            base.Dispose();
        }

        /// <summary>
        /// A change of the enable input reruns the distribution, which writes nothing while
        /// FreigabeEuI is off.
        /// </summary>
        public override void OnFreigabeChanged()
        {
            ComputeResult();
        }

        public override void ConnectorValueChanged(PortConnector connector)
        {
            /* dieser Port kann von mehreren Threads aufgerufen werden, wenn mehrere Verbindungen am Freigabe-Connector hängen */
            try
            {
                // The base handles the change first, so ComputeResult sees the updated state.
                base.ConnectorValueChanged(connector);
                ComputeResult();
            }
            catch (Exception Ex)
            {
                // Exceptions are reported through MsgMfc for that connector instead of reaching
                // the caller.
                MsgMfc.SendCVCException(connector, Ex);
            }
        }

        /// <summary>
        /// Writes the version byte before the base data; DeSerialize reads them in the same order.
        /// </summary>
        public void Serialize(SerializeMfc serializer, Stream stream)
        {
            // Port
            stream.WriteByte(_versionNumber);
            base.Serialize(serializer, stream);
        }

        public void DeSerialize(SerializeMfc serializer, Stream stream)
        {
            // Port
            var VersionNumber = (byte)stream.ReadByte();
            // ReadByte returns −1 at the end of the stream, which becomes 255 after the cast, so
            // an empty stream is rejected here too.
            if (VersionNumber != 1)
                throw new NotSupportedException("BalanceMasterPortMfc can't DeSerialize VersionNumber=" +
                                                VersionNumber);

            base.DeSerialize(serializer, stream);
        }

        #endregion Public Methods
    }
}
