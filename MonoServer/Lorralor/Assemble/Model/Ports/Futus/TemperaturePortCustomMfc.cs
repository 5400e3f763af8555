using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Futus
{
    /// <summary>
    /// Temperature input of a module whose raw reading the driver converts through ScaleList (a
    /// line through its points); Kalibri is the calibration offset added to the reading.
    /// </summary>
    public class TemperaturePortCustomMfc : KombiPortBaseMfc
    {
        public PortConnector Kalibri;
        public ScaleValueList ScaleList = new ScaleValueList();

        public TemperaturePortCustomMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.TemperatureCustom)
        {
            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Number);
            ConnectorList.Add(Current);
            Kalibri = new PortConnector(this, 3, true, false, PortConnectorValueTypes.Number);
            ConnectorList.Add(Kalibri);
        }
    }
}
