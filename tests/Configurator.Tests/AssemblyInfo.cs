// The program keeps its state in static fields: tests never run in parallel.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
