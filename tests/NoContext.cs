using System;
using System.Threading;

namespace FenveZa.CommsServer.Tests
{
    /// <summary>
    /// Runs a step as a program without a synchronization context would. The asynchronous user, the
    /// data loop user and the explorer start an AsyncOperation on their creator's context and never
    /// complete it, and xunit's context waits for every operation started on it before it ends a test.
    /// (Task.Run(...).Result is no way round that: the waiting test thread may run the task itself,
    /// on its own context.)
    /// </summary>
    internal static class NoContext
    {
        public static T Run<T>(Func<T> step)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(null);
            try { return step(); }
            finally { SynchronizationContext.SetSynchronizationContext(previous); }
        }
    }
}
