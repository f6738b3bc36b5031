/*
 * Drives the Word add-in's ribbon callbacks as a user would, against an in-process server that
 * ServerFixture starts on a fresh data folder. The constructor writes the connection and signature
 * settings before Connect. Each test then queues dialog answers with Dialogs.Handle and calls a
 * ribbon callback; the queued actions fill in and close the modal forms it opens. Assertions read
 * back the Word documents, the message boxes Dialogs collected, the server's data folder, or the
 * server's template list through BelviRix. xunit makes a new instance for each test, so the
 * server, Word application and add-in are new each time; Dispose stops only the server.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;
using FendeFen;
using Newtonsoft.Json.Linq;
using SydaVik;
using Xunit;
using Word = Microsoft.Office.Interop.Word;

namespace Tests
{
    /// <summary>The Word add-in's ribbon jobs, started as the host starts it, against the stand-in server.</summary>
    public class FendeFenRibbonTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the server is already up when its
        /// Url is stored.
        /// </summary>
        private readonly StandIn.StandInServer server = ServerFixture.Start();
        private readonly Word.Application app = new Word.Application();
        private readonly ThisAddIn addIn = new ThisAddIn();
        private readonly FendeFenOdvjetnikRibbon ribbon;

        public FendeFenRibbonTests()
        {
            // Must come first so the dialog timer lives on this test's thread; it also clears the
            // previous test's messages and handlers.
            Dialogs.Reset();
            // The user and token are the ones the server accepts, unless a test changes
            // server.Settings["token"].
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_URL, server.Url);
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_Database, "office");
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_User, "2");
            // Written through the secret store; the configure test checks that the stored value
            // stays protected.
            FendeFenSecretStore.WriteSecret(FendeFenLocalRegistry.Key_Odoo_Token, "office-token");
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Signature_Language, "English");
            // Date/time off and an empty disclaimer give the configure test a known state to
            // change.
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Signature_InsertDateTime_Flag, "False");
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Signature_Disclaimer3, "");
            // Connect hands back the ribbon object that Word would receive.
            ribbon = (FendeFenOdvjetnikRibbon)addIn.Connect(app);
        }

        public void Dispose() { server.Dispose(); }

        /// <summary>
        /// A field's node text ends with its technical name in parentheses. First throws when no
        /// node matches, which fails the test.
        /// </summary>
        private static TreeNode Node(TreeNodeCollection nodes, string name)
        {
            return nodes.Cast<TreeNode>().First(n => n.Text.EndsWith("(" + name + ")"));
        }

        /// <summary>
        /// The handler is queued before the callback because the callback shows the form modally
        /// and returns only after the handler closes it.
        /// </summary>
        private void OpenTemplate(string template, string version)
        {
            Dialogs.Handle<frmOpenTemplate>(f =>
            {
                f.listTemplates.Items.Cast<ListViewItem>().First(i => i.Text == template).Selected = true;
                f.listVersions.SelectedItem = version;
                f.buttonOpen.PerformClick();
            });
            ribbon.OnOpenTemplate(null);
        }

        /// <summary>
        /// Handlers run in queue order: the signature form first, then the field selector that its
        /// OK opens. The number is one-based, and a null field presses OK with no node selected,
        /// which gives a static signature.
        /// </summary>
        private void InsertSignature(int number, string field)
        {
            Dialogs.Handle<frmSignature>(f => { f.listSignatures.SelectedIndex = number - 1; f.buttonOk.PerformClick(); });
            Dialogs.Handle<frmFieldSelector>(f =>
            {
                if (field != null) f.treeFields.SelectedNode = Node(f.treeFields.Nodes, field);
                f.buttonOk.PerformClick();
            });
            ribbon.OnInsertSignature(null);
        }

        /// <summary>
        /// Reads the update offer, which is matched as any Form since its type is not named here.
        /// </summary>
        private static string Labels(Form form)
        {
            return string.Join(" ", form.Controls.OfType<Label>().Select(l => l.Text));
        }

        [Fact]
        public void StartupHandsWordTheRibbonAndQuietlyOffersANewerAddIn()
        {
            // An empty skipped version lets the offer for 1.1.0 show.
            FendeFenLocalRegistry.StoreInRegistry(FendeFenUpdates.SkippedKey, "");
            string offer = null;
            // A Handle on Form matches any visible modal form, so it must be the only handler
            // pending.
            Dialogs.Handle<Form>(f => { offer = Labels(f); f.DialogResult = DialogResult.Cancel; });
            addIn.RunStartup();
            // The offer comes asynchronously, so messages are pumped for up to 600 × 25 ms = 15 s
            // until the handler has run.
            for (int i = 0; i < 600 && offer == null; i++) { Application.DoEvents(); Thread.Sleep(25); }

            Assert.Same(app, Globals.ThisAddIn.Application);
            var attributes = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Word.Document")).Descendants().SelectMany(e => e.Attributes()).ToList();
            var callbacks = attributes.Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName == "loadImage").Select(a => a.Value).ToList();
            // Callback attributes (onLoad, onAction and the like) and loadImage are checked in
            // document order.
            Assert.Equal(new[] { "Ribbon_Load", "GetImage", "OnOpenTemplate", "OnGetFieldsClick", "OnOptionalBlockClick", "OnInsertSignature",
                "OnExecuteSign", "OnExecuteAskAI", "OnCheckUpdates", "OnConfigureClick" }, callbacks);
            // Type.GetMethod with a name alone finds public methods only, so each callback must be
            // public on the ribbon.
            Assert.All(callbacks, c => Assert.NotNull(typeof(FendeFenOdvjetnikRibbon).GetMethod(c)));
            // Every image attribute must name a Bitmap in the add-in's resources.
            Assert.All(attributes.Where(a => a.Name.LocalName == "image"), a => Assert.IsType<Bitmap>(FendeFen.Properties.Resources.ResourceManager.GetObject(a.Value)));
            Assert.Contains("FendeFen add-in 1.1.0 is available", offer);
        }

        [Fact]
        public void ConfigureTestsTheConnectionAndReopensWithWhatApplyStored()
        {
            string failed = null, ok = null, shown = null;
            // One modal session tests a wrong and then a right token; the test button's text
            // reports each result. The session then edits the signature settings and stores them
            // with OK.
            Dialogs.Handle<frmOdvjetnikPluginConfiguration>(f =>
            {
                f.textBoxToken.Text = "wrong-token";
                f.buttonTest.PerformClick();
                failed = f.buttonTest.Text;
                f.textBoxToken.Text = "office-token";
                f.buttonTest.PerformClick();
                ok = f.buttonTest.Text;
                f.comboBoxSignatureLang.Text = "Misntech";
                f.checkBoxInsertSignatureDateTime.Checked = true;
                f.textBoxDisclaimer3.Text = "Signed electronically";
                f.buttonOk.PerformClick();
            });
            ribbon.OnConfigureClick(null);
            // A second open shows what OK stored.
            Dialogs.Handle<frmOdvjetnikPluginConfiguration>(f =>
            {
                shown = string.Join("|", f.textBoxURL.Text, f.textBoxToken.Text, f.comboBoxSignatureLang.Text, f.checkBoxInsertSignatureDateTime.Checked, f.textBoxDisclaimer3.Text);
                f.DialogResult = DialogResult.Cancel;
            });
            ribbon.OnConfigureClick(null);

            Assert.Equal("Connection Failed", failed);
            Assert.Equal("Connection OK!", ok);
            // The token box does not show the stored token, whereas the URL and signature settings
            // come back as saved.
            Assert.Equal(server.Url + "|fake_password_for_display|Misntech|True|Signed electronically", shown);
            Assert.True(FendeFenSecretStore.IsProtected(FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Odoo_Token)));
        }

        [Fact]
        public void CheckForUpdatesOffersNewerSaysNewestOrTellsTheProblem()
        {
            // Only the first check, which the server answers with 1.1.0, opens the offer form.
            // After the version is lowered to 0.9.0 the add-in is reported as newest, and with the
            // server stopped the check reports an error; these last two come as message boxes.
            string offer = null;
            Dialogs.Handle<Form>(f => { offer = Labels(f); f.DialogResult = DialogResult.Cancel; });
            ribbon.OnCheckUpdates(null);
            server.Settings["addin_version"] = "0.9.0";
            ribbon.OnCheckUpdates(null);
            server.Stop();
            ribbon.OnCheckUpdates(null);

            Assert.Contains("FendeFen add-in 1.1.0 is available", offer);
            // The offer form is not a message box, so only two messages are recorded.
            Assert.Equal(2, Dialogs.Messages.Count);
            Assert.StartsWith("You have the newest FendeFen add-in", Dialogs.Messages[0]);
            Assert.StartsWith("The list of add-in versions could not be read", Dialogs.Messages[1]);
        }

        [Fact]
        public void OpenTemplateVersionOpensItInWordAndRemembersModelAndId()
        {
            // The version is passed as its text, and the opened document is named after template
            // and version.
            OpenTemplate("Engagement letter", "2");

            Assert.Equal("Engagement letter v2.docx", app.ActiveDocument.Name);
            Assert.Contains("Our fees are set out in the schedule attached.", app.ActiveDocument.Content.Text);
            // The ribbon remembers the model and id of the template it opened.
            Assert.Equal("project.project", ribbon.GetCurrentDocumentTemplateModel());
            Assert.Equal("1", ribbon.GetCurrentDocumentTemplateId());
        }

        [Fact]
        public void InsertFieldKeepsTheTechnicalNameAndShowsTheTitleWithAndWithoutFormatting()
        {
            OpenTemplate("Engagement letter", "1");
            Dialogs.Handle<frmFieldSelector>(f =>
            {
                // partner_id must be expanded to reach its child "name"; the field code joins the
                // two with "#".
                TreeNode client = Node(f.treeFields.Nodes, "partner_id");
                client.Expand();
                f.treeFields.SelectedNode = Node(client.Nodes, "name");
                f.buttonOk.PerformClick();
            });
            ribbon.OnGetFieldsClick(null);
            Word.Document doc = app.ActiveDocument;
            // Collapses the selection onto the last character so the second field goes at the end.
            doc.Range(doc.Content.End - 1, doc.Content.End - 1).Select();
            Dialogs.Handle<frmFieldSelector>(f =>
            {
                f.treeFields.SelectedNode = Node(f.treeFields.Nodes, "stage");
                // UPPERCASE is encoded as "|upper" in the code and shown in the field's title.
                f.comboBoxFormatting.SelectedItem = "UPPERCASE";
                f.buttonOk.PerformClick();
            });
            ribbon.OnGetFieldsClick(null);

            // Field codes keep technical names, while the document text shows titles between
            // guillemets; the first field went in at the document's start.
            Assert.Equal(new[] { " MERGEFIELD partner_id#name ", " MERGEFIELD stage|upper " }, doc.MailMerge.Fields.Cast<Word.MailMergeField>().Select(m => m.Code.Text));
            Assert.StartsWith("\u00ABClient Name\u00BBEngagement letter\r", doc.Content.Text);
            Assert.EndsWith("Kind regards\u00ABStage UPPERCASE\u00BB\r", doc.Content.Text);
        }

        [Fact]
        public void OptionalBlockWrapsTheSelectionInTheChosenValueTest()
        {
            OpenTemplate("Engagement letter", "1");
            Word.Document doc = app.ActiveDocument;
            int start = doc.Content.Text.IndexOf("Kind regards");
            doc.Range(start, start + "Kind regards".Length).Select();
            string[] choices = null;
            Dialogs.Handle<frmFieldSelector>(f =>
            {
                f.treeFields.SelectedNode = Node(f.treeFields.Nodes, "stage");
                // The value list holds the stage field's possible values.
                choices = f.comboBoxValue.Items.Cast<string>().ToArray();
                f.comboBoxValue.Text = "open";
                f.buttonOk.PerformClick();
            });
            ribbon.OnOptionalBlockClick(null);

            Assert.Equal(new[] { "open", "closed" }, choices);
            // The selection is wrapped in if/endif tags that test the chosen value.
            Assert.Contains("{% if stage == \"open\" %}Kind regards{% endif %}", doc.Content.Text);
        }

        [Fact]
        public void UploadingTheOpenTemplateAddsAVersionOnTheServer()
        {
            OpenTemplate("Engagement letter", "1");
            app.Selection.TypeText("Revised. ");
            // The template opened above is still selected, so Upload adds the edited text as a new
            // version.
            Dialogs.Handle<frmOpenTemplate>(f => f.buttonUpload.PerformClick());
            ribbon.OnOpenTemplate(null);

            // A document never saved goes up from the file its save made; a refused upload says so.
            foreach (string token in new[] { "office-token", "rotated-token" })
            {
                app.Documents.Add();
                app.Selection.TypeText("A new letter.");
                Dialogs.Handle<frmOpenTemplate>(f =>
                {
                    f.listTemplates.Items.Cast<ListViewItem>().First(i => i.Text == "Engagement letter").Selected = true;
                    // Changing the server's token before the click makes the second round's upload
                    // be refused.
                    server.Settings["token"] = token;
                    f.buttonUpload.PerformClick();
                });
                ribbon.OnOpenTemplate(null);
            }
            // Restored so GetTemplates below can authenticate.
            server.Settings["token"] = "office-token";

            Assert.Equal(new[] { "Upload Successful", "Upload Successful", "Upload Failed" }, Dialogs.Messages);
            // Every document is closed after its upload, including the refused one.
            Assert.Equal(0, app.Documents.Count);
            var template = BelviRix.BelviRix.GetTemplates("fendefen_dts.fendefen_dt", "office", server.Url, "2", "office-token").Single(t => t.id == "1");
            // Two successful uploads on top of the existing versions make four.
            Assert.Equal(4, template.templateVersions.Count);

            // The third version is the first upload, so it carries the typed text.
            OpenTemplate("Engagement letter", template.templateVersions[2]);
            Assert.Contains("Revised. ", app.ActiveDocument.Content.Text);
        }

        [Fact]
        public void NewTemplateIsCreatedOnTheServerAndListed()
        {
            string listed = null;
            Dialogs.Handle<frmOpenTemplate>(f =>
            {
                // Quotes in name and description check that they reach the server and the list
                // unchanged.
                f.textBoxNewName.Text = "Lease \"Riva 7\"";
                f.textBoxNewDescription.Text = "Flat lease, \"as is\"";
                f.comboBoxNewModel.SelectedItem = f.comboBoxNewModel.Items.Cast<string>().Single(m => m.EndsWith("(res.partner)"));
                f.buttonCreate.PerformClick();
                // After Create, the new template is the selected item; its name, model and
                // description are joined with "|".
                listed = string.Join("|", f.listTemplates.SelectedItems.Cast<ListViewItem>().SelectMany(i => i.SubItems.Cast<ListViewItem.ListViewSubItem>()).Select(s => s.Text));
                f.DialogResult = DialogResult.Cancel;
            });
            ribbon.OnOpenTemplate(null);

            Assert.Equal("Lease \"Riva 7\"|res.partner|Flat lease, \"as is\"", listed);
            Assert.Contains(BelviRix.BelviRix.GetTemplates("fendefen_dts.fendefen_dt", "office", server.Url, "2", "office-token"),
                t => t.templateName == "Lease \"Riva 7\"" && t.templateModel == "res.partner");
        }

        [Fact]
        public void InsertSignatureBoundToAFieldOrStaticAndCancelInsertsNothing()
        {
            OpenTemplate("Power of attorney", "3");
            // Cancel queues no field selector and inserts no shape.
            Dialogs.Handle<frmSignature>(f => f.DialogResult = DialogResult.Cancel);
            ribbon.OnInsertSignature(null);
            Assert.Equal(0, app.ActiveDocument.InlineShapes.Count);

            InsertSignature(2, "email");
            InsertSignature(2, null);

            var titles = app.ActiveDocument.InlineShapes.Cast<Word.InlineShape>().Select(s => s.Title).OrderBy(t => t);
            // Shape titles pair the bound field, or "static", with the signature slot.
            Assert.Equal(new[] { "email|signature2", "static|signature2" }, titles);
        }

        [Fact]
        public void SendForSignatureWritesDocxAndPdfClosesAndTheServiceReceivesThem()
        {
            app.Documents.Add();
            app.Selection.TypeText("The parties agree.");
            InsertSignature(1, null);
            InsertSignature(2, null);
            bool[] offered = null;
            Dialogs.Handle<frmExecuteSign>(f =>
            {
                // Only the slots with signatures in the document get an enabled receiver box.
                offered = new[] { f.textBoxSignature1Receiver.Enabled, f.textBoxSignature2Receiver.Enabled, f.textBoxSignature3Receiver.Enabled, f.textBoxSignature4Receiver.Enabled };
                f.textBoxSignature1Receiver.Text = "ana.novak@example.com";
                f.textBoxSignature2Receiver.Text = "info@horvat-gradnja.example";
                f.buttonOk.PerformClick();
            });
            ribbon.OnExecuteSign(null);

            Assert.Equal(new[] { true, true, false, false }, offered);
            Assert.Equal(0, app.Documents.Count);
            // The unsaved document is written as Signature_Document_<time>.docx and .pdf.
            string received = Path.Combine(server.DataFolder, "signatures", "1");
            Assert.Equal(new[] { ".docx", ".json", ".pdf" }, Directory.GetFiles(received).Select(Path.GetExtension).OrderBy(e => e));
            Assert.Contains(Directory.GetFiles(received), f => f.Contains("Signature_Document_") && f.EndsWith(".pdf"));
            JObject request = JObject.Parse(File.ReadAllText(Path.Combine(received, "request.json")));
            // "English" from the constructor settings reaches the request as "en"; fields are
            // keyed by the shapes' titles.
            Assert.Equal("en", (string)request["lang"]);
            Assert.Equal("ana.novak@example.com", (string)request["fields"]["static|signature1"]);
            Assert.Equal("info@horvat-gradnja.example", (string)request["fields"]["static|signature2"]);
        }

        [Fact]
        public void SendingASavedDocForSignatureKeepsItAndSendsThePdfBesideIt()
        {
            string folder = Path.Combine(Path.GetTempPath(), "sign-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            app.Documents.Add();
            app.Selection.TypeText("The parties agree.");
            // No format is passed to SaveAs2; the "PK" check below shows the file holds zip
            // content despite its .doc name.
            app.ActiveDocument.SaveAs2(Path.Combine(folder, "Brief.doc"));
            Dialogs.Handle<frmExecuteSign>(f => { f.textBoxSignature1Receiver.Text = "ana.novak@example.com"; f.buttonOk.PerformClick(); });
            ribbon.OnExecuteSign(null);

            // The saved document stays in its folder with the PDF written beside it.
            Assert.Equal(new[] { "Brief.doc", "Brief.pdf" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n));
            Assert.StartsWith("PK", File.ReadAllText(Path.Combine(folder, "Brief.doc")));
            // The server receives the saved file under its own name.
            Assert.Equal(new[] { "Brief.doc", "Brief.pdf", "request.json" },
                Directory.GetFiles(Path.Combine(server.DataFolder, "signatures", "1")).Select(Path.GetFileName).OrderBy(n => n));
        }
    }
}
