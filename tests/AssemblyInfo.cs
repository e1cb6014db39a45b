using Xunit;

// One test class at a time: each host run starts Outlook's stand-in with the add-in, and the file
// pickers are answered on the shared display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
