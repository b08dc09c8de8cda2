// The program keeps its server addresses and settings in files beside the executable (servers.json,
// the settings path), which several test classes point at their own stand-ins: run them one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
