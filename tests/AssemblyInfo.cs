// The tests share Binaries/ beside the test assembly, the board's device folder and environment variables.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
