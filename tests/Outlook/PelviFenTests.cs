using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PelviFen;
using SydaVik;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Tests
{
    /// <summary>The Outlook add-in's jobs, started as the host starts it, through its ribbon callbacks.</summary>
    public class PelviFenTests
    {
        /// <summary>
        /// Connect comes before RunStartup, the order the host uses, and the ribbon is the object
        /// Connect hands back.
        /// </summary>
        private static FendeFenOdvjetnikRibbon Start()
        {
            var addIn = new ThisAddIn();
            var ribbon = (FendeFenOdvjetnikRibbon)addIn.Connect(new Outlook.Application());
            addIn.RunStartup();
            return ribbon;
        }

        /// <summary>
        /// Both archive flags always get the same value, and the token goes through the secret
        /// store rather than the plain registry.
        /// </summary>
        private static void Configure(string url, string token, bool flags)
        {
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_URL, url);
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_Database, "office");
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Odoo_User, "2");
            FendeFenSecretStore.WriteSecret(FendeFenLocalRegistry.Key_Odoo_Token, token);
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Email_Archive_PDF, flags);
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Email_Archiving_Flag, flags);
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            // Searches nested controls too; Single throws if the name is missing or appears twice.
            return (T)form.Controls.Find(name, true).Single();
        }

        [Fact]
        public void StartupHandsOutlookTheRibbonWhoseButtonsReachCallbacksAndImages()
        {
            var ribbon = Start();
            Assert.NotNull(Globals.ThisAddIn.Application);
            // Attributes are taken in document order, so the callback list below must match the
            // ribbon XML order.
            var attributes = XDocument.Parse(ribbon.GetCustomUI("Microsoft.Outlook.Explorer")).Descendants().SelectMany(e => e.Attributes()).ToList();
            var callbacks = attributes.Where(a => a.Name.LocalName.StartsWith("on") || a.Name.LocalName == "loadImage").Select(a => a.Value).ToList();
            Assert.Equal(new[] { "Ribbon_Load", "GetImage", "OnTrackingClick", "OnConfigureClick", "OnEnableDisableAutomaticProcessingClick" }, callbacks);
            Assert.All(callbacks, c => Assert.NotNull(typeof(FendeFenOdvjetnikRibbon).GetMethod(c)));
            Assert.All(attributes.Where(a => a.Name.LocalName == "image"), a => Assert.IsType<Bitmap>(PelviFen.Properties.Resources.ResourceManager.GetObject(a.Value)));
        }

        [Fact]
        public void ConfigureTestsTheConnectionAndAppliesItAtOnceWithTheTokenProtected()
        {
            // Starts from an unreachable URL and a stale token, so the dialog must take its new
            // values from what is typed.
            Configure("http://127.0.0.1:1", "old-token", false);
            using (var server = ServerFixture.Start())
            {
                var ribbon = Start();
                string shownToken = null, failed = null, ok = null;
                Dialogs.Reset();
                Dialogs.Handle<frmOdvjetnikPluginConfiguration>(form =>
                {
                    // The box shows a placeholder, never the stored token (asserted below).
                    shownToken = Find<TextBox>(form, "textBoxToken").Text;
                    Find<TextBox>(form, "textBoxURL").Text = server.Url;
                    // With the server's URL but the old token, this first test must fail.
                    Find<Button>(form, "buttonTest").PerformClick();
                    failed = Find<Button>(form, "buttonTest").Text;
                    Find<TextBox>(form, "textBoxToken").Text = "office-token";
                    Find<Button>(form, "buttonTest").PerformClick();
                    ok = Find<Button>(form, "buttonTest").Text;
                    Find<CheckBox>(form, "checkBoxSavePDF").Checked = true;
                    Find<CheckBox>(form, "checkBoxArchivingFlag").Checked = true;
                    Find<Button>(form, "buttonOk").PerformClick();
                });
                ribbon.OnConfigureClick(null);

                Assert.Equal(new[] { "fake_password_for_display", "Connection Failed", "Connection OK!" }, new[] { shownToken, failed, ok });
                // The stored value must be the protected form, not the plain token.
                Assert.True(FendeFenSecretStore.IsProtected(FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Odoo_Token)));
                // The flags reach the running ribbon without a restart.
                Assert.True(ribbon._email_archive_pdf && ribbon._email_archiving_flag);
                Assert.True(ribbon.TestConnectionToServer());
                // A fresh start must read the token back and unprotect it to its typed value.
                var restarted = Start();
                restarted.LoadConfiguration();
                Assert.Equal("office-token", restarted._odoo_token);
            }
        }

        [Fact]
        public void TrackingFilesTheSelectedMailIntoTheProjectsEmailsFolder()
        {
            using (var server = ServerFixture.Start())
            {
                Configure(server.Url, "office-token", true);
                // SentOn gives the file name stamp: 14:30 on 4 May 2026 becomes "2026-05-04
                // 14-30-00".
                var mail = new Outlook.MailItem { SenderName = "Ana Novak", SenderEmailAddress = "ana@example.com", Subject = "Site visit", Body = "The site visit is on Monday.", SentOn = new DateTime(2026, 5, 4, 14, 30, 0) };
                var explorer = new Outlook.Application().ActiveExplorer();
                explorer.ClearSelection();
                explorer.AddToSelection(mail);
                var ribbon = Start();
                Dialogs.Reset();

                ribbon.OnTrackingClick(null);
                var selector = System.Windows.Forms.Application.OpenForms.OfType<frmOdvjetnikProjectSelector>().Single();
                Find<TextBox>(selector, "textBoxSearch").Text = "charter";
                Find<Button>(selector, "buttonSearch").PerformClick();
                // A search with no match must leave the list empty and say so in the status label.
                Assert.StartsWith("No project matches", Find<Label>(selector, "labelStatus").Text);
                Find<TextBox>(selector, "textBoxSearch").Text = "novak";
                Find<Button>(selector, "buttonSearch").PerformClick();
                var projects = Find<ListBox>(selector, "listBoxProjects");
                Assert.Equal(new[] { "Novak v. Horvat Gradnja" }, projects.Items.Cast<string>());
                projects.SelectedIndex = 0;
                Find<Button>(selector, "buttonTrack").PerformClick();

                Assert.Equal(new[] { "Success!" }, Dialogs.Messages);
                Assert.True(selector.IsDisposed);
                // With both flags on, the mail is filed as .msg and .pdf and gets the "archived"
                // category.
                string emails = Path.Combine(server.DataFolder, "drive", "OFFICE1", "Novak-v-Horvat", "Emails");
                Assert.Equal(new[] { "2026-05-04 14-30-00 - Ana Novak - Site visit.msg", "2026-05-04 14-30-00 - Ana Novak - Site visit.pdf" },
                    Directory.GetFiles(emails).Select(Path.GetFileName).OrderBy(n => n));
                Assert.Equal("archived", mail.Categories);

                // By the next tracking the access token kept from this one has expired.
                server.Stop();
                string state = Path.Combine(server.DataFolder, "state.json");
                // DateParseHandling.None keeps date strings exactly as written, so only the tokens
                // change when the file is saved.
                var saved = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(state), new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
                saved["access_tokens"] = new JArray();
                File.WriteAllText(state, saved.ToString());
                using (ServerFixture.Start(server.DataFolder))
                {
                    explorer.ClearSelection();
                    explorer.AddToSelection(new Outlook.MailItem { SenderName = "Ana Novak", Subject = "Site visit moved", SentOn = new DateTime(2026, 5, 5, 9, 0, 0) });
                    // Calls straight in with project "1", skipping the selector; this must still
                    // succeed with the kept token expired.
                    ribbon.TrackEmailToProject("1");
                }
                Assert.Equal(new[] { "Success!", "Success!" }, Dialogs.Messages);
                Assert.Contains("2026-05-05 09-00-00 - Ana Novak - Site visit moved.msg", Directory.GetFiles(emails).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void TrackingWithNoMailSelectedShowsTheErrorOrFilesTheMailOpenInItsWindow()
        {
            // With nothing selected and no mail open, the error shown is the null reference
            // message.
            new Outlook.Application().ActiveExplorer().ClearSelection();
            Dialogs.Reset();
            Start().TrackEmailToProject("1");
            Assert.StartsWith("Object reference not set", Assert.Single(Dialogs.Messages));

            using (var server = ServerFixture.Start())
            {
                Configure(server.Url, "office-token", false);
                // Displayed, not selected: tracking must fall back to the mail open in its window.
                // Flags are off, so only the .msg is checked.
                new Outlook.MailItem { SenderName = "Ivan Petrovic", Subject = "Contract draft", SentOn = new DateTime(2026, 6, 1, 8, 15, 0) }.Display();
                Start().TrackEmailToProject("2");
                Assert.Equal("Success!", Dialogs.Messages.Last());
                Assert.True(File.Exists(Path.Combine(server.DataFolder, "drive", "OFFICE1", "Petrovic-employment", "Emails", "2026-06-01 08-15-00 - Ivan Petrovic - Contract draft.msg")));
            }
        }

        [Fact]
        public void AutomaticProcessingToggleFlipsAddinEnabled()
        {
            // Set to false first, so the first click must turn it on and the second off again.
            FendeFenLocalRegistry.StoreInRegistry(FendeFenLocalRegistry.Key_Addin_Enabled, false);
            var ribbon = Start();
            ribbon.OnEnableDisableAutomaticProcessingClick(null);
            Assert.True(FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Addin_Enabled, false));
            ribbon.OnEnableDisableAutomaticProcessingClick(null);
            Assert.False(FendeFenLocalRegistry.ReadFromRegistry(FendeFenLocalRegistry.Key_Addin_Enabled, false));
        }
    }
}
