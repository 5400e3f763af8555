/*
 * Holds one BACnet object's settings: its identifier, object type, value range and decimal places.
 * Each property pairs a module-setting display name with an XML element name.
 */
using Lorralor.Assemble.Model.Modules;
using Lorralor.Assemble.Model.Xml;

namespace Lorralor.Assemble.Model.Communication.Bacnet
{
    public class BacnetObjectConfig
    {
        #region constructor
        /// <summary>
        /// Leaves every property at its default, so ID, Min, Max and DecimalPlaces start at 0 and
        /// ObjectType holds the enum value 0.
        /// </summary>
        public BacnetObjectConfig()
        {
        }
        #endregion

        #region getter and setter
        [ModuleSetting(Name = "Object ID")]
        [XmlCfgElement(Name = "ObjectID")]
        public uint ObjectID { get; set; }

        [ModuleSetting(Name = "Type")]
        [XmlCfgElement(Name = "ObjectType")]
        public BacnetObjectType ObjectType { get; set; }

        [ModuleSetting(Name = "Min")]
        [XmlCfgElement(Name = "Min")]
        public double Min { get; set; }

        [ModuleSetting(Name = "Max")]
        [XmlCfgElement(Name = "Max")]
        public double Max { get; set; }

        /// <summary>
        /// Stored as a byte, so only 0 to 255 fit.
        /// </summary>
        [ModuleSetting(Name = "Decimal places")]
        [XmlCfgElement(Name = "DecimalPlaces")]
        public byte DecimalPlaces { get; set; }
        #endregion
    }
}
