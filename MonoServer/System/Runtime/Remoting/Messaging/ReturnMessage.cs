/*
 * Supplies a serializable ReturnMessage implementing IMessage whose properties are all get-only
 * and never assigned, since the parameterless constructor is empty, so each reads as null, zero or
 * false. GetObjectData also does nothing, so serializing an instance records no member values.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;

namespace System.Runtime.Remoting.Messaging
{
    [Serializable]
    public class ReturnMessage : IMessage, ISerializable
    {
        public IDictionary Properties { get; }

        public object ReturnValue { get; }

        public Exception Exception { get; }

        public object[] OutArgs { get; }

        public int OutArgCount { get; }

        public string Uri { get; }

        public string MethodName { get; }

        public string TypeName { get; }

        public object MethodSignature { get; }

        public int ArgCount { get; }

        public object[] Args { get; }

        public bool HasVarArgs { get; }

        public object LogicalCallContext { get; }

        public ReturnMessage()
        {
        }

        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
        }
    }
}
