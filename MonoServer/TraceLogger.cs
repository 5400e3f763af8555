/*
 * Defining TRACE keeps the Trace.WriteLine call below compiled in, since Trace methods are
 * conditional on that symbol.
 */
#define TRACE

internal sealed class TraceLogger {
    private void WriteTrace(string message) {
        // Console output is added only when no listener is registered, so existing listeners are
        // left as they are.
        if (System.Diagnostics.Trace.Listeners.Count == 0) {
            System.Diagnostics.TextWriterTraceListener[] listeners = new System.Diagnostics.TextWriterTraceListener[] {new System.Diagnostics.TextWriterTraceListener(System.Console.Out)};
            System.Diagnostics.Trace.Listeners.AddRange(listeners);
        }
        // The message is prefixed with the name of the assembly whose code called WriteTrace.
        System.Diagnostics.Trace.WriteLine(System.Reflection.Assembly.GetCallingAssembly().GetName().Name + "\u003a\u0020" + message);
    }
}
