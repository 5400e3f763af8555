/*
 * Packs sized items into bins of capacity BinSize using best fit, where each item costs its Size
 * plus ItemPrefixLength. Items are first insertion-sorted by Size, largest first when Decreasing
 * is true. Each item then goes into the fullest bin that still has room, or else into a new bin.
 * Afterwards zero-size items are removed and each bin becomes an ISizedObject array, so the
 * returned ArrayList holds one array per bin.
 */
using System.Collections;

namespace Lorralor.Assemble.Model.Common
{
    public interface ISizedObject
    {
        int Size { get; }
    }

    public static class BestFit
    {
        public static ArrayList CreateBins(ISizedObject[] Elements, int BinSize, int ItemPrefixLength, bool Decreasing)
        {
            // xv is local to each call, so concurrent calls each build their own result.
            var xv = new ArrayList();
            // A null input yields a single empty bin rather than an empty list.
            if (Elements == null)
            {
                xv.Add(new ISizedObject[0]);
                return xv;
            }

            int j = 0;
            var Temp = new ISizedObject[Elements.Length];

            if (Decreasing)
            {
                for (int i = 0; i < Elements.Length; i++)
                {
                    j = i;
                    // Insertion sort into Temp; the strict comparison keeps items of equal Size in
                    // their input order.
                    while (j > 0 && Elements[i].Size > Temp[j - 1].Size)
                    {
                        Temp[j] = Temp[j - 1];
                        j--;
                    }
                    Temp[j] = Elements[i];
                }
            }
            else
            {
                for (int i = 0; i < Elements.Length; i++)
                {
                    j = i;
                    while (j > 0 && Elements[i].Size < Temp[j - 1].Size)
                    {
                        Temp[j] = Temp[j - 1];
                        j--;
                    }
                    Temp[j] = Elements[i];
                }
            }

            // Starting with one empty bin means an empty Elements array also returns one empty
            // array.
            xv.Add(new ArrayList());
            int j1 = 0;
            int bn = 0;
            int k1 = 0;
            for (int i = 0; i < Temp.Length; i++)
            {
                j = -1;
                bn = -1;
                for (int li = 0; li <= j1; li++)
                {
                    k1 = ((ArrayList)xv[li]).Count;
                    int size = 0;

                    for (int ki = 0; ki < k1; ki++)
                        size += ((ISizedObject)((ArrayList)xv[li])[ki]).Size + ItemPrefixLength;
                    // bn starts at -1 so an empty bin qualifies, and the strict test keeps the
                    // earlier bin on ties; for example, with BinSize 10, prefix 1 and sizes 5, 4,
                    // 3, bin 0 holds 6 after the 5, the 4 needs 5 and opens bin 1, then the 3
                    // picks bin 0 (6+4=10) over bin 1 (fill 5).
                    if (bn < size)
                    {
                        if (size + (Temp[i].Size + ItemPrefixLength) <= BinSize) // The element fits into this bin, but is it the best fit yet?
                        {
                            bn = size;
                            j = li;
                        }
                    }
                }

                if (j == -1) // The element did not fit into ANY of the bins so a new one needs to be added.
                {
                    // An item whose cost alone exceeds BinSize still ends up here, alone in a new
                    // bin.
                    xv.Add(new ArrayList());
                    j1 = j1 + 1;
                    var cx = (ArrayList)xv[j1];
                    k1 = 0;
                    cx.Add(Temp[i]);
                }
                // Add new element to bin
                else
                {
                    var cx = (ArrayList)xv[j];
                    k1 = cx.Count;
                    cx.Add(Temp[i]);
                }
            }
            ArrayList Bin;
            for (int li = 0; li <= j1; li++)
            {
                Bin = (ArrayList)xv[li];
                // Walks backwards so RemoveAt does not shift entries that are not yet checked.
                for (int ki = Bin.Count - 1; ki >= 0; ki--)
                {
                    if (((ISizedObject)Bin[ki]).Size == 0)
                        Bin.RemoveAt(ki);
                }

                xv[li] = (ISizedObject[])Bin.ToArray(typeof(ISizedObject));
            }

            return xv;
        }
    }
}
