using System;
using System.Threading;

namespace FenveZa.CommsServer.Tests
{
    /// <summary>
    /// Raises a user's or explorer's events as they happen, on the thread that raises them. They
    /// start an asynchronous operation on their creator's context and never complete it, which the
    /// test runner's context would wait for after the test.
    /// </summary>
    internal sealed class InlineContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => d(state);

        public static T Run<T>(Func<T> step)
        {
            SynchronizationContext previous = Current;
            SetSynchronizationContext(new InlineContext());
            try { return step(); }
            finally { SetSynchronizationContext(previous); }
        }
    }
}
