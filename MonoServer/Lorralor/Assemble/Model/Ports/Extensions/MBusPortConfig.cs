using System;
using System.Linq;
using Lorralor.Assemble.Model.Communication.MBus;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    /// <summary>
    /// The values an M-Bus port takes from its meter: item i is data block Id (1-based) of the
    /// meter's answer to the request CField.
    /// </summary>
    public class MBusPortConfig : ISerializableList
    {
        public MBusPortConfigItem[] Items = new MBusPortConfigItem[0];

        public void Create(int iCount)
        {
            Items = new MBusPortConfigItem[iCount];
            for (int i = 0; i < Items.Length; i++)
            {
                Items[i] = new MBusPortConfigItem();
            }
        }

        public Array Array
        {
            get { return Items; }
        }

        /// <summary>
        /// The requests to send to the meter, each once.
        /// </summary>
        public CFields[] GetCFields()
        {
            return Items.Select(i => i.CField).Distinct().ToArray();
        }
    }

    public class MBusPortConfigItem
    {
        public int Id;
        public CFields CField = CFields.CFMU;
    }
}
