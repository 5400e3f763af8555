/*
 * Marks a property with a name string kept in the public AttributeName field, which stays null
 * when the parameterless constructor is used.
 */
namespace Lorralor.Assemble.BusinessLogic.Mfc.Common
{
    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class SerializeNameAttribute : System.Attribute
    {
        public string AttributeName;

        public SerializeNameAttribute() : base()
        {
        }

        public SerializeNameAttribute(string attributeName) : base()
        {
            AttributeName = attributeName;
        }
    }
}
