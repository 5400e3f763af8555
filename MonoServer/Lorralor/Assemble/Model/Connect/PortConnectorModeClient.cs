/*
 * Holds a PortConnectorValuesList together with an IModeObject and has no behaviour of its own.
 */
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Connect
{
	public class PortConnectorModeClient
	{
		public PortConnectorValuesList ClientList;

		public IModeObject ClientObject;
	}
}
