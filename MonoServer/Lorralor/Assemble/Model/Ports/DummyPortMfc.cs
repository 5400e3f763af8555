/*
 * A port of type Dummy that adds no connectors or data of its own beyond what PortBaseMfc gives
 * it.
 */
namespace Lorralor.Assemble.Model.Ports
{
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Serializer;

    public class DummyPortMfc : PortBaseMfc, ISerializeMfc
    {
        public DummyPortMfc(FunctionBlockMfc fb, ushort iFBAddress)
            : base(fb, iFBAddress, PortTypes.Dummy)
        {
        }
    }
}
