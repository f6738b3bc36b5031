using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace FendeFen
{
    public enum ChatTurnKind
    {
        User,
        Assistant,
        Warning
    }

    /// <summary>
    /// One chat turn. The pane's controller builds these from markdown it has already scrubbed;
    /// the view only decides how to put them on the screen.
    /// </summary>
    public class ChatTurn
    {
        public ChatTurnKind Kind;
        public string Who = "";

        /// <summary>
        /// The turn rendered from its markdown -- tables, headings, code, bullets -- built by the
        /// SERVER, which is the only thing here that knows the case context. The renderer escapes
        /// everything first, so no markup exists to be injected into.
        /// </summary>
        public string Html = "";

        /// <summary>The same content with the markup stripped, for the plain fallback.</summary>
        public string Plain = "";
    }

    /// <summary>
    /// The pane's transcript, as a chat rather than an editbox.
    ///
    /// It renders HTML *we* build out of text we have already escaped, into an engine locked down
    /// so nothing the model writes can run or load. The window around that is fixed and sized in
    /// device pixels (see FendeFenPanelScale), so the pane scales with the rest of the chrome, not
    /// with the pane's own width.
    ///
    /// If WebView2 cannot start on a machine, the view falls back to the RichTextBox it replaced,
    /// which cannot execute anything either -- so the fallback is weaker in presentation only, and
    /// says so.
    /// </summary>
    public class FendeFenChatView : Panel
    {
        private readonly RichTextBox _plain;
        private WebView2 _web;
        private bool _webReady;
        /// <summary>
        /// Counts NavigateToString calls not yet seen by NavigationStarting; each one lets exactly
        /// one navigation through and every other is cancelled.
        /// </summary>
        private int _expectedNavigations;

        private const string Style = @"
*{box-sizing:border-box;}
html,body{margin:0;padding:0;height:100%;overflow:hidden;background:#fff;
  font-family:'Segoe UI',system-ui,sans-serif;font-size:13px;color:#111;}
/* border-box and the body overflow are both load-bearing: content-box made .log 100% PLUS its
   padding, so the body overflowed by exactly the padding and the panel grew a second scrollbar
   beside the transcript's own. */
.log{display:flex;flex-direction:column-reverse;overflow-y:auto;height:100%;padding:10px 12px;}
.row{display:flex;flex-direction:column;margin:6px 0;}
.row.user{align-items:flex-end;}
.row.ai,.row.warn{align-items:flex-start;}
.who{font-size:0.85em;color:#6b7280;margin:0 6px 2px 6px;}
.bubble{max-width:88%;padding:9px 13px;line-height:1.45;word-wrap:break-word;
  overflow-wrap:anywhere;box-shadow:0 1px 1px rgba(0,0,0,.06);}
.user .bubble{background:#d9fdd3;border-radius:16px 16px 4px 16px;}
.ai .bubble{background:#fff;border:1px solid #ececec;border-radius:16px 16px 16px 4px;}
.warn .bubble{background:#fdecea;color:#7a271a;border:1px solid #f5c2bd;border-radius:8px;}
.bubble>*:first-child{margin-top:0;} .bubble>*:last-child{margin-bottom:0;}
.bubble p{margin:.5em 0;}
.bubble h1,.bubble h2,.bubble h3,.bubble h4{margin:.7em 0 .3em;line-height:1.25;}
.bubble h1{font-size:1.30em;} .bubble h2{font-size:1.18em;} .bubble h3{font-size:1.08em;}
.bubble ul,.bubble ol{margin:.4em 0;padding-left:1.3em;}
.bubble li{margin:.2em 0;}
.bubble code{background:#f2f2f2;border-radius:4px;padding:1px 4px;
  font-family:Consolas,ui-monospace,monospace;font-size:0.92em;}
.bubble pre{background:#f6f8fa;border:1px solid #e5e7eb;border-radius:6px;padding:8px 10px;
  overflow-x:auto;} .bubble pre code{background:none;padding:0;}
.bubble blockquote{margin:.5em 0;padding:0 0 0 10px;border-left:3px solid #e5e7eb;color:#4b5563;}
.bubble table{border-collapse:collapse;margin:.5em 0;font-size:0.92em;display:block;overflow-x:auto;}
.bubble th,.bubble td{border:1px solid #e5e7eb;padding:4px 8px;text-align:left;}
.bubble th{background:#f9fafb;}
.bubble a{color:#1d4ed8;text-decoration:underline;}
.bubble img{max-width:100%;}
.empty{margin:auto 0;padding:24px 8px;text-align:center;color:#9aa0a6;line-height:1.6;
  white-space:pre-line;}
";

        /// <summary>
        /// Whether the HTML view has replaced the rich-text one. This is a live answer, not a
        /// startup note.
        /// </summary>
        public bool IsRich
        {
            get { return _web != null && _webReady; }
        }

        /// <summary>
        /// Re-render in place at the current scale: same transcript, new type size, and no turn
        /// re-sent to so much as repaint it.
        /// </summary>
        public void Rescale()
        {
            Render();
        }

        /// <summary>Base type size, in device pixels, so the document scales with the window.</summary>
        private static int BaseFontPx()
        {
            // At a factor of 1.5, 13 * 1.5 = 19.5 rounds to 20 px.
            return (int)Math.Round(13f * FendeFenPanelScale.Factor);
        }

        /// <summary>Why HTML is not in use, for the console. Empty when it is.</summary>
        public string RichUnavailableBecause
        {
            get;
            private set;
        }

        private readonly List<ChatTurn> _turns = new List<ChatTurn>();

        /// <summary>
        /// What an empty transcript shows. It goes through the same path as a turn, so a blank
        /// pane never disagrees with it.
        /// </summary>
        public string EmptyMessage = "";

        public FendeFenChatView()
        {
            _plain = new RichTextBox
            {
                BackColor = SystemColors.Window,
                BorderStyle = BorderStyle.None,
                DetectUrls = false,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 9.75f),
                ReadOnly = true,
            };
            Controls.Add(_plain);

        }

        /// <summary>Start the HTML view. Safe to call repeatedly; does nothing once running.</summary>
        public void Start()
        {
            // A failed start sets _web back to null in FallBack, so calling Start again retries.
            if (_web != null) return;

            try
            {
                _web = new WebView2 { Dock = DockStyle.Fill, Visible = false };
                Controls.Add(_web);

                // A Word add-in cannot write under Program Files, so the environment
                // gets a folder of its own.
                string dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "FendeFen", "WebView2", Process.GetCurrentProcess().ProcessName);
                Directory.CreateDirectory(dataDir);

                CoreWebView2Environment
                    .CreateAsync(null, dataDir, null)
                    .ContinueWith(task =>
                    {
                        // The continuation runs off the UI thread, so both outcomes are marshalled
                        // back before touching controls.
                        if (task.IsFaulted || task.Result == null)
                        {
                            BeginInvokeSafe(() => FallBack(Describe(task.Exception)));
                            return;
                        }
                        BeginInvokeSafe(() => InitialiseWith(task.Result));
                    });
            }
            catch (Exception ex)
            {
                FallBack(Describe(ex));
            }
        }

        private void InitialiseWith(CoreWebView2Environment environment)
        {
            try
            {
                _web.CoreWebView2InitializationCompleted += (s, e) =>
                {
                    if (!e.IsSuccess)
                    {
                        FallBack(Describe(e.InitializationException));
                        return;
                    }
                    // Hardening comes before _webReady, so no document is navigated to until
                    // scripts and requests are already off.
                    Harden();
                    _webReady = true;
                    _web.Visible = true;
                    // The plain view is only hidden, not removed, so FallBack can show it again
                    // with the same turns.
                    _plain.Visible = false;
                    Render();
                };
                // A faulted task is handled here as well as in the completion event, so a failure
                // that throws rather than reporting !IsSuccess still falls back.
                _web.EnsureCoreWebView2Async(environment).ContinueWith(task =>
                {
                    if (task.IsFaulted)
                    {
                        BeginInvokeSafe(() => FallBack(Describe(task.Exception)));
                    }
                });
            }
            catch (Exception ex)
            {
                FallBack(Describe(ex));
            }
        }

        /// <summary>
        /// Everything a document is allowed to do, switched off. This does not decide what the
        /// document says -- the builder does that, with a CSP of its own. It only means that if
        /// something unexpected reaches the engine, the engine has nothing to do with it.
        /// </summary>
        private void Harden()
        {
            CoreWebView2Settings s = _web.CoreWebView2.Settings;
            s.IsScriptEnabled = false;
            s.AreDefaultContextMenusEnabled = false;
            s.AreDevToolsEnabled = false;
            s.AreHostObjectsAllowed = false;
            s.IsWebMessageEnabled = false;
            s.IsZoomControlEnabled = false;
            s.IsStatusBarEnabled = false;
            s.IsBuiltInErrorPageEnabled = false;
            s.AreBrowserAcceleratorKeysEnabled = false;
            s.IsPasswordAutosaveEnabled = false;
            s.IsGeneralAutofillEnabled = false;

            // Nothing is fetchable. Images are data: URIs; a remote URL is BLOCKED here whether
            // or not the server let it through. A bare CoreWebView2 does no resource policing at
            // all; this adds the last seam, not the only one.
            _web.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            _web.CoreWebView2.WebResourceRequested += (s, e) =>
            {
                // A null URI is treated as empty and therefore blocked.
                string uri = e.Request.Uri ?? "";
                if (uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
                    uri.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // A 403 response with an empty body stands in for every request that is neither
                // data: nor about:.
                e.Response = _web.CoreWebView2.Environment.CreateWebResourceResponse(
                    null, 403, "Blocked", "");
            };

            // And no place to navigate to at all. NavigateToString is allowed -- that is how the
            // transcript is drawn -- so anything that is not our own document is cancelled
            // rather than trusted.
            _web.CoreWebView2.NavigationStarting += (s, e) =>
            {
                // The counter stays above zero only until NavigateToString's own navigation
                // starts, so a link clicked afterwards is cancelled.
                if (_expectedNavigations > 0)
                {
                    _expectedNavigations--;
                    return;
                }
                e.Cancel = true;
            };
            // Marking the request handled with no new window given means no popup opens.
            _web.CoreWebView2.NewWindowRequested += (s, e) => e.Handled = true;
        }

        /// <summary>
        /// HTML is not available: record why, and show the RichTextBox instead.
        /// </summary>
        private void FallBack(string reason)
        {
            RichUnavailableBecause = reason;
            // Cleared first so IsRich reports false and the Render below takes the plain path.
            _webReady = false;

            if (_web != null)
            {
                // Without this, a machine that lost the runtime keeps a dead WebView2
                // window on top of the working transcript, and everything drawn into
                // _plain is drawn underneath it, invisible.
                try
                {
                    Controls.Remove(_web);
                    // Dispose can throw on a control that never finished starting; the view still
                    // has to fall back, so the error is dropped.
                    _web.Dispose();
                }
                catch (Exception)
                { }
                _web = null;
            }

            _plain.Visible = true;
            Render();
        }

        private static string Describe(Exception error)
        {
            Exception cause = FendeFenServerLink.Unwrap(error);
            return cause == null ? "the rich view could not start" : cause.Message;
        }

        private void BeginInvokeSafe(Action work)
        {
            try
            {
                // After disposal or before the handle exists there is nothing to post to, so late
                // results from the async start are dropped.
                if (IsDisposed || !IsHandleCreated) return;
                // BeginInvoke can still throw if the handle is destroyed between the check and the
                // call; that case is ignored the same way.
                BeginInvoke(new MethodInvoker(() => work()));
            }
            catch (InvalidOperationException)
            { }
        }

        public void Clear()
        {
            _turns.Clear();
            Render();
        }

        public void Append(ChatTurn turn)
        {
            if (turn == null) return;
            _turns.Add(turn);
            Render();
        }

        /// <summary>The whole exchange as plain text, for "Copy conversation".</summary>
        public string PlainTranscript
        {
            get
            {
                var sb = new StringBuilder();
                foreach (ChatTurn t in _turns)
                {
                    // Each turn becomes name, text and a blank line; null Who or Plain just
                    // produce an empty line.
                    sb.AppendLine(t.Who).AppendLine(t.Plain).AppendLine();
                }
                return sb.ToString();
            }
        }

        private void Render()
        {
            if (IsRich)
            {
                try
                {
                    // Counted before the call, because NavigationStarting can fire before
                    // NavigateToString returns.
                    _expectedNavigations++;
                    _web.CoreWebView2.NavigateToString(BuildDocument());
                }
                catch (Exception ex)
                {
                    // A NavigateToString that throws once would otherwise stay blank for
                    // the whole session while still claiming IsRich. The plain view
                    // was built up front precisely so this has somewhere to go.
                    _expectedNavigations = 0;
                    FallBack(Describe(ex));
                }
            }
            else
            {
                RenderPlain();
            }
        }

        private void RenderPlain()
        {
            _plain.Clear();
            // The empty message shows only with no turns; an empty EmptyMessage leaves the box
            // blank.
            if (_turns.Count == 0 && !string.IsNullOrEmpty(EmptyMessage))
            {
                _plain.SelectionColor = SystemColors.GrayText;
                _plain.AppendText(EmptyMessage + Environment.NewLine);
                return;
            }

            foreach (ChatTurn t in _turns)
            {
                _plain.SelectionColor = ColourFor(t.Kind);
                _plain.SelectionFont = new Font(_plain.Font, FontStyle.Bold);
                _plain.AppendText(t.Who + Environment.NewLine);
                _plain.SelectionFont = new Font(_plain.Font, FontStyle.Regular);
                _plain.AppendText(t.Plain + Environment.NewLine + Environment.NewLine);
            }
            // Moves the caret to the end so the newest turn is scrolled into view.
            _plain.SelectionStart = _plain.TextLength;
            _plain.ScrollToCaret();
        }

        private static Color ColourFor(ChatTurnKind kind)
        {
            switch (kind)
            {
                case ChatTurnKind.User:
                    return Color.FromArgb(40, 40, 40);
                case ChatTurnKind.Warning:
                    return Color.DarkRed;
                default:
                    return Color.FromArgb(0, 70, 140);
            }
        }

        private string BuildDocument()
        {
            var sb = new StringBuilder();
            sb.Append("<!doctype html><html><head><meta charset=\"utf-8\">");
            // Only the stylesheet this file declares may load, and it may run nothing.
            sb.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"")
              .Append("default-src 'none'; style-src 'unsafe-inline'; img-src data:;\">");
            sb.Append("<style>").Append(Style).Append("</style>")
              .Append("<style>html,body{font-size:").Append(BaseFontPx()).Append("px;}</style>")
              .Append("</head><body><div class=\"log\">");

            if (_turns.Count == 0)
            {
                sb.Append("<div class=\"empty\">")
                  .Append(WebUtility.HtmlEncode(EmptyMessage ?? ""))
                  .Append("</div>");
            }

            // Newest is added at the end of the DOM; column-reverse puts it at the bottom,
            // so walking backwards keeps the visual order equal to the logical one, and with
            // it a keyboard reader's tab order.
            for (int i = _turns.Count - 1; i >= 0; i--)
            {
                ChatTurn t = _turns[i];
                string kind = t.Kind == ChatTurnKind.User ? "user"
                            : t.Kind == ChatTurnKind.Warning ? "warn" : "ai";
                // A turn without Html falls back to its escaped plain text, with newlines kept as
                // line breaks.
                string body = !string.IsNullOrEmpty(t.Html)
                    ? t.Html
                    : "<p>" + WebUtility.HtmlEncode(t.Plain ?? "").Replace("\n", "<br>") + "</p>";
                sb.Append("<div class=\"row ").Append(kind).Append("\">")
                  .Append("<div class=\"who\">").Append(WebUtility.HtmlEncode(t.Who ?? "")).Append("</div>")
                  .Append("<div class=\"bubble\">").Append(body).Append("</div></div>");
            }

            sb.Append("</div></body></html>");
            return sb.ToString();
        }
    }
}
