/*
 * Defines a pair of operations that write and read back a NetworkConfiguration; implementations
 * decide where it is kept.
 */
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Communication;

namespace Lorralor.Assemble.Model.Communication
{
    public interface INetworkManager
    {
        void WriteConfig(Lorralor.Assemble.Model.Common.NetworkConfiguration config);
        Lorralor.Assemble.Model.Common.NetworkConfiguration ReadConfig();
    }
}
