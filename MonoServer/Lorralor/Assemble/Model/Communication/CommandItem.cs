/*
 * Plain data holder pairing a port connector with the delegate to run for it, plus flags for
 * queueing, priority and port-value setting, a retry tick value and a last result. It has no logic
 * of its own beyond giving that result a starting value.
 */
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Distributed;
using Lorralor.Assemble.Model.Common;


namespace Lorralor.Assemble.Model.Communication
{
    public class CommandItem
    {
        private Lorralor.Assemble.Model.Connect.PortConnector portConnector;

        private ConnectorFunctionDelegate connectorFunction;

        private bool isInQueue;

        private bool priority;

        private bool setPortValue;

        /// <summary>
        /// The unit and meaning of this value are set by whoever assigns it; nothing here reads or
        /// changes it.
        /// </summary>
        private long retryTicks;

        private Lorralor.Assemble.Model.Common.ResultInfo lastResultInfo;

        public Lorralor.Assemble.Model.Connect.PortConnector PortConnector
        {
            get { return this.portConnector; }
            set { this.portConnector = value; }
        }

        public ConnectorFunctionDelegate ConnectorFunction
        {
            get { return this.connectorFunction; }
            set { this.connectorFunction = value; }
        }

        public bool IsInQueue
        {
            get { return this.isInQueue; }
            set { this.isInQueue = value; }
        }

        public bool Priority
        {
            get { return this.priority; }
            set { this.priority = value; }
        }

        public bool SetPortValue
        {
            get { return this.setPortValue; }
            set { this.setPortValue = value; }
        }

        public long RetryTicks
        {
            get { return this.retryTicks; }
            set { this.retryTicks = value; }
        }

        public Lorralor.Assemble.Model.Common.ResultInfo LastResultInfo
        {
            get { return this.lastResultInfo; }
            set { this.lastResultInfo = value; }
        }

        public CommandItem()
        {
            // A new item reports ResultInfo.OK until something assigns another result.
            this.LastResultInfo = Lorralor.Assemble.Model.Common.ResultInfo.OK;
        }
    }
}
