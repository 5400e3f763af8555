using System;

namespace Oblerio.MBusConnector.MBusTunnelProtocol.Exceptions
{
    /// <summary>
    /// Raised when a payload does not fit into one tunnel telegram.
    /// </summary>
    public class MaximumMessageLengthExceededException : Exception
    {
        public MaximumMessageLengthExceededException(string message) : base(message)
        {
        }
    }
}
