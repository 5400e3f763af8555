/*
 * Writes a message to Trace, prefixed with the calling assembly's name, and adds a console
 * listener first if no listeners are registered.
 */
using System;
using System.Diagnostics;
using System.Reflection;

internal sealed class TraceWriter
{
    private void Write(string message)
    {
        if (Trace.Listeners.Count == 0)
        {
            var writers = new[] { new TextWriterTraceListener(Console.Out) };
            Trace.Listeners.AddRange(writers);
        }
        Trace.WriteLine(Assembly.GetCallingAssembly().GetName().Name + StringLookup.et(-376958839) + message);
    }
}
