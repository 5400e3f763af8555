/*
 * Holds a port's list of MQTT item configurations and maps a flat connector index back to the item
 * that owns it.
 */
namespace Lorralor.Assemble.Model.Ports.Extensions
{
	using Lorralor.Assemble.Model.Serializer;

	public class MQTTIOPortConfig : ISerializableList
	{
		public MQTTIOPortConfigItem[] Items = new MQTTIOPortConfigItem[0];

		public MQTTIOPortConfig()
		{ }

		public void Create(int iCount)
		{
			Items = new MQTTIOPortConfigItem[iCount];
			for (int i = 0; i < Items.Length; i++)
				Items[i] = new MQTTIOPortConfigItem();
		}

		/// <summary>
		/// Items own consecutive connector ranges in array order. With item counts 2 and 3, index 3
		/// returns the second item with subIndex 1. An index past the total returns null with
		/// subIndex 0.
		/// </summary>
		public MQTTIOPortConfigItem GetItemByConIndex(int conIndex, out int subIndex)
		{
			int iCount = 0;
			int iLast = 0;
			int l = Items.Length;
			for (int i = 0; i < l; i++)
			{
				iCount += Items[i].ItemCount;
				if (iCount > conIndex)
				{
					subIndex = conIndex - iLast;
					return Items[i];
				}
				iLast = iCount;
			}
			subIndex = 0;
			return null;
		}

		public System.Array Array => Items;
	}
}
