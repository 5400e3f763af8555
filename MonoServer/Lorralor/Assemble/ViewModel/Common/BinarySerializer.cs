/*
 * Converts object graphs to and from byte arrays with BinaryFormatter. Serialize writes the graph
 * into a memory stream and returns its bytes. Deserialize reads them back, but first attaches the
 * nested binder, so each type named in the stream must pass its checks or the read throws. An
 * empty array yields null.
 */
namespace Lorralor.Assemble.ViewModel.Common {
    using System;
    using System.IO;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;

    public static class BinarySerializer
    {
        public static byte[] Serialize(object item)
        {
            byte[] returnByte;
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, item);
                // ToArray still returns the buffer contents after Close, so closing first loses
                // nothing.
                ms.Close();

                returnByte = ms.ToArray();
            }
            return returnByte;
        }

        public static object Deserialize(byte[] item)
        {
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new RestrictedBinder();
            using (MemoryStream ms = new MemoryStream(item))
            {
                // A zero-length array returns null without calling the formatter at all.
                return ms.Length > 0 ? bf.Deserialize(ms) : null;
            }
        }

        private sealed class RestrictedBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // GetType returns null when the assembly-qualified name does not resolve, which is
                // rejected like a denied type.
                Type type = Type.GetType(typeName + ", " + assemblyName);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("Type not allowed: " + typeName);
                }
                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // Arrays are judged by their element type, so string[][] recurses twice down to
                // String.
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }
                // These checks run before the assembly check because delegates and the denied
                // namespaces live in mscorlib, which would otherwise pass.
                if (typeof(Delegate).IsAssignableFrom(type) || IsDeniedSystemType(type))
                {
                    return false;
                }
                string name = type.Assembly.GetName().Name;
                // Matching is exact and ordinal, so assembly names differing only in case fail.
                if (!(name == "mscorlib" || name == "System" || name == "System.Core"
                      || name.StartsWith("MonoServer", StringComparison.Ordinal)))
                {
                    return false;
                }
                // Each generic argument must pass too, so List<T> is rejected if T's assembly is
                // not allowed.
                if (type.IsGenericType)
                {
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        if (!IsAllowed(argument))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }

            private static bool IsDeniedSystemType(Type type)
            {
                if (type.FullName == "System.DelegateSerializationHolder")
                {
                    return true;
                }
                // Types in the global namespace have a null Namespace, and the empty string
                // matches none of the prefixes.
                string ns = type.Namespace ?? string.Empty;
                return ns.StartsWith("System.Reflection", StringComparison.Ordinal)
                    || ns.StartsWith("System.Security.Principal", StringComparison.Ordinal)
                    || ns.StartsWith("System.Security.Claims", StringComparison.Ordinal)
                    || ns.StartsWith("System.Runtime.Remoting", StringComparison.Ordinal);
            }
        }
    }
}
