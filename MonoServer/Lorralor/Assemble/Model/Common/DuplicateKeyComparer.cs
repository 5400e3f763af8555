using System;
using System.Collections.Generic;

namespace Lorralor.Assemble.Model.Common
{
  /// <summary>Comparer that never reports two keys as equal, so duplicate keys are allowed.</summary>
  /// <typeparam name="TKey">Key type.</typeparam>
  public class DuplicateKeyComparer<TKey> : IComparer<TKey> where TKey : IComparable
  {
    public DuplicateKeyComparer()
    {
    }

    /// <summary>Compares two keys; equal keys are reported as greater.</summary>
    public int Compare(TKey x, TKey y)
    {
      int result = x.CompareTo(y);
      // Reporting equal keys as greater lets sorted collections store duplicates, but lookups by
      // key then never find a match.
      if (result == 0)
        return 1;
      else
        return result;
    }
  }
}
