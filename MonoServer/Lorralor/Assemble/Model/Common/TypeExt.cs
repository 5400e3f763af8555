using System;
using System.Reflection;
using Lorralor.Assemble.Model.Serializer;

namespace Lorralor.Assemble.Model.Common
{
    // Custom type extensions.

    public static class TypeExt
    {
        /// <summary>
        /// This extension on the Type class returns all public non-static fields of that type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static FieldInfo[] GetPublicRWFields(Type type)
        {
            if (type == null) throw new ArgumentNullException(StringTable.Get(1983696597));
            return type.GetFields(BindingFlags.Instance | BindingFlags.Public);
        }

        /// <summary>
        /// This extension on the Type class returns all public non-static properties of that type.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        public static PropInfoMfc[] GetPublicRWProperties(Type type)
        {
            if (type == null) throw new ArgumentNullException(StringTable.Get(1983696416));
            {
                // First reflect all properties without arguments that have a getter and setter.
                // Return everything as methods and match where getter and setter share the same signature.

                MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Public);
                int i = 0;

                // This tallies how many properties meet the criteria for serialization.

                for (int u = 0; u < methods.Length; u++)
                {
                    var method = methods[u];
                    // Pairs a method with the next method returned, relying on GetMethods order
                    // placing each getter right before its setter. A method name shorter than 4
                    // characters is skipped.
                    if (u + 1 < methods.Length && method.Name.Length >= 4 && method.Name.Substring(0, 4) == StringTable.Get(1983696443))
                    {
                        string sMethod = method.Name.Substring(4);
                        // The method type "Reflection.MemberTypes.Method" does not allow us to choose which one is a getter and a setter so we assume
                        // every property follows the pattern "public int Int64" "public void Int64(value)" for get and set operations.
                        var method1 = methods[u + 1];
                        if (method1.ReturnType == typeof(void) && method1.Name.Length >= 4 && method1.Name.Substring(0, 4) == StringTable.Get(1983696438))
                        {
                            string sMethod1 = method1.Name.Substring(4);
                            // Pairs only by name; argument counts and types of the two methods are
                            // not compared.
                            if (sMethod == sMethod1)
                                i++;
                        }
                    }
                }

                // This is where all those "serializable" properties get added.

                var retVal = new PropInfoMfc[i];
                // This second pass must repeat the first pass's tests exactly, otherwise retVal is
                // sized wrongly and either overflows or keeps null slots.
                i = 0;
                for (int u = 0; u < methods.Length; u++)
                {
                    var method = methods[u];
                    if (u + 1 < methods.Length && method.Name.Length >= 4 && method.Name.Substring(0, 4) == StringTable.Get(1983696443))
                    {
                        string sMethod = method.Name.Substring(4);
                        var method1 = methods[u + 1];
                        if (method1.ReturnType == typeof(void) && method1.Name.Length >= 4 && method1.Name.Substring(0, 4) == StringTable.Get(1983696438))
                        {
                            string sMethod1 = method1.Name.Substring(4);
                            if (sMethod == sMethod1)
                            {
                                retVal[i] = new PropInfoMfc(method, method1);
                                i++;
                            }
                        }
                    }
                }

                return retVal;
            }
        }


        /// <summary>
        /// Tests if a given type implements a given interface (Speedy).
        /// </summary>
        /// <param name="oType"></param>
        /// <param name="iType"></param>
        /// <returns></returns>
        public static bool HasInterface(Type oType, Type iType)
        {
            // Throws if oType is null. Only exact type equality counts, so an open generic
            // interface does not match its constructed forms.
            foreach (var cT in oType.GetInterfaces())
            {
                if (cT == iType)
                    return true;
            }

            // Return the default value.
            return default;
        }
    }
}
