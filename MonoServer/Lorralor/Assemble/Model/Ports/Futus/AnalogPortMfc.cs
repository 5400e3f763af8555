using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Futus
{
    /// <summary>
    /// Analog output of a module: the value set on Current is written to the module.
    /// </summary>
    public class AnalogPortMfc : KombiPortBaseMfc
    {
        public AnalogPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Analog)
        {
            Current = new PortConnector(this, 1, true, false, PortConnectorValueTypes.Number);
            ConnectorList.Add(Current);
        }
    }
}
