using System;

namespace Lorralor.Assemble.Model.Communication.Modbus
{
    /// <summary>
    /// A Modbus RTU reply whose CRC-16 does not match its bytes.
    /// </summary>
    public class CRCException : Exception
    {
        public CRCException(string message)
            : base(message)
        {
        }
    }
}
