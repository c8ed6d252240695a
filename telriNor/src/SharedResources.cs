/*
 * Supplies one lazily created ValueTable shared by every handler table, plus a lazily opened
 * embedded resource stream for each thread.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;

internal sealed class SharedResources
{
    private static ValueTable sharedStore;
    [ThreadStatic]
    private static Stream resourceStream;

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static OpcodeHandlerTable GetSharedStore()
    {
        // Every call returns a new OpcodeHandlerTable wrapping the same ValueTable; Synchronized
        // locks on the type, so the table is created only once.
        if (SharedResources.sharedStore != null)
        {
            return new OpcodeHandlerTable(SharedResources.sharedStore);
        }
        SharedResources.sharedStore = new ValueTable();
        return new OpcodeHandlerTable(SharedResources.sharedStore);
    }
    public static Stream GetResourceStream()
    {
        // ThreadStatic gives each thread its own stream, reused on later calls from that thread,
        // so those callers share its position; a null result is retried on the next call.
        if (SharedResources.resourceStream != null)
        {
            return SharedResources.resourceStream;
        }
        SharedResources.resourceStream = typeof(SharedResources).Assembly.GetManifestResourceStream("d0dabfdbd8824bec8b5c477fa3f881e1");
        return SharedResources.resourceStream;
    }
}
