using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorralor.Assemble.ViewModel.Common
{
    /// <summary>
    /// These extensions are used to create string arrays to make doing a DropDownListFor off a enum super easy!
    /// </summary>
    /// <remarks></remarks>
    public static class EnumExt
    {
        /// <summary>
        /// Returns all the members of the given ENUM within the enum you pass in. This can be used to build combobox or
        /// dropdown list in a very robust way because teh texxt an the value are derived by the ENUM values defined raw.
        /// </summary>
        /// <param name="enumType"></param>
        /// <returns></returns>
        public static IEnumerable<Enum> GetFlags(this Type enumType)
        {
            foreach (Enum value in Enum.GetValues(enumType).Cast<Enum>())
            {
                // Convert.ToUInt64 throws OverflowException for negative members of signed enums,
                // so such enums are not supported.
                ulong bits = Convert.ToUInt64(value);
                if (bits == 0L)
                    continue;
                ulong bit = 1UL;
                // Raises bit to the first power of two that is not below bits; they are equal only
                // for a single-bit value. Example: 4 matches, 6 stops at 8 and is skipped.
                while (bit < bits)
                    bit <<= 1;
                if (bit != bits)
                    continue;
                yield return value;
            }
        }
    }
}
