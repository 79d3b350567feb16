using Xunit;

// The engine stand-in is one static world, so the tests that boot it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

[CollectionDefinition("Engine")]
public class EngineCollection { }
