using Xunit;

// The add-ins keep their state in statics (Globals.ThisAddIn, the settings), so tests run one at a
// time; xunit.runner.json keeps them on one thread, the one WinForms posts the forms' async work to.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
