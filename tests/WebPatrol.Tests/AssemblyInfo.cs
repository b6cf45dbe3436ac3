using Xunit;

// The comm tests share one pseudo-terminal meter and the server tests their ports and database.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
