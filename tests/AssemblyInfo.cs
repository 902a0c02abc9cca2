using Xunit;

// The tests share process-wide state: environment variables, the registry folder and the
// terminal manager's singleton.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
