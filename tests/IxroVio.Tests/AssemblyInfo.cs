// BookGate, CloudBooks and App hold process-wide statics that the save path reads, so the tests run
// one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
