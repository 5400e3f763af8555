using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;

namespace Lorralor.Assemble.Model.Distributed
{
	/// <summary>
	/// A driver step run for one connector by the command processor.
	/// </summary>
	public delegate ResultInfo ConnectorFunctionDelegate(PortConnector connector);
}
