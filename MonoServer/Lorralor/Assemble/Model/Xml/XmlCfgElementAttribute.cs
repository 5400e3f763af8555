using System;

namespace Lorralor.Assemble.Model.Xml
{
    /// <summary>
    /// Marks a property as the XML configuration element of the given name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class XmlCfgElementAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
