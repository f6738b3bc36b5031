using Xunit;

// The add-ins keep their state in statics (Globals.ThisAddIn, the settings), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
