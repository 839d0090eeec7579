using Xunit;

// The plug-in and the host stand-in keep static state (ReInput, the native stand-ins): run tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
