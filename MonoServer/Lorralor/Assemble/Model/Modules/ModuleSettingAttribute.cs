using System;

namespace Lorralor.Assemble.Model.Modules
{
    /// <summary>
    /// Marks a property as a setting shown under the given name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ModuleSettingAttribute : Attribute
    {
        public string Name { get; set; }
    }
}
