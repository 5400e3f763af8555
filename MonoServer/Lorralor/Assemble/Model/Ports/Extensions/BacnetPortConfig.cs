/*
 * Holds the BACnet settings of a port as an array of items that can be rebuilt to a given size,
 * exposed through Array, and switched together to one serialize version.
 */
using System;

namespace Lorralor.Assemble.Model.Ports.Extensions
{
    using Lorralor.Assemble.Model.Communication.Bacnet;
    using Lorralor.Assemble.Model.Connect;
    using Lorralor.Assemble.Model.Serializer;

    public class BacnetPortConfig : ISerializableList
    {
        /// <summary>
        /// Starts empty so the loop and Array work before Create is called.
        /// </summary>
        public BacnetPortConfigItem[] Items = new BacnetPortConfigItem[0];

        public BacnetPortConfig()
        {
        }

        public void SetSerializeCompatiblity(SerializeVersion version)
        {
            for (int i = 0; i < this.Items.Length; i++)
            {
                BacnetPortConfigItem item = this.Items[i];

                if (item != null)
                {
                    item.SetSerializeCompatiblity(version);
                }
            }
        }

        public void Create(int iCount)
        {
            // Replaces the whole array with iCount fresh items; 0 gives an empty list, and a
            // negative count throws OverflowException.
            this.Items = new BacnetPortConfigItem[iCount];

            for (int i = 0; i < this.Items.Length; i++)
            {
                this.Items[i] = new BacnetPortConfigItem();
            }
        }

        public Array Array
        {
            get
            {
                return this.Items;
            }
        }
    }
}
