using Xunit;

// The add-ins keep their state in statics (Globals.ThisAddIn, the settings), so all tests are one
// collection and run one at a time. xunit.runner.json (one thread, "aggressive") runs them all on
// that one thread: Mono's WinForms posts every form's async work to the thread that made the first
// control, and a test on another thread would wait for it forever.
[assembly: CollectionBehavior(CollectionBehavior.CollectionPerAssembly)]
