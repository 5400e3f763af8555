using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Futus
{
    /// <summary>
    /// Temperature sensor input of a module: Current is the reading, Kalibri the calibration offset that the driver adds to it.
    /// </summary>
    public class TemperaturePortMfc : KombiPortBaseMfc
    {
        public PortConnector Kalibri;

        public TemperaturePortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Temperature)
        {
            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Number);
            ConnectorList.Add(Current);
            Kalibri = new PortConnector(this, 3, true, false, PortConnectorValueTypes.Number);
            ConnectorList.Add(Kalibri);
        }
    }
}
