/*
 * Two thin wrappers: one queues a callback with its state on the thread pool, the other writes a
 * message to the trace listeners.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace ExtensionToolkit
{
    public static class AsyncWorker
    {
        public static void QueueAsyncWorker(WaitCallback callback, object state)
        {
            ThreadPool.QueueUserWorkItem(callback, state);
        }
    }

    public static class Logging
    {
        public static void Info(String message)
        {
            Trace.WriteLine(message);
        }
    }
}
