using Xunit;

// The kernel and the application keep process-wide state (GlobalCore, the open document, the
// parameter templates), so the test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
