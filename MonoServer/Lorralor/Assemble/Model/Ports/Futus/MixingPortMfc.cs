using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Futus
{
    /// <summary>
    /// Mixing valve temperature input of a module: Current is the reading, Kalibri the calibration offset that the driver adds to it.
    /// </summary>
    public class MixingPortMfc : KombiPortBaseMfc
    {
        public PortConnector Kalibri;

        public MixingPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Mixing)
        {
            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Number);
            ConnectorList.Add(Current);
            Kalibri = new PortConnector(this, 3, true, false, PortConnectorValueTypes.Number);
            ConnectorList.Add(Kalibri);
        }
    }
}
