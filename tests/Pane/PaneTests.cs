using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FendeFen;
using SydaVik;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace Tests
{
    /// <summary>The Work with AI pane, driven through its own buttons as the lawyer would.</summary>
    public class PaneTests : IDisposable
    {
        /// <summary>
        /// Static because Open is static and must record each host form. xUnit builds a new
        /// instance for every test and disposes it afterwards, so every form opened by one test is
        /// closed before the next test starts.
        /// </summary>
        static readonly List<Form> windows = new List<Form>();

        public void Dispose()
        {
            foreach (Form window in windows) window.Close();
            windows.Clear();
        }

        const string Names = "Ana Novak sued Horvat Gradnja d.o.o. over the lease.";
        /// <summary>
        /// A new folder for each test instance. Local-mode maps and exports from one test never
        /// land among another test's files.
        /// </summary>
        string root = Path.Combine(Path.GetTempPath(), "fendefen-pane-" + Guid.NewGuid().ToString("N"));

        /// <summary>Word with the add-in connected and one document holding the text.</summary>
        FendeFenOdvjetnikRibbon StartWord(string text, string url, bool local = false)
        {
            // Every setting is written before Connect and LoadConfiguration so that the add-in
            // starts with them already in place.
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_URL, url);
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_Database, "office");
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_User, "2");
            FendeFenSecretStore.WriteSecret(FendeFenLocalRegistry.Key_Odoo_Token, "office-token");
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalStore.LocalModeKey, local ? "true" : "false");
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalStore.LocalRootKey, root);
            FendeFenLocalRegistry.StoreInRegistry("Addin_Panel_Width", "300");
            var app = new Word.Application();
            var ribbon = (FendeFenOdvjetnikRibbon)new ThisAddIn().Connect(app);
            ribbon.LoadConfiguration();
            // The text goes into a new, active document, which Doc then reads.
            app.Documents.Add().Range(0, 0).Text = text;
            return ribbon;
        }

        /// <summary>
        /// Always the active document, so after a close and reopen it refers to the reopened file.
        /// </summary>
        static Word.Document Doc { get { return Globals.ThisAddIn.Application.ActiveDocument; } }

        /// <summary>The ribbon button opens the pane; the test docks it in a window as Word does.</summary>
        static ucAskGPT Open(FendeFenOdvjetnikRibbon ribbon)
        {
            ribbon.OnExecuteAskAI(null);
            // The pane the ribbon just created is the last one in the collection.
            var pane = (ucAskGPT)Globals.ThisAddIn.CustomTaskPanes.Last().Control;
            // In WinForms, Visible is false unless every parent is shown. The pane is therefore
            // hosted in a shown form so that checks like _read.Visible behave as they would in
            // Word.
            var window = new Form { Width = 900, Height = 900 };
            pane.Dock = DockStyle.Fill;
            window.Controls.Add(pane);
            window.Show();
            windows.Add(window);
            // Returns once the cases have loaded or _read has appeared. Either one shows the pane
            // has finished starting.
            Until(() => pane._case.Items.Count > 0 || pane._read.Visible);
            return pane;
        }

        /// <summary>
        /// Waits on the UI thread. DoEvents lets the pane's posted callbacks run, which
        /// Thread.Sleep alone would block. After 30 seconds the test fails instead of hanging.
        /// </summary>
        static void Until(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        /// <summary>
        /// The control, then all of its descendants, depth-first.
        /// </summary>
        static IEnumerable<Control> All(Control c) { return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All)); }

        /// <summary>
        /// Selects every enclosing tab page, innermost first, so the control is on screen as it
        /// would be before a user acted on it.
        /// </summary>
        static void SelectTabsHolding(Control c)
        {
            for (Control p = c.Parent; p != null; p = p.Parent)
                if (p is TabPage) ((TabControl)p.Parent).SelectedTab = (TabPage)p;
        }

        static void Click(Control root, string text)
        {
            // First throws if no button has exactly this caption, so a misspelled caption fails
            // the test at this point.
            Button button = All(root).OfType<Button>().First(b => b.Text == text);
            SelectTabsHolding(button);
            // Calls the protected OnClick directly, so the Click handlers run whether or not the
            // button could take focus.
            typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { EventArgs.Empty });
        }

        static T Field<T>(object o, string name)
        {
            // GetField returns null for a wrong name, which ends here as a NullReferenceException.
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        static void Pick(ListView list, string text)
        {
            SelectTabsHolding(list);
            // Selects only the row whose text matches exactly. With no match, nothing is left
            // selected.
            foreach (ListViewItem item in list.Items) item.Selected = item.Text == text;
        }

        static string[] Rows(ListView list) { return list.Items.Cast<ListViewItem>().Select(i => i.Text).ToArray(); }

        static void ChooseCase(ucAskGPT pane, string name)
        {
            // Single throws if no case, or more than one, has this name. Asking waits for the
            // case's known entities because the redaction uses them.
            pane._case.SelectedItem = pane._case.Items.Cast<McpNamedRecord>().Single(m => m.Name == name);
            Until(() => pane._caseEntities.Count > 0);
        }

        /// <summary>Asks through the input box and Send, and waits for the run to end.</summary>
        static void Ask(ucAskGPT pane, string question)
        {
            // Measured before asking, so the wait below sees the answer's growth and not text
            // already shown.
            int shown = pane._chat.PlainTranscript.Length;
            pane._input.Text = question;
            Click(pane, pane._send.Text);
            // Waits for the run to start first. Otherwise the next condition could pass early,
            // while Stop is still disabled from before sending.
            Until(() => pane._stop.Enabled);
            Until(() => !pane._stop.Enabled && pane._chat.PlainTranscript.Length > shown);
        }

        /// <summary>Opens the preview with the pane's button; act runs on it, then it is closed.</summary>
        static void Preview(ucAskGPT pane, Action<frmRedactionPreview> act)
        {
            Exception failure = null;
            // The preview is modal inside Click. A failing check is caught so the form is always
            // closed and ShowDialog returns. The failure is rethrown after Click.
            Dialogs.Handle<frmRedactionPreview>(f => { try { act(f); } catch (Exception ex) { failure = ex; } f.Close(); });
            Click(pane, "Preview...");
            if (failure != null) throw new Exception("In the preview: " + failure.Message, failure);
        }

        /// <summary>Stores names in the document's redaction map, as an earlier preview would have.</summary>
        static string Redacted(FendeFenOdvjetnikRibbon ribbon, string root, params string[] values)
        {
            bool stamped;
            string problem, uuid = FendeFenDocumentIdentity.GetOrCreate(Doc, out stamped);
            // A null root loads the server's map for the document's identity; otherwise the map
            // comes from the local folder. GetOrCreate stamps an identity if the document has
            // none.
            FendeFenRedactionMap map = root == null ? FendeFenRedactionMap.Load(ribbon, uuid, "", null, 0, out problem)
                                                    : FendeFenRedactionMap.LoadLocal(root, uuid, "", out problem);
            foreach (string value in values) map.Add(value, "person", "manual", "test");
            Assert.True(map.TrySave(out problem), problem);
            return uuid;
        }

        [Fact]
        public void OpeningThePaneTakesTheStoredWidthLoadsTheCasesAndTheSecondClickClosesIt()
        {
            Dialogs.Reset();
            using (var server = ServerFixture.Start())
            {
                FendeFenOdvjetnikRibbon ribbon = StartWord(Names, server.Url);
                ucAskGPT pane = Open(ribbon);
                Microsoft.Office.Tools.CustomTaskPane taskPane = Globals.ThisAddIn.CustomTaskPanes.Single();
                // The stored width is 300, yet the pane is expected to open at 360.
                Assert.Equal(360, taskPane.Width);
                Assert.True(taskPane.Visible);
                Assert.Equal(3, pane._case.Items.Count);
                Assert.Equal(2, pane._persona.Items.Count);
                Assert.StartsWith("No case selected", pane._summary.Text);
                // A second click removes the pane instead of adding another.
                ribbon.OnExecuteAskAI(null);
                Assert.Empty(Globals.ThisAddIn.CustomTaskPanes);
            }
        }

        [Fact]
        public void TwoQuestionsGoOutWithPlaceholdersComeBackWithNamesAndASectionIsPlaced()
        {
            Dialogs.Reset();
            using (var server = ServerFixture.Start())
            {
                FendeFenOdvjetnikRibbon ribbon = StartWord(Names, server.Url);
                ucAskGPT pane = Open(ribbon);
                ChooseCase(pane, "Novak v. Horvat Gradnja");
                Ask(pane, "Who pays [[E9]]?");
                // A token the redaction never made cannot be restored, so it is never written.
                pane._sections.SelectedIndex = 0;
                Click(pane, "Insert");
                Assert.Contains("Not inserted: [[E9]]", pane._chat.PlainTranscript);
                Assert.DoesNotContain("[[E9]]", Doc.Content.Text);

                Ask(pane, "Who are the parties?");
                // Poll from 0 reads the whole stored chat: two questions and two answers make 4,
                // so index 3 is the second answer. The server holds only placeholders, while the
                // pane shows the names.
                List<McpChatMessage> stored = FendeFenMcpChat.Poll(ribbon, pane._chatId, 0).Messages;
                Assert.Equal(4, stored.Count);
                Assert.Contains("It names 2: [[E1]], [[E2]].", stored[3].Text);
                Assert.DoesNotContain(stored, m => m.Text.Contains("Ana Novak"));
                Assert.Contains("It names 2: Ana Novak, Horvat Gradnja d.o.o..", pane._chat.PlainTranscript);
                Assert.Contains("Novak v. Horvat Gradnja", pane._summary.Text);

                pane._sections.SelectedItem = pane._sections.Items.Cast<TextSection>().Single(s => s.Title == "Parties");
                Click(pane, "Insert");
                Assert.Contains("It names 2: Ana Novak, Horvat Gradnja d.o.o..", Doc.Content.Text);
                // A placed section is marked with a check in its list entry.
                Assert.StartsWith("✓ Parties", pane._sections.SelectedItem.ToString());
            }
        }

        [Fact]
        public void AQuestionAboutASelectionOffersDraftsAndTheChosenOneIsWrittenWithNames()
        {
            Dialogs.Reset();
            using (var server = ServerFixture.Start())
            {
                FendeFenOdvjetnikRibbon ribbon = StartWord(Names, server.Url);
                ucAskGPT pane = Open(ribbon);
                ChooseCase(pane, "Novak v. Horvat Gradnja");
                // Range(0, 36) covers the text up to and including "d.o.o.", which is 36
                // characters, without the following space.
                Doc.Range(0, 36).Select();
                Ask(pane, "Give me options for this passage");
                Assert.Equal("About the selection: Ana Novak sued Horvat Gradnja d.o.o.", pane._about.Text);
                string sent = FendeFenMcpChat.Poll(ribbon, pane._chatId, 0).Messages[0].Text;
                // The question goes out with the selection redacted and closed by the end marker.
                Assert.Contains(FendeFenChatPayload.SelectionEnd, sent);
                Assert.Contains("[[E1]] sued [[E2]]", sent);

                Assert.True(pane._decisions.Visible);
                // Choosing an option writes it with the names restored and hides the choices. The
                // server's pending decision then clears.
                Click(pane._decisions, "Option C");
                Assert.Contains("as between Ana Novak and Horvat Gradnja d.o.o..", Doc.Content.Text);
                Assert.False(pane._decisions.Visible);
                Until(() => FendeFenMcpChat.Poll(ribbon, pane._chatId, 0).Decision == null);
            }
        }

        [Fact]
        public void ReopeningTheDocumentResumesItsChatAndPrivacyLevel()
        {
            Dialogs.Reset();
            using (var server = ServerFixture.Start())
            {
                FendeFenOdvjetnikRibbon ribbon = StartWord(Names, server.Url);
                // The identity is stamped and the map is stored before SaveAs2, so the saved file
                // carries that identity.
                Redacted(ribbon, null, "Ana Novak");
                string path = Path.Combine(Path.GetTempPath(), "pane-" + Guid.NewGuid().ToString("N") + ".docx");
                Doc.SaveAs2(path);
                ucAskGPT pane = Open(ribbon);
                pane._privacy.SelectedItem = McpRetention.NoLearning;
                Ask(pane, "Who sued?");
                int chat = pane._chatId;
                Doc.Close();
                Globals.ThisAddIn.Application.Documents.Open(path);

                // Toggles the old pane off, so Open builds a new one that has to find the chat
                // from the reopened document.
                ribbon.OnExecuteAskAI(null);
                pane = Open(ribbon);
                // The chat id arrives after the pane opens, not at once.
                Until(() => pane._chatId != 0);
                Assert.Equal(chat, pane._chatId);
                Assert.Same(McpRetention.NoLearning, pane._privacy.SelectedItem);
                Assert.Contains("Who sued?", pane._chat.PlainTranscript);
                Assert.Contains("It names 1: Ana Novak.", pane._chat.PlainTranscript);
            }
        }

        [Fact]
        public void StopEndsTheRunBeforeItAnswers()
        {
            Dialogs.Reset();
            using (var server = ServerFixture.Start())
            {
                FendeFenOdvjetnikRibbon ribbon = StartWord(Names, server.Url);
                ucAskGPT pane = Open(ribbon);
                pane._input.Text = "Summarise it";
                Click(pane, pane._send.Text);
                Until(() => pane._stop.Enabled);
                // Stop is clicked while the run is in progress. The server then holds only the
                // question, and its run state is "stopped".
                Click(pane, "Stop");
                Until(() => !pane._stop.Enabled);
                McpPollResult poll = FendeFenMcpChat.Poll(ribbon, pane._chatId, 0);
                Assert.Equal("stopped", poll.RunState);
                Assert.Single(poll.Messages);
            }
        }

        [Fact]
        public void TheChosenCaseAndItsNamesPlaceholdersStayWithTheDocument()
        {
            Dialogs.Reset();
            using (var server = ServerFixture.Start())
            {
                // The added sentence names someone outside the case's entities, so the preview
                // lists that name as residue.
                FendeFenOdvjetnikRibbon ribbon = StartWord(Names + " Marko Horvat testified.", server.Url);
                ucAskGPT pane = Open(ribbon);
                ChooseCase(pane, "Novak v. Horvat Gradnja");
                Ask(pane, "Who sued?");
                Preview(pane, f =>
                {
                    Pick(Field<ListView>(f, "_residueList"), "Marko Horvat");
                    Click(f, "Redact selection");
                });
                Ask(pane, "Who testified?");
                List<McpChatMessage> sent = FendeFenMcpChat.Poll(ribbon, pane._chatId, 0).Messages;
                // The earlier answer keeps its two placeholders. Only questions asked after the
                // redaction carry the third.
                Assert.Contains("It names 2: [[E1]], [[E2]].", sent[1].Text);
                Assert.Contains("It names 3: [[E1]], [[E2]], [[E3]].", sent[3].Text);

                ribbon.OnExecuteAskAI(null);
                pane = Open(ribbon);
                Assert.Equal("Novak v. Horvat Gradnja", pane._case.SelectedItem.ToString());
                Assert.Contains("Novak v. Horvat Gradnja", pane._summary.Text);
                Assert.Contains("It names 2: Ana Novak, Horvat Gradnja d.o.o..", pane._chat.PlainTranscript);
                Assert.Contains("It names 3: Ana Novak, Horvat Gradnja d.o.o., Marko Horvat.", pane._chat.PlainTranscript);
            }
        }

        [Fact]
        public void AnUnreachableServerIsSaidPlainlyAndRetryStoresWhatWasDecidedMeanwhile()
        {
            Dialogs.Reset();
            // Not in a using block, because this server is stopped mid-test and a new one is
            // started on its data folder.
            var server = ServerFixture.Start();
            FendeFenOdvjetnikRibbon ribbon = StartWord(Names + " Marko Horvat testified.", server.Url);
            ucAskGPT pane = Open(ribbon);
            ChooseCase(pane, "Novak v. Horvat Gradnja");
            server.Stop();
            pane._input.Text = "Hello?";
            Click(pane, pane._send.Text);
            Until(() => pane._problemBar.Visible);
            Assert.Equal("Cannot reach the FendeFen server at " + server.Url + ".", pane._problem.Text);
            Assert.True(pane._retry.Visible);

            // A redaction made while the server is unreachable applies to the document at once,
            // but the map cannot be stored, and a message says so.
            Preview(pane, f =>
            {
                Pick(Field<ListView>(f, "_residueList"), "Marko Horvat");
                Click(f, "Redact selection");
            });
            Assert.Contains(Dialogs.Messages, m => m.StartsWith("This applies to the document right now, but it could not be stored"));

            // Starting on the same data folder keeps the case and map the server held before the
            // outage.
            using (server = ServerFixture.Start(server.DataFolder))
            {
                // Keeps the old list reference. Retry loads a new list, so reference inequality
                // shows the reload happened.
                List<KnownEntity> before = pane._caseEntities;
                Click(pane, "Retry");
                Until(() => !pane._map.HasUnsavedChanges && pane._caseEntities != before);
                Assert.False(pane._problemBar.Visible);
                string problem;
                Assert.True(FendeFenRedactionMap.Load(ribbon, pane._uuid, "", null, 0, out problem).Contains("Marko Horvat"));
                Assert.Contains("Novak v. Horvat Gradnja", pane._summary.Text);
                // Placeholders are numbered in order of first appearance, with the redaction made
                // during the outage as the third.
                Preview(pane, f => Assert.StartsWith("[[E1]] sued [[E2]] over the lease. [[E3]] testified.", Field<RichTextBox>(f, "_payload").Text));
            }
        }

        [Fact]
        public void ThePreviewsDecisionsReachThePayloadAndTheServerAndResetGivesANewIdentity()
        {
            Dialogs.Reset();
            using (var server = ServerFixture.Start())
            {
                FendeFenOdvjetnikRibbon ribbon = StartWord("Ana Novak sued Horvat Gradnja d.o.o. in Zagreb. Witness Marko Babic and the Mediator agreed. Judge Petra Ilic presided.", server.Url);
                ucAskGPT pane = Open(ribbon);
                ChooseCase(pane, "Novak v. Horvat Gradnja");
                string uuid = pane._uuid;
                Preview(pane, f =>
                {
                    RichTextBox payload = Field<RichTextBox>(f, "_payload");
                    ListView residue = Field<ListView>(f, "_residueList"), active = Field<ListView>(f, "_activeList"), office = Field<ListView>(f, "_officeList");
                    // Two case names are replaced, and four other values are detected as residue.
                    Assert.StartsWith("2 replaced (green) · 4 detected", Field<Label>(f, "_legend").Text);
                    Assert.StartsWith("[[E1]] sued [[E2]] in Zagreb", payload.Text);
                    Assert.Equal(new[] { "Zagreb", "Marko Babic", "Mediator", "Petra Ilic" }, Rows(residue));

                    Pick(residue, "Marko Babic");
                    Click(f, "Redact selection");
                    Assert.DoesNotContain("Marko Babic", payload.Text);
                    Pick(residue, "Petra Ilic");
                    // Accepting a value in this document, or sending it to the office list, takes
                    // it off the residue list. Removing it from the office list brings it back.
                    Click(f, "OK in this document");
                    Pick(residue, "Mediator");
                    Click(f, "Don't Redact and remember");
                    Assert.Equal(new[] { "Zagreb" }, Rows(residue));
                    Assert.Contains("Mediator", Rows(office));
                    Pick(office, "Mediator");
                    Click(f, "Remove from office list");
                    Assert.Contains("Mediator", Rows(residue));

                    Pick(active, "Marko Babic");
                    // The role dialog is modal and opens inside Click. A UI-thread timer keeps
                    // ticking in its message loop, finds the dialog by title, fills its only text
                    // box, closes it with OK, and then stops itself.
                    var timer = new System.Windows.Forms.Timer { Interval = 50 };
                    timer.Tick += (s, e) =>
                    {
                        Form role = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == "Role (sent to AI)" && x.Visible);
                        if (role == null) return;
                        timer.Stop();
                        All(role).OfType<TextBox>().Single().Text = "Witness";
                        role.DialogResult = DialogResult.OK;
                    };
                    timer.Start();
                    Click(f, "Set role...");
                    // The role is shown as a suffix on the placeholder. Removing the entry puts
                    // the real name back in the payload.
                    Assert.Contains("Witness [[E3-Witness]]", payload.Text);
                    Pick(active, "Marko Babic");
                    Click(f, "Remove selected");
                    Assert.Contains("Witness Marko Babic", payload.Text);
                });
                string problem;
                FendeFenRedactionMap stored = FendeFenRedactionMap.Load(ribbon, uuid, "", null, 0, out problem);
                // A removed entry stays in the stored map marked as removed. The role is keyed by
                // the bare placeholder.
                Assert.Contains("Marko Babic", stored.RemovedEntries().Select(e => e.Value));
                Assert.Contains("Petra Ilic", stored.AcceptedValues());
                Assert.Equal("Witness", stored.Roles()["[[E3]]"]);

                Preview(pane, f => Click(f, "Reset Document Redactions"));
                // Reset gives the document a new identity, and the pane reloads with a new, empty
                // map.
                Until(() => pane._map != null && pane._map.DocumentUuid != uuid);
                Assert.Equal(FendeFenDocumentIdentity.TryGet(Doc), pane._uuid);
                Assert.Empty(pane._map.ActiveEntries());
            }
        }

        [Fact]
        public void SupportingFilesShareTheDocumentsPlaceholdersAndExportForAiWritesAFreshExportThenAVersion()
        {
            Dialogs.Reset();
            using (var server = ServerFixture.Start())
            {
                FendeFenOdvjetnikRibbon ribbon = StartWord("Horvat Gradnja d.o.o. paid the rent.", server.Url);
                string pdf = Path.Combine(root, "Receipt.pdf"), text = Path.Combine(root, "Lease.txt");
                Directory.CreateDirectory(root);
                // The PDF is saved before the opening sentence is added, so it holds only the
                // company's sentence.
                Doc.SaveAs2(pdf, Word.WdSaveFormat.wdFormatPDF);
                File.WriteAllText(text, "The lease was signed by Ana Novak.");
                Doc.Range(0, 0).Text = "Ana Novak sued. ";
                ucAskGPT pane = Open(ribbon);
                ChooseCase(pane, "Novak v. Horvat Gradnja");
                Preview(pane, f =>
                {
                    // AddFiles is private and is called directly, bypassing the file dialog.
                    // Results follow the order given, text file first.
                    f.GetType().GetMethod("AddFiles", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(f, new object[] { new[] { text, pdf } });
                    Until(() => Field<Label>(f, "_filesStatus").Text.StartsWith("2 file(s), 2 will be sent"));
                    List<RedactionResult> files = Field<List<RedactionResult>>(f, "_fileResults");
                    Assert.Equal("The lease was signed by [[E1]].", files[0].RedactedText.Trim());
                    // The files share the document's numbering. The person is first in the
                    // document, so the person is [[E1]] and the company is [[E2]] everywhere.
                    Assert.Contains("[[E2]] paid the rent.", files[1].RedactedText);
                    Assert.StartsWith("[[E1]] sued. [[E2]] paid", Field<RichTextBox>(f, "_payload").Text);

                    // The reply is set before each export's message box. The expected result is
                    // the export folder holding a "Version 2" folder.
                    Dialogs.MessageReply = DialogResult.No;
                    Click(f, "Export for AI...");
                    Dialogs.MessageReply = DialogResult.Yes;
                    Click(f, "Export for AI...");
                });
                string folder = Directory.GetDirectories(Path.Combine(root, "Export")).Single();
                Assert.Equal(new[] { "00 Instructions.txt", "01 Document.txt", "02 Attachment 1.txt", "03 Attachment 2.txt", "Version 2" },
                    Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray());
                Assert.Contains("signed by [[E1]]", File.ReadAllText(Path.Combine(folder, "02 Attachment 1.txt")));
                // Exported text begins with a UTF-8 byte order mark, which is trimmed before
                // comparing.
                Assert.StartsWith("[[E1]] sued.", File.ReadAllText(Path.Combine(folder, "Version 2", "01 Document.txt")).TrimStart('\uFEFF'));
            }
        }

        [Fact]
        public void LocalModeExportsThenAPastedAnswerPlacesOptionBWithTheRealNames()
        {
            Dialogs.Reset();
            FendeFenOdvjetnikRibbon ribbon = StartWord(Names, "", local: true);
            Redacted(ribbon, root, "Ana Novak", "Horvat Gradnja d.o.o.");
            ucAskGPT pane = Open(ribbon);
            // In a WinForms caption, "&&" shows a literal "&"; a single "&" would mark a mnemonic.
            Assert.Equal("Redact & Export", pane._send.Text.Replace("&&", "&"));
            Click(pane, pane._send.Text);
            string folder = Directory.GetDirectories(Path.Combine(root, "Export")).Single();
            Assert.Contains("Exported to " + folder, pane._chat.PlainTranscript);
            Assert.StartsWith("[[E1]] sued [[E2]]", File.ReadAllText(Path.Combine(folder, "01 Document.txt")).TrimStart('\uFEFF'));

            // A pasted answer must carry this document's tag in its header line.
            string tag = FendeFenExport.DocumentTag(pane._uuid);
            // Option B has one placeholder with backslash-escaped brackets. Reading counts and
            // restores it. The "\n" line ends come back as "\r\n".
            pane._input.Text = "===== FendeFen document " + tag + " =====\nTwo ways.\n===== OPTION A: Short =====\n[[E1]] pays.\n"
                + "===== OPTION B: Full =====\n\\[\\[E1\\]\\] pays [[E2]] the rent in full.\n===== END OPTIONS =====";
            Click(pane, "Read pasted answer");
            Assert.Contains("\r\n", pane._input.Text);
            Assert.Contains("1 placeholder(s) arrived with escaped brackets", pane._chat.PlainTranscript);
            Assert.DoesNotContain("not this one", pane._chat.PlainTranscript);
            // Index 1 is the second option.
            pane._sections.SelectedIndex = 1;
            Click(pane, "Insert");
            Assert.Contains("Ana Novak pays Horvat Gradnja d.o.o. the rent in full.", Doc.Content.Text);

            // An answer marked with another document's tag is refused, and both tags are named.
            pane._input.Text = "===== FendeFen document abcdef12 =====\nYes.";
            Click(pane, "Read pasted answer");
            Assert.Contains("marked for document abcdef12, not this one (" + tag + ")", pane._chat.PlainTranscript);
        }
    }
}
