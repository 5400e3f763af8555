/*
 * Holds an array of PortConnectorValues that is resized by building a new array and replacing
 * Values; it never grows in place. Shrinking keeps the leading elements. AdjustCountNew fills
 * added slots with default instances. AdjustCountClone puts pcv itself at index iCurrent and
 * clones of pcv in the other added slots.
 */
using System;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Connect
{
	public class PortConnectorValuesList : ISerializableList, IDisposable
	{
		public PortConnectorValues[] Values;

		/// <summary>
		/// Exposes the same array through ISerializableList.
		/// </summary>
		public Array Array
		{
			get
			{
				return this.Values;
			}
		}

		public PortConnectorValuesList()
		{
			this.Values = new PortConnectorValues[0];
		}

		public void Create(int iCount)
		{
			this.AdjustCountNew(iCount);
		}

		public void AdjustCountNew(int iLengthNew)
		{
			if (iLengthNew == this.Values.Length)
			{
				return;
			}
			PortConnectorValues[] array = new PortConnectorValues[iLengthNew];
			for (int i = 0; i < iLengthNew; i++)
			{
				if (i < this.Values.Length)
				{
					array[i] = this.Values[i];
				}
				else
				{
					array[i] = new PortConnectorValues();
				}
			}
			this.Values = array;
		}

		public void AdjustCountClone(int iLengthNew, PortConnectorValues pcv, int iCurrent)
		{
			if (iLengthNew == this.Values.Length)
			{
				return;
			}
			PortConnectorValues[] array = new PortConnectorValues[iLengthNew];
			for (int i = 0; i < iLengthNew; i++)
			{
				if (i < this.Values.Length)
				{
					array[i] = this.Values[i];
				}
				else
				{
					if (i == iCurrent)
					{
						array[i] = pcv;
					}
					else
					{
						array[i] = (PortConnectorValues)pcv.Clone();
					}
				}
			}
			this.Values = array;
		}

		public void RemoveAt(int iRemove)
		{
			if (iRemove >= this.Values.Length || iRemove < 0)
			{
				return;
			}
			// Copies around the removed slot. For example, removing 1 from length 4 gives
			// new[0]=old[0] and new[1..2]=old[2..3]. An out-of-range index is ignored.
			PortConnectorValues[] array = new PortConnectorValues[this.Values.Length - 1];
			for (int i = 0; i < iRemove; i++)
			{
				array[i] = this.Values[i];
			}
			int num = array.Length;
			for (int j = iRemove; j < num; j++)
			{
				array[j] = this.Values[j + 1];
			}
			this.Values = array;
		}

		public void Dispose()
		{
			// Nulls each slot but keeps the array length.
			for (int i = 0; i < this.Values.Length; i++)
			{
				this.Values[i] = null;
			}
		}
	}
}
