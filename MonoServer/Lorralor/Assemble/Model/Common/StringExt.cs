using System;

namespace Lorralor.Assemble.Model.Common
{
  /// <summary>
  /// This class is used for string extension methods (for all kind of strings).
  /// </summary>
  public static class StringExt
  {
    /// <summary>
    /// Is setted string empty or null
    /// </summary>
    /// <param name="strval"></param>
    /// <returns></returns>
    public static bool IsNullOrEmpty(string strval)
    {
      if (strval == null) return true;
      // Unlike String.IsNullOrEmpty, whitespace-only strings count as empty here.
      return strval.Trim() == String.Empty;
    }

    /// <summary>
    /// Method used to compare string arrays.
    /// </summary>
    /// <param name="str1"></param>
    /// <param name="str2"></param>
    /// <returns></returns>
    public static bool CompareStringArray(string[] str1, string[] str2)
    {
      // Both arrays must be non-null. Elements are compared by value and in order, so the same
      // strings in another order are not equal.
      if (str1.Length != str2.Length)
        return false;
      else if (str1.Length > 0)
      {
        for (int i = 0; i < str1.Length; i++)
        {
          if (str1[i] != str2[i])
            return false;
        }
        return true;
      }
      else
        return true;
    }
  }
}
