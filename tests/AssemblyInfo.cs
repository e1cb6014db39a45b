using Xunit;

// One test class at a time: the add-in's host runs are heavy, and Mono's configuration system,
// first read by several test threads at once, can miss the SQLite provider registration.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
