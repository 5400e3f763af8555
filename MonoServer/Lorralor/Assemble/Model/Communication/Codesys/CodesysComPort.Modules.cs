using System;
using Lorralor.Assemble.Model.Common;

namespace Lorralor.Assemble.Model.Communication.Codesys
{
    /// <summary>
    /// Network variables have no module addressing: these calls are not supported.
    /// </summary>
    public partial class CodesysComPort
    {
        /// <summary>
        /// Every member in this part throws NotSupportedException instead of returning a
        /// ResultInfo, so a caller that only checks result codes must also catch this exception.
        /// </summary>
        public ResultInfo ChangeAddress(ulong iOldAddress, ulong iNewAddress)
        {
            throw new NotSupportedException();
        }

        public ResultInfo ResetModul(ulong iAddress)
        {
            throw new NotSupportedException();
        }

        public ResultInfo GetModulType(int timeout, ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
        {
            throw new NotSupportedException();
        }

        public ResultInfo GetFirstModulType(int timeout, out ulong iAddress, out int iFutusType, out string strFirmware, out string strFullFirmware)
        {
            throw new NotSupportedException();
        }
    }
}
