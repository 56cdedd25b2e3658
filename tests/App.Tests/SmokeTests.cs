using Xunit;

// The code under test reads its folders from process-wide environment variables, so test classes
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
