using Xunit;

// The configuration, licence handler and update classes keep process-wide state (singletons,
// static statistics), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
