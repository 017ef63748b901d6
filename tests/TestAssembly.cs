using Xunit;

// The engine stand-in's frame loop and objects are static state shared by every test: run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
