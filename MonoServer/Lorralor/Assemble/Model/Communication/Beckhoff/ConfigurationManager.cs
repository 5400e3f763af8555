/*
 * Declares a class whose only member is an empty parameterless constructor.
 */
namespace Lorralor.Assemble.Model.Communication.Beckhoff
{
    class ConfigurationManager
    {
        public ConfigurationManager()
        {
            
        }
    }
}
