using Xunit;

// The parts share one registry key and one database: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
