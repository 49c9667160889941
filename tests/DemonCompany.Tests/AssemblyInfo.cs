using Xunit;

// The example-host tests start several game processes each; run one test class at a time so that a
// 2-core machine keeps them within their timeouts.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
