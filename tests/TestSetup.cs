using Xunit;

// The simulated network, the ports and the timeouts are process-wide, as in the library.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
