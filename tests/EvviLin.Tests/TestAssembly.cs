using Xunit;

// The tests share process-wide state, as the add-in does in one Revit session: the Extensible Storage
// schema registry, the licence files and the environment. They run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
