using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Ports.Futus
{
    /// <summary>
    /// Impulse counter input of a module: Current is the count; setting Reset to its maximum
    /// makes the driver reset the module's counter, which then sets Resetted.
    /// </summary>
    public class ImpulsPortMfc : KombiPortBaseMfc
    {
        public PortConnector Reset;
        public bool Resetted;

        public ImpulsPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Impuls)
        {
            Current = new PortConnector(this, 1, false, true, PortConnectorValueTypes.Number);
            ConnectorList.Add(Current);
            Reset = new PortConnector(this, 3, true, false, new PortConnectorValues(PortConnectorValueTypes.Number, 0, 1));
            ConnectorList.Add(Reset);
        }

        /// <summary>
        /// The counter value within the range of Current: a counter that ran past Current.Max
        /// starts again at 0.
        /// </summary>
        public double getValueModulo(ResultInfo result, double value)
        {
            return Current.Max > 0 ? value % (Current.Max + 1) : value;
        }
    }
}
