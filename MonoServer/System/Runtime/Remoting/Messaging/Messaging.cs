using System.Collections;

namespace System.Runtime.Remoting.Messaging
{
    /// <summary>
    /// Provides an interface that enables invocation information to be retrieved from an <see cref="System.Runtime.Remoting.Messaging.IMessage" />.
    /// </summary>
    /// <filterpriority>2</filterpriority>
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IMessage
    {
        /// <summary>
        /// Gets the properties of the <see cref="System.Runtime.Remoting.Messaging.IMessage" />.
        /// </summary>
        /// <returns>
        /// A <see cref="T:System.Collections.IDictionary" /> containing the message properties.
        /// </returns>
        /// <filterpriority>2</filterpriority>
        IDictionary Properties { [System.Security.SecurityCritical] get; }
    }
    /// <summary>
    /// Provides a method to cancel a method call while an <see cref="System.Runtime.Remoting.Messaging.IMessageSink" /> processes an asynchronous response to the call. This interface cannot be inherited.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public interface IMessageCtrl
    {
        /// <summary>
        /// Cancels a method call while an <see cref="T:System.Runtime.Remoting.Messaging.IMessageSink" /> object processes an asynchronous response to the call.
        /// 
        /// </summary>
        /// <param name="msToCancel">The time, in milliseconds, to allow the call prior to canceling it. Specify zero (0) to terminate the method call immediately. Specify -1 to stop processing of the message call.</param>
        /// <filterpriority>1</filterpriority>
        [System.Security.SecurityCritical]
        void Cancel(int msToCancel);
    }
}
