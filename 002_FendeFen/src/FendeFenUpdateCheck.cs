/*
 * Looks for a newer add-in installer and offers it to the user. Run downloads and parses the
 * version list, asks the server which contract it speaks, and picks two releases: the newest this
 * server accepts and the newest of all. AtStartup calls Run on a worker thread, ignores every
 * problem, and moves back to the UI thread only when there is a release to offer. Manually calls
 * Run on the calling thread and reports every result, including errors and "already newest". Both
 * paths finish in Offer, whose dialog hands out a link and can record a skipped version.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using SydaVik;

namespace FendeFen
{
    internal static class FendeFenUpdateCheck
    {
        private const string Title = "FendeFen add-in update";

        private class Outcome
        {
            public UpdateRelease Release;
            public UpdateRelease NeedsServer;
            public string Problem;
        }

        private static Outcome Run(FendeFenOdvjetnikRibbon ribbon, string url, string token, bool manual)
        {
            string text;
            try
            {
                // The OR adds TLS 1.2 to the protocols already enabled rather than replacing them.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                {
                    text = http.GetStringAsync(FendeFenUpdates.ManifestUrl).GetAwaiter().GetResult();
                }
            }
            catch (Exception caught)
            {
                // The message carries only the exception's text; no type or stack trace is shown.
                return new Outcome { Problem = "The list of add-in versions could not be read (" + caught.Message + ")." };
            }

            var releases = FendeFenUpdates.Parse(text);
            if (releases.Count == 0)
            {
                return new Outcome { Problem = "The list of add-in versions is empty or unreadable." };
            }

            // A null api means "no limit": Pick then ignores RequiresApi. That is what happens in
            // local mode, where there is no server to ask.
            int? api = null;
            if (!FendeFenLocalStore.IsLocalMode(url, token))
            {
                // A server version of 0 or less becomes 1, so only releases with RequiresApi of 1
                // or less stay eligible.
                try { api = Math.Max(1, FendeFenMcpChat.Contract(ribbon).ServerVersion); }
                catch (Exception caught)
                {
                    return new Outcome
                    {
                        Problem = "The FendeFen server could not be reached, so it is not known which add-in version fits it (" + caught.Message + ")."
                    };
                }
            }

            // A manual check ignores any skipped version, so the user can still reach a release
            // they once skipped.
            string skipped = manual ? null : FendeFenLocalRegistry.ReadFromRegistry(FendeFenUpdates.SkippedKey, "");
            var outcome = new Outcome { Release = FendeFenUpdates.Pick(releases, FendeFenUpdates.PluginVersion, api, skipped) };

            // The newest release overall, if the server (not the version's
            // number) is the thing holding the offer back.
            UpdateRelease overall = FendeFenUpdates.Pick(releases, FendeFenUpdates.PluginVersion, null, skipped);
            // Example: the add-in is 1.2.0, the list has 1.3.0 (requires_api 2) and 1.4.0
            // (requires_api 4), and the server reports 3. Release is 1.3.0 and overall is 1.4.0,
            // so NeedsServer becomes 1.4.0.
            if (overall != null && (outcome.Release == null || overall.Version > outcome.Release.Version))
            {
                outcome.NeedsServer = overall;
            }

            return outcome;
        }

        /// <summary>Quietly, a little after startup - a word, and only then.</summary>
        internal static void AtStartup(FendeFenOdvjetnikRibbon ribbon)
        {
            // The control is created on the calling UI thread so that it has a handle. BeginInvoke
            // can then route the offer back to that thread from the continuation.
            var ui = new Control();
            ui.CreateControl();
            ribbon.LoadConfiguration();
            // The URL and token are read here, before the worker starts, so the background Run
            // never touches ribbon fields for them.
            string url = ribbon._odoo_url, token = ribbon._odoo_token;

            // Exceptions from Run become null, so task.Result in the continuation does not throw.
            Task.Run(() => { try { return Run(ribbon, url, token, false); } catch (Exception) { return null; } })
                .ContinueWith(task =>
                {
                    var outcome = task.Result;
                    // At startup, problems and a server-only newer version are dropped in silence.
                    // Only an actual release produces a dialog.
                    if (outcome == null || outcome.Release == null) { return; }
                    try { ui.BeginInvoke((Action)(() => Offer(outcome.Release, outcome.NeedsServer))); }
                    catch (Exception) { }
                });
        }

        /// <summary>A check the user asked for, whose answers are all shown.</summary>
        internal static void Manually(FendeFenOdvjetnikRibbon ribbon)
        {
            ribbon.LoadConfiguration();
            Cursor.Current = Cursors.WaitCursor;
            Outcome outcome;
            // The finally puts the default cursor back even if Run throws.
            try { outcome = Run(ribbon, ribbon._odoo_url, ribbon._odoo_token, true); }
            finally { Cursor.Current = Cursors.Default; }

            if (outcome.Problem != null)
            {
                MessageBox.Show(outcome.Problem, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else if (outcome.Release != null)
            {
                Offer(outcome.Release, outcome.NeedsServer);
            }
            else
            {
                MessageBox.Show("You have the newest FendeFen add-in for this setup (" + FendeFenUpdates.PluginVersion + ")."
                    + (outcome.NeedsServer != null
                        ? "\n\nVersion " + outcome.NeedsServer.VersionText + " exists, but it needs a newer FendeFen server. Ask your administrator to upgrade the FendeFen module first."
                        : ""),
                    Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Shows the offer. The add-in downloads nothing and installs nothing -
        /// the user gets a link to copy, because installers want the suites
        /// closed, and the link is checked against the list's host first.
        /// </summary>
        private static void Offer(UpdateRelease release, UpdateRelease needsServer)
        {
            // Null when the msi path does not resolve to an https address on the version list's
            // own host.
            string url = FendeFenUpdates.DownloadUrl(FendeFenUpdates.ManifestUrl, release.Msi);
            using (var form = new Form
            {
                Text = Title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen,
                MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false, TopMost = true,
                Width = 560, Height = 310, Icon = FendeFenIcon.Load()
            })
            {
                // If there is no valid link, the box shows a placeholder text and the Copy button
                // below is disabled.
                var linkBox = new TextBox
                {
                    Dock = DockStyle.Bottom, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle,
                    Text = url ?? "(no valid download link in the version list)"
                };
                var status = new Label
                {
                    Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(12, 4, 12, 0), UseMnemonic = false
                };
                var prompt = new Label
                {
                    Dock = DockStyle.Fill, Padding = new Padding(12), UseMnemonic = false,
                    Text = "FendeFen add-in " + release.VersionText + " is available. You have " + FendeFenUpdates.PluginVersion + "."
                        + (release.Notes.Length > 0 ? "\n\nWhat changed: " + release.Notes : "")
                        + (needsServer != null
                            ? "\n\n(" + needsServer.VersionText + " also exists, but needs a newer FendeFen server.)"
                            : "")
                        + "\n\nCopy the link, paste it into your browser, and close Word and Outlook before running the installer."
                };
                // Buttons docked Right are laid out from the last added, so copy ends up
                // rightmost, then skip, then later.
                var copy = new Button { Text = "Copy link", Dock = DockStyle.Right, Width = 110, Enabled = url != null };
                var skip = new Button { Text = "Skip this version", Dock = DockStyle.Right, Width = 140 };
                var later = new Button { Text = "Not now", Dock = DockStyle.Right, Width = 100, DialogResult = DialogResult.Cancel };
                var panel = new Panel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8) };
                panel.Controls.Add(later);
                panel.Controls.Add(skip);
                panel.Controls.Add(copy);
                copy.Click += (s, e) =>
                {
                    // Clipboard.SetText can fail while another program holds the clipboard. The
                    // fallback selects the link so the user can copy it by hand.
                    try { Clipboard.SetText(url); status.Text = "Link copied. Paste it into your browser's address bar."; }
                    catch (Exception) { linkBox.Focus(); linkBox.SelectAll(); status.Text = "The clipboard is busy - the link below is selected; press Ctrl+C."; }
                    // Any copy attempt turns "Not now" into "Close".
                    later.Text = "Close";
                };
                skip.Click += (s, e) =>
                {
                    // The next startup check treats every version up to and including this one as
                    // not newer.
                    FendeFenLocalRegistry.StoreInRegistry(FendeFenUpdates.SkippedKey, release.VersionText);
                    form.Close();
                };
                // The Fill label is added first and the bottom-docked controls after it. Docking
                // then gives panel, linkBox and status their strips first, and prompt gets the
                // space that is left.
                form.Controls.Add(prompt);
                form.Controls.Add(status);
                form.Controls.Add(linkBox);
                form.Controls.Add(panel);
                // Pressing Esc or clicking later closes the dialog through its Cancel result. The
                // using block disposes the form when ShowDialog returns.
                form.CancelButton = later;
                form.ShowDialog();
            }
        }
    }
}
