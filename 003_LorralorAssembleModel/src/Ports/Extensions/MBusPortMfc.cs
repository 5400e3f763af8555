using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// Port of an M-Bus meter at MAddress: MultiInputs[i] receives the value of Config.Items[i];
    /// Current is 100 while the meter answers, else 0.
    /// </summary>
    public class MBusPortMfc : BasicPortBaseMfc
    {
        public MBusPortConfig Config = new MBusPortConfig();
        public PortConnector[] MultiInputs = new PortConnector[0];

        public MBusPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.None)
        {
            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Number);
            ConnectorList.Add(Current);
        }
    }
}
