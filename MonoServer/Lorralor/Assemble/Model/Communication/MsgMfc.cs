using System;
using Lorralor.Assemble.Model.Common;
using Lorralor.Assemble.Model.Compatibility;
using Lorralor.Assemble.Model.Connect;
using Lorralor.Assemble.Model.Ports;

namespace Lorralor.Assemble.Model.Communication
{
    /// <summary>
    /// System messages of the runtime: where a schema is loaded they become message items of its
    /// packs (online and engineering tool); without a schema, and for traces with Trace2Debug,
    /// they are written to the log.
    /// </summary>
    public static class MsgMfc
    {
        public static MessageItem SendMessage(object sender, SystemMessageId id, params string[] info)
        {
            return SendMessage(sender, id, info, false);
        }

        public static MessageItem SendMessage(object sender, SystemMessageId id, string[] info, bool sendAsMulti)
        {
            // A null info array becomes an empty text instead of failing in string.Join.
            return Send(sender, ResultInfo.GetResultTypeForMessageID(id), id, string.Join(", ", info ?? new string[0]), null);
        }

        public static MessageItem SendMessage(object sender, SystemMessageId id, Exception ex)
        {
            return SendMessage(sender, id, ex, false);
        }

        public static MessageItem SendMessage(object sender, SystemMessageId id, Exception ex, bool sendAsMulti)
        {
            // ex must not be null; its message is the text, and its stack trace goes with the
            // item.
            return Send(sender, ResultInfo.GetResultTypeForMessageID(id), id, ex.Message, ex);
        }

        public static void SendTraceMessage(object sender, string text)
        {
            Send(sender, ResultTypes.TRACE, SystemMessageId.Trace, text, null);
        }

        public static void SendErrorMessage(object sender, string title, string text)
        {
            SendErrorMessage(sender, title, text, false);
        }

        public static void SendErrorMessage(object sender, string title, string text, bool sendAsMulti)
        {
            Send(sender, ResultTypes.ERROR, SystemMessageId.Error, title + " " + text, null);
        }

        public static void SendExceptionMessage(object sender, string text, Exception ex)
        {
            Send(sender, ResultTypes.ERROR, SystemMessageId.Error, text + " " + ex.Message, ex);
        }

        /// <summary>An exception while a connector's value changed.</summary>
        public static void SendCVCException(object connector, Exception ex)
        {
            Send(connector, ResultTypes.ERROR, SystemMessageId.PortComputeValueFailed, ex.Message, ex);
        }

        /// <summary>An exception while a port computed its result.</summary>
        public static void SendCRException(object sender, Exception ex)
        {
            Send(sender, ResultTypes.ERROR, SystemMessageId.PortComputeValueFailed, ex.Message, ex);
        }

        public static void SendResult(object sender, ResultInfo result)
        {
            SendResult(sender, result, false, false);
        }

        public static void SendResult(object sender, ResultInfo result, bool trace)
        {
            SendResult(sender, result, trace, false);
        }

        public static void SendResult(object sender, ResultInfo result, bool trace, bool sendAsMulti)
        {
            // The OK result and traces without trace carry nothing to tell.
            for (var r = result; r != null; r = r.SubInfo)
            {
                if (r.ResultType == ResultTypes.NONE || (r.ResultType == ResultTypes.TRACE && !trace))
                    continue;
                // Each link of the SubInfo chain becomes its own message, in chain order; an
                // exception's message comes before the info texts.
                Send(sender, r.ResultType, r.MessageID,
                    r.Exception == null ? string.Join(", ", r.Info) : r.Exception.Message + " " + string.Join(", ", r.Info), r.Exception);
            }
        }

        private static MessageItem Send(object sender, ResultTypes type, SystemMessageId id, string text, Exception ex)
        {
            SchemaMfc schema = GlobalsMfc.Schema;
            MessageItem item = null;
            if (schema != null)
            {
                // The message names the port (and connector) it comes from, else the schema.
                PortConnector connector = sender as PortConnector;
                PortBaseMfc port = connector != null ? connector.Port : sender as PortBaseMfc;
                FunctionBlockMfc fb = port != null ? port.FunctionBlock : sender as FunctionBlockMfc;
                // With no port or connector, the FB address is ushort.MaxValue and the connector
                // ID is byte.MaxValue; the guid falls back to the schema's.
                item = new MessageItem(type, fb != null ? fb.Guid : schema.ControlSystemGuid,
                    port != null ? port.FBAddress : ushort.MaxValue, connector != null ? connector.ConID : byte.MaxValue,
                    ushort.MaxValue, id, text, ex == null ? string.Empty : ex.StackTrace ?? string.Empty);
                schema.Packs.SendMessage(item);
            }
            // Without a schema every message goes to the log. With one, only non-trace messages
            // are logged, plus traces when Trace2Debug is set.
            if (schema == null || type != ResultTypes.TRACE || LogMfc.Trace2Debug)
                LogMfc.Debug(type + " " + id + (sender == null ? string.Empty : " (" + sender + ")") + ": " + text
                    + (ex == null ? string.Empty : Environment.NewLine + ex.StackTrace));
            // Null when no schema is loaded.
            return item;
        }
    }
}
