/*
 * Builds the Word side pane for AI work on the active document and runs it in a server mode or a
 * local mode. Setting Ribbon starts it: Connect reads or stamps the document's identity, then
 * loads the map, office list, case and any resumed chat, in server mode on a worker through
 * Server, whose results come back on the pane's thread through Ui. Send, Preview, Export and
 * ReadAnswer check Current, redact Word's live text through Redact and Kept, and restore replies
 * against the latest _result. Poll keeps fetching replies, ShowPoll shows them, and Place writes a
 * chosen section into Word.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;

namespace FendeFen
{
    /// <summary>
    /// The "FendeFen Work with AI" side pane. It joins the pane's parts and holds only what they
    /// share: the document's identity, its redaction map, the office list, the case and the chat.
    /// Every server call runs on a worker thread and hands its result back to the pane's thread;
    /// Word and the controls are only touched on the pane's own thread.
    ///
    /// Server mode asks the server's AI; local mode (FendeFenLocalStore.IsLocalMode) exports the
    /// redacted document to a folder and reads the AI's answer back from what the lawyer pastes.
    /// </summary>
    public class ucAskGPT : UserControl
    {
        /// <summary>
        /// Set once through the Ribbon property; each server call captures it in a local before
        /// handing it to a worker.
        /// </summary>
        private FendeFenOdvjetnikRibbon _ribbon;
        /// <summary>
        /// Holds the setup choices (shown by hand, retention, redacting, accepted residue) that
        /// ShowState paints from.
        /// </summary>
        private readonly FendeFenSetupState _setup = new FendeFenSetupState();
        private readonly FendeFenSupportingFiles _files = new FendeFenSupportingFiles();
        /// <summary>
        /// The map of the document named by _uuid; null until Connect loads it, and set back to
        /// null by a reset in Preview.
        /// </summary>
        internal FendeFenRedactionMap _map;
        private FendeFenOfficeVocabulary _vocabulary;
        private FendeFenPluginContract.Status _contract;
        /// <summary>
        /// Entities of the chosen case; Options hands them to the redactor, and Kept looks up the
        /// kind of a new name here.
        /// </summary>
        internal List<KnownEntity> _caseEntities = new List<KnownEntity>();
        private List<FendeFenMcpChat.MatterFieldNote> _caseFields = new List<FendeFenMcpChat.MatterFieldNote>();
        /// <summary>
        /// The last redaction; Restore and ShowPoll rebuild replies against it, so Redact must run
        /// after the document changes and before a reply is restored.
        /// </summary>
        private RedactionResult _result;
        internal string _uuid;
        /// <summary>
        /// _decisionShown holds the signature of the decision on screen, so ShowDecision rebuilds
        /// its buttons only when the signature changes.
        /// </summary>
        private string _root, _matterModel, _matterName, _tokenNote, _decisionShown;
        /// <summary>
        /// 0 means no server chat yet; a Send opens one and keeps its id.
        /// </summary>
        internal int _chatId;
        /// <summary>
        /// _lastId is the highest message id shown, so polls ask only for later messages.
        /// </summary>
        private int _matterId, _lastId;
        /// <summary>
        /// _filling is set while code refills the combo boxes, so their change events start no
        /// search or case change; _polling allows only one poll loop at a time.
        /// </summary>
        private bool _local, _polling, _filling;

        internal readonly Label _summary, _notice, _problem, _promise, _about;
        internal readonly Button _retry, _send, _read, _stop, _insert, _replace;
        internal readonly Panel _problemBar, _sectionPanel;
        internal readonly FlowLayoutPanel _setupPanel, _decisions;
        internal readonly ComboBox _case, _persona, _privacy;
        internal readonly CheckBox _redact, _accept;
        internal readonly FendeFenChatView _chat;
        internal readonly FendeFenWrappingList _sections;
        internal readonly TextBox _input;
        private readonly ToolTip _tips = new ToolTip();

        public ucAskGPT()
        {
            // Every size in the pane follows this one scale factor, which TextSize changes.
            Font = new Font("Segoe UI", 9f * FendeFenPanelScale.Factor);
            _chat = new FendeFenChatView { Dock = DockStyle.Fill,
                EmptyMessage = "Ask about the open document. It is redacted before it leaves this computer." };

            var tools = Row(Btn("Preview...", (s, e) => Preview()), Btn("Setup", (s, e) => { _setup.SetManual(true); ShowState(); }),
                Btn("New chat", (s, e) => NewChat()), _stop = Btn("Stop", (s, e) => Stop()),
                Btn("Copy conversation", (s, e) => { if (_chat.PlainTranscript.Length > 0) Clipboard.SetText(_chat.PlainTranscript); }),
                Btn("A-", (s, e) => TextSize(-1)), Btn("A+", (s, e) => TextSize(1)));
            // Stop is enabled only while a poll loop runs.
            _stop.Enabled = false;
            _summary = new Label { Dock = DockStyle.Top, Height = 22, AutoEllipsis = true, Font = new Font(Font, FontStyle.Bold) };
            _notice = new Label { Dock = DockStyle.Top, Height = 34, Visible = false };
            _problem = new Label { Dock = DockStyle.Fill, ForeColor = Color.DarkRed };
            // Retry resets the server link's offline state, hides the problem bar and runs the
            // whole Connect again.
            _retry = Btn("Retry", (s, e) => { FendeFenServerLink.Retry(); _problemBar.Visible = false; Connect(); });
            _retry.Dock = DockStyle.Right;
            _problemBar = new Panel { Dock = DockStyle.Top, Height = 40, Visible = false };
            _problemBar.Controls.Add(_problem);
            _problemBar.Controls.Add(_retry);

            _case = new ComboBox { Width = 220 };
            // Typing in the case box searches the server, but only after LoadServer has set the
            // matter model, so not in local mode or before a connection.
            _case.TextChanged += (s, e) => { if (!_filling && _matterModel != null) Search(_case.Text); };
            // Picking from the list changes the case; _filling keeps the refills in LoadServer and
            // Search from triggering it.
            _case.SelectedIndexChanged += (s, e) => { if (!_filling) ChooseCase(_case.SelectedItem as McpNamedRecord); };
            _persona = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            _privacy = new ComboBox { Width = 220, DropDownStyle = ComboBoxStyle.DropDownList };
            _privacy.Items.AddRange(McpRetention.All);
            _privacy.SelectedIndexChanged += (s, e) =>
            {
                // A new privacy choice stores its key in the setup and shows its promise text.
                var retention = (McpRetention)_privacy.SelectedItem;
                _setup.SetRetention(retention.Key);
                _promise.Text = retention.Promise;
                ShowState();
            };
            _promise = new Label { AutoSize = true, MaximumSize = new Size(320, 0), ForeColor = SystemColors.GrayText };
            _redact = new CheckBox { Text = "Redact before sending", AutoSize = true, Checked = true };
            _redact.CheckedChanged += (s, e) => { _setup.SetRedacting(_redact.Checked); ShowState(); };
            _accept = new CheckBox { Text = "Accept the residue", AutoSize = true };
            // Only a check reaches the setup here; ShowState then repaints the box from
            // _setup.Accepted.
            _accept.CheckedChanged += (s, e) => { if (_accept.Checked) _setup.AcceptResidue(); ShowState(); };
            _setupPanel = Row(new Label { Text = "Case", Width = 60 }, _case, new Label { Text = "Persona", Width = 60 }, _persona,
                new Label { Text = "Privacy", Width = 60 }, _privacy, _promise, _redact, _accept,
                Btn("Hide setup", (s, e) => { _setup.SetManual(false); ShowState(); }));
            // Flow breaks put each of these controls at the end of its own line in the setup row.
            foreach (Control c in new Control[] { _case, _persona, _privacy, _promise }) _setupPanel.SetFlowBreak(c, true);
            // Selecting Normal runs the privacy handler above, so setup and promise text start in
            // step; _promise was created earlier because the handler writes to it.
            _privacy.SelectedItem = McpRetention.Normal;

            _decisions = Row();
            _decisions.Dock = DockStyle.Bottom;
            _decisions.Visible = false;
            _sections = new FendeFenWrappingList { Dock = DockStyle.Fill };
            _insert = Btn("Insert", (s, e) => PlaceSection(InsertMode.Insert));
            _replace = Btn("Replace selection", (s, e) => PlaceSection(InsertMode.Replace));
            var sectionBar = Row(new Label { Text = "At the cursor:", AutoSize = true }, _insert, _replace);
            sectionBar.Dock = DockStyle.Bottom;
            _sectionPanel = new Panel { Dock = DockStyle.Bottom, Height = 150, Visible = false };
            _sectionPanel.Controls.Add(_sections);
            _sectionPanel.Controls.Add(sectionBar);
            _about = new Label { Dock = DockStyle.Bottom, Height = 20, AutoEllipsis = true };
            _input = new TextBox { Dock = DockStyle.Bottom, Height = 64, Multiline = true, ScrollBars = ScrollBars.Vertical };
            // Entering the input box refreshes the "About the selection" line from Word's current
            // selection.
            _input.Enter += (s, e) => Selection();
            _send = Btn(FendeFenRiskStyle.SafeSendText, (s, e) => Send());
            _read = Btn("Read pasted answer", (s, e) => ReadAnswer());
            // Read pasted answer is shown only after ConnectLocal has run, in local mode.
            _read.Visible = false;
            var sendRow = Row(_send, _read);
            sendRow.Dock = DockStyle.Bottom;

            // Fill first; the edges are claimed by what is added after it, the last added outermost.
            Controls.Add(_chat);
            // Bottom-docked in this order, sendRow ends outermost at the bottom, with input, the
            // about line, sections and decisions stacked above it.
            foreach (Control c in new Control[] { _decisions, _sectionPanel, _about, _input, sendRow }) Controls.Add(c);
            // Top-docked in this order, tools ends at the very top, then the summary, notice,
            // problem bar and setup below it.
            foreach (Control c in new Control[] { _setupPanel, _problemBar, _notice, _summary, tools }) Controls.Add(c);
            ShowState();
        }

        /// <summary>Set by the ribbon once the pane is docked: the connection comes from it.</summary>
        public FendeFenOdvjetnikRibbon Ribbon
        {
            set
            {
                _ribbon = value;
                // The configuration is loaded first, because Connect and every later call read the
                // connection fields from the ribbon.
                _ribbon.LoadConfiguration();
                // A handle is forced so that BeginInvoke in Ui works before the pane is ever
                // shown.
                if (!IsHandleCreated) CreateHandle();
                _chat.Start();
                Connect();
            }
        }

        private static Word.Application App { get { return Globals.ThisAddIn.Application; } }

        private static Button Btn(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        private static FlowLayoutPanel Row(params Control[] controls)
        {
            var row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
            row.Controls.AddRange(controls);
            return row;
        }

        /// <summary>Runs a server call on a worker thread, then its result on the pane's thread.</summary>
        private void Server<T>(Func<T> call, Action<T> then)
        {
            // An exception from call is caught on the worker and handed to ShowProblem in place of
            // then, so then runs only on success.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                T result = default(T);
                Exception error = null;
                try { result = call(); }
                catch (Exception ex) { error = ex; }
                Ui(() => { if (error != null) ShowProblem(error); else then(result); });
            });
        }

        private void Ui(Action work)
        {
            // A pane closed meanwhile has nothing left to show the result in.
            try { if (!IsDisposed) BeginInvoke(work); }
            catch (InvalidOperationException) { }
        }

        private void ShowProblem(Exception error)
        {
            var server = error as FendeFenServerException;
            _problem.Text = error.Message;
            // Retry is offered only for a server exception that reports the server offline; any
            // other error shows the bar without it.
            _retry.Visible = server != null && server.IsOffline;
            _problemBar.Visible = true;
        }

        private void Warn(string text)
        {
            _chat.Append(new ChatTurn { Kind = ChatTurnKind.Warning, Who = "FendeFen", Plain = text });
        }

        /// <summary>The one place the pane paints its state from.</summary>
        private void ShowState()
        {
            _summary.Text = _setup.Summary(_matterName, _tokenNote);
            _setupPanel.Visible = _setup.ShouldShow;
            _accept.Checked = _setup.Accepted;
            FendeFenRiskStyle.ApplySend(_send, _setup.Redacting);
            // In local mode with redaction on, Send becomes an export; "&&" shows a single "&",
            // since a lone "&" marks a mnemonic on a button.
            if (_local && _setup.Redacting) _send.Text = "Redact && Export";
        }

        private void TextSize(int by)
        {
            // Step is a whole-number size step; A- and A+ move it by one and the font is rebuilt
            // from the new factor.
            FendeFenPanelScale.Set(FendeFenPanelScale.Step + by);
            Font = new Font(Font.FontFamily, 9f * FendeFenPanelScale.Factor);
            _chat.Rescale();
        }

        // === The document and its redaction ================================

        /// <summary>Loads the active document's identity, redactions, office list, case and chat.</summary>
        private void Connect()
        {
            // With no document open nothing is loaded and the pane keeps what it held.
            if (App.Documents.Count == 0) { Warn("Open a document first."); return; }
            Word.Document doc = App.ActiveDocument;
            bool stamped;
            // GetOrCreate reads the document's id or writes a new one; the document's name labels
            // the map.
            string uuid = FendeFenDocumentIdentity.GetOrCreate(doc, out stamped), label = doc.Name;
            _uuid = uuid;
            // Supporting files are tied to the document's id, so each document keeps its own.
            _files.BelongTo(uuid);
            _local = FendeFenLocalStore.IsLocalMode(_ribbon._odoo_url, _ribbon._odoo_token);
            if (_local) { ConnectLocal(label); return; }

            // Decisions held while the server was away stay in the same map and are stored by
            // Reconcile once it answers; only another document gets a map of its own.
            FendeFenRedactionMap map = _map != null && _map.DocumentUuid == uuid ? _map : null;
            // The template model is read here on the pane's thread, since Word is touched only on
            // that thread.
            string template = _ribbon.GetCurrentDocumentTemplateModel();
            FendeFenOdvjetnikRibbon r = _ribbon;
            Server(() =>
            {
                string problem = null;
                // A first load for this document goes to the server; a map already held is stored
                // instead, and any problem text is passed to LoadServer.
                if (map == null) map = FendeFenRedactionMap.Load(r, uuid, label, null, 0, out problem);
                else map.Reconcile(out problem);
                return problem;
            }, problem => { _map = map; LoadServer(template, problem); });
        }

        private void LoadServer(string template, string mapProblem)
        {
            FendeFenOdvjetnikRibbon r = _ribbon;
            string uuid = _uuid;
            // The document's matter model: the map's, else the open template's, else the model the
            // Outlook add-in files matters under.
            string model = !string.IsNullOrEmpty(_map.MatterModel) ? _map.MatterModel
                         : !string.IsNullOrEmpty(template) ? template : "project.project";
            // The chat and last id on screen are captured, so the worker can ask only for new
            // messages when it resumes the chat already shown.
            int matterId = _map.MatterId, shownChat = _chatId, shownId = _lastId;
            FendeFenPluginContract.Status contract = null;
            List<McpNamedRecord> personas = null, matters = null;
            var entities = new List<KnownEntity>();
            var fields = new List<FendeFenMcpChat.MatterFieldNote>();
            var vocabulary = new FendeFenOfficeVocabulary(r);
            McpResumedChat resumed = null;
            McpPollResult history = null;
            Server(() =>
            {
                contract = FendeFenMcpChat.Contract(r);
                personas = FendeFenMcpChat.Personas(r);
                bool truncated;
                string problem;
                matters = FendeFenMcpChat.SearchMatters(r, model, "", matterId, out truncated, out problem);
                // Entities and field notes are read only when the map already names a case.
                if (matterId > 0) entities = FendeFenMcpChat.MatterEntities(r, model, matterId, null, fields);
                vocabulary.Reload();
                resumed = FendeFenMcpChat.Resume(r, uuid);
                if (resumed.ChatId != 0)
                    history = FendeFenMcpChat.Poll(r, resumed.ChatId, resumed.ChatId == shownChat ? shownId : 0);
                return true;
            }, _ =>
            {
                _contract = contract;
                _notice.Text = contract.Message ?? "";
                _notice.ForeColor = contract.Warning ? Color.DarkRed : SystemColors.ControlText;
                // The notice line shows only when the contract carries a message, in red when that
                // message is a warning.
                _notice.Visible = _notice.Text.Length > 0;
                _vocabulary = vocabulary;
                _matterModel = model;
                _matterId = matterId;
                _caseEntities = entities;
                _caseFields = fields;
                McpNamedRecord current = matters.FirstOrDefault(m => m.Id == matterId);
                _matterName = current != null ? current.Name : null;
                // While the lists are refilled and reselected, _filling keeps the combo events
                // from searching or changing the case.
                _filling = true;
                Fill(_persona, personas);
                Fill(_case, matters);
                _case.SelectedItem = current;
                if (resumed.ChatId != 0)
                {
                    // A resumed chat also brings back its persona and privacy; the privacy choice
                    // runs its handler and so updates the setup.
                    _persona.SelectedItem = personas.FirstOrDefault(p => p.Id == resumed.PersonaId);
                    _privacy.SelectedItem = McpRetention.FromKey(resumed.PrivacyLevel);
                }
                _filling = false;
                // A chat other than the one shown clears the view and resets _lastId, so ShowPoll
                // accepts the history from its first message.
                if (resumed.ChatId != _chatId) { _chat.Clear(); _lastId = 0; ShowDecision(null); ShowSections(new TextSection[0]); }
                _chatId = resumed.ChatId;
                // Redact runs before ShowPoll so that _result exists to restore the placeholders
                // in the history.
                Redact();
                if (history != null) ShowPoll(history, _chatId);
                if (mapProblem != null) Warn(mapProblem);
                ShowState();
            });
        }

        private void ConnectLocal(string label)
        {
            string problem, mapProblem, vocabularyProblem = null;
            // Root reports its problem instead of throwing; with no root the office list is
            // skipped, and the problem is warned below.
            _root = FendeFenLocalStore.Root(out problem);
            _map = FendeFenRedactionMap.LoadLocal(_root, _uuid, label, out mapProblem);
            _vocabulary = _root == null ? null : FendeFenOfficeVocabulary.Local(_root);
            try { if (_vocabulary != null) _vocabulary.Reload(); }
            catch (Exception ex) { vocabularyProblem = "The office list could not be read - " + ex.Message; }
            // Case, persona and privacy are server choices, so local mode disables them.
            _case.Enabled = _persona.Enabled = _privacy.Enabled = false;
            _read.Visible = true;
            _about.Text = "Paste the AI's answer in the box, then press Read pasted answer.";
            _chat.EmptyMessage = "Local mode - no server. Redact & Export writes the redacted document to a folder "
                + "for your AI chat; paste the AI's answer below to place it in the document.";
            _chat.Clear();
            foreach (string p in new[] { problem, mapProblem, vocabularyProblem }) if (p != null) Warn(p);
            ShowState();
        }

        /// <summary>False, and the pane loads the active document, when that is not the one it holds.</summary>
        private bool Current()
        {
            // True only when the active document carries the id the pane holds and a map is
            // loaded; otherwise the pane reconnects, in server mode on a worker, so the caller
            // stops and the user acts again.
            if (App.Documents.Count > 0 && FendeFenDocumentIdentity.TryGet(App.ActiveDocument) == _uuid) return _map != null;
            Connect();
            return false;
        }

        private static void Fill(ComboBox box, List<McpNamedRecord> records)
        {
            box.Items.Clear();
            box.Items.AddRange(records.ToArray());
        }

        private RedactionOptions Options()
        {
            // A case name taken out of the map in the preview is no longer redacted.
            var removed = new HashSet<string>(_map.RemovedEntries().Select(e => e.Value), StringComparer.OrdinalIgnoreCase);
            // Map entries come first, then case entities whose normalised value was not removed in
            // the preview, compared without regard to case.
            var options = new RedactionOptions
            {
                Known = _map.ToKnownEntities().Concat(_caseEntities.Where(k => !removed.Contains(RedactionLedger.Normalise(k.Value)))).ToList(),
                PlaceholderAssignments = _map.PlaceholderAssignments(),
                AcceptedHere = _map.AcceptedValues(),
                Roles = _map.Roles()
            };
            // Office common words are added only when an office list exists; local mode without a
            // root has none.
            if (_vocabulary != null) options.OfficeCommonWords.UnionWith(_vocabulary.Words);
            return options;
        }

        /// <summary>The active document's text as Word holds it now, redacted with the map's current state.</summary>
        private RedactionResult Redact()
        {
            // Word's live text is normalised the same way as the text Selection reads.
            string text = FendeFenTextNormaliser.Normalise(FendeFenTextNormaliser.FromWordText(App.ActiveDocument.Content.Text ?? ""), null);
            // Kept runs the redaction once, and once more when a case name got a placeholder for
            // the first time.
            _result = Kept(() => FendeFenRedactor.Redact(text, Options()), result => new[] { result });
            // Unredacted, what leaves is the text as it stands; the spans still show what would have gone.
            if (!_setup.Redacting) _result.RedactedText = _result.OriginalText;
            return _result;
        }

        /// <summary>
        /// Runs a redaction; a case name that leaves for the first time goes into the map, in the
        /// order it appears, and the redaction runs again, so the name keeps the ledger's placeholder
        /// in every later send, file and export of the document.
        /// </summary>
        private T Kept<T>(Func<T> redact, Func<T, IEnumerable<RedactionResult>> results)
        {
            T redacted = redact();
            // New names are spans that got a placeholder but whose entity key the map lacks, with
            // duplicates dropped without regard to case, in the order they first appear.
            List<string> fresh = results(redacted).SelectMany(r => r.Spans).Where(s => s.Placeholder != null && !_map.Contains(s.EntityKey))
                .Select(s => s.EntityKey).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (string value in fresh)
                _map.Add(value, _caseEntities.First(k => string.Equals(RedactionLedger.Normalise(k.Value), value, StringComparison.OrdinalIgnoreCase)).Kind, "case", null);
            // The redaction runs again only when something was added, so the new names take their
            // placeholders from the map.
            return fresh.Count > 0 ? redact() : redacted;
        }

        private string Restore(string text)
        {
            List<string> nearMisses;
            // Near misses are dropped here; ShowPoll reports them for the AI's answers.
            return _result.Reconstruct(text, out nearMisses);
        }

        private string Selection()
        {
            Word.Selection selection = App.Documents.Count == 0 ? null : App.Selection;
            // A collapsed selection (Start equal to End) counts as none and gives an empty string.
            string text = selection == null || selection.Start == selection.End ? ""
                : FendeFenTextNormaliser.Normalise(FendeFenTextNormaliser.FromWordText(selection.Text ?? ""), null);
            // In local mode the about line is left alone, since it holds the paste instruction
            // there.
            if (!_local) _about.Text = text.Length > 0 ? "About the selection: " + FendeFenDocumentInsert.DescribeSelection(text) : "";
            return text;
        }

        // === The case ======================================================

        private void Search(string pattern)
        {
            FendeFenOdvjetnikRibbon r = _ribbon;
            string model = _matterModel;
            int current = _matterId;
            Server(() =>
            {
                bool truncated;
                string problem;
                return FendeFenMcpChat.SearchMatters(r, model, pattern, current, out truncated, out problem);
            }, found =>
            {
                // Typing went on meanwhile: a newer search answers for it.
                if (_case.Text != pattern) return;
                _filling = true;
                // _filling keeps the refill from starting another search; the typed text and caret
                // are set back so typing goes on where it was.
                Fill(_case, found);
                _case.Text = pattern;
                _case.SelectionStart = pattern.Length;
                _filling = false;
            });
        }

        private void ChooseCase(McpNamedRecord matter)
        {
            // Null or the case already chosen does nothing, so a refill that reselects the same
            // case loads nothing again.
            if (matter == null || matter.Id == _matterId) return;
            _matterId = matter.Id;
            _matterName = matter.Name;
            // The id and name change at once, so the summary shows the new case before the server
            // answers.
            ShowState();
            FendeFenOdvjetnikRibbon r = _ribbon;
            FendeFenRedactionMap map = _map;
            string model = _matterModel, uuid = _uuid, problem = null;
            var fields = new List<FendeFenMcpChat.MatterFieldNote>();
            Server(() =>
            {
                List<KnownEntity> found = FendeFenMcpChat.MatterEntities(r, model, matter.Id, null, fields);
                // The case is stored with the document's map: what the map holds is stored first,
                // then it is read again with the case, which its next save keeps.
                if (map.Reconcile(out problem)) map = FendeFenRedactionMap.Load(r, uuid, map.DocumentLabel, model, matter.Id, out problem);
                return found;
            }, found =>
            {
                // A later case pick or another document while this ran makes the result stale, so
                // it is dropped.
                if (_matterId != matter.Id || _uuid != uuid) return;
                _map = map;
                if (problem != null) Warn(problem);
                _caseEntities = found;
                _caseFields = fields;
            });
        }

        // === The chat ======================================================

        private void Send()
        {
            // A changed document makes Current reconnect, and this send is dropped.
            if (!Current()) return;
            if (_local) { Export(); return; }
            string question = _input.Text.Trim();
            if (question.Length == 0) return;
            string selection = Selection();
            RedactionResult result = Redact();
            // The residue count is noted from the text about to leave, before anything is sent.
            _setup.NoteRedaction(result.ResidueCount);
            ShowState();
            bool redacting = _setup.Redacting;
            string document = result.RedactedText;
            // The selection leaves with the same placeholders as the document it was taken from.
            if (redacting && selection.Length > 0)
                selection = FendeFenWorkingSet.RedactFiles(result, new[] { selection }, Options())[0].RedactedText;
            string prompt = FendeFenChatPayload.ComposeQuestion(question, selection);
            // The question and document go separately only when the server's contract is at least
            // the plugin's version; otherwise one composed payload is sent.
            bool current = _contract != null && _contract.ServerAtLeast(FendeFenPluginContract.Version);
            var persona = _persona.SelectedItem as McpNamedRecord;
            int personaId = persona != null ? persona.Id : 0, matterId = _matterId, chat = _chatId;
            // With no matter model the chat is opened with an empty model.
            string privacy = ((McpRetention)_privacy.SelectedItem).Key, model = _matterModel ?? "", uuid = _uuid;
            FendeFenOdvjetnikRibbon r = _ribbon;
            FendeFenRedactionMap map = _map;
            string unsaved = null;
            // The input is cleared at once; the question already lives in prompt.
            _input.Clear();
            Server(() =>
            {
                // The placeholders that leave now are the map's from now on, so it is stored first.
                map.Reconcile(out unsaved);
                // The first send opens the chat with the current case, persona and privacy; later
                // sends reuse its id.
                if (chat == 0) chat = FendeFenMcpChat.Open(r, model, matterId, uuid, personaId, null, privacy);
                return current ? FendeFenMcpChat.Send(r, chat, prompt, document, redacting)
                               : FendeFenMcpChat.Send(r, chat, FendeFenChatPayload.Compose(document, prompt, redacting));
            }, refusal =>
            {
                // The id is kept even when the question is refused, so a chat that was just opened
                // is reused next time.
                _chatId = chat;
                if (unsaved != null) Warn(unsaved);
                // A non-null result is the server's refusal text; null means the question was
                // taken and polling starts.
                if (refusal != null) Warn("The server did not take the question: " + refusal);
                else Poll();
            });
        }

        /// <summary>Polls on a worker thread while the run goes on, showing what arrives.</summary>
        private void Poll()
        {
            // Only one loop runs at a time, and only for an open chat.
            if (_polling || _chatId == 0) return;
            _polling = true;
            _stop.Enabled = true;
            FendeFenOdvjetnikRibbon r = _ribbon;
            // after starts at the last id shown and rises with each message, so each request asks
            // only for newer ones.
            int chat = _chatId, after = _lastId;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    McpPollResult poll;
                    do
                    {
                        // Half a second passes before every request, the first one included.
                        Thread.Sleep(500);
                        poll = FendeFenMcpChat.Poll(r, chat, after);
                        foreach (McpChatMessage m in poll.Messages) after = Math.Max(after, m.Id);
                        // The result is copied to its own local because poll is reassigned by the
                        // next pass, possibly before the UI callback runs.
                        McpPollResult shown = poll;
                        Ui(() => ShowPoll(shown, chat));
                    } while (poll.IsRunning && !IsDisposed);
                }
                catch (Exception ex) { Ui(() => ShowProblem(ex)); }
                // _polling is cleared on the pane's thread after the last ShowPoll was queued, so
                // while a loop runs, ShowPoll's own call to Poll returns at once.
                Ui(() => { _polling = false; _stop.Enabled = false; });
            });
        }

        private void ShowPoll(McpPollResult poll, int chat)
        {
            // Results for a chat no longer shown are dropped.
            if (chat != _chatId) return;
            string answerHtml = null;
            foreach (McpChatMessage m in poll.Messages)
            {
                // Messages at or below _lastId are skipped, unless _lastId is 0, when all are new.
                if (m.Id <= _lastId && _lastId > 0) continue;
                _lastId = Math.Max(_lastId, m.Id);
                if (m.Role == "user")
                {
                    // The user's turn shows only the question part of the stored text, with its
                    // placeholders restored.
                    _chat.Append(new ChatTurn { Kind = ChatTurnKind.User, Who = m.Speaker.Length > 0 ? m.Speaker : "You",
                        Plain = Restore(FendeFenChatPayload.QuestionFrom(m.Text)) });
                    continue;
                }
                List<string> nearMisses, nearInHtml;
                var turn = new ChatTurn
                {
                    Kind = ChatTurnKind.Assistant, Who = m.Speaker.Length > 0 ? m.Speaker : "AI",
                    Plain = _result.Reconstruct(m.Text, out nearMisses),
                    Html = _result.ReconstructHtml(m.Html, out nearInHtml)
                };
                _chat.Append(turn);
                if (nearMisses.Count > 0)
                    Warn("Not restored: " + string.Join(", ", nearMisses) + " - the AI changed these placeholders, so they could not be matched to names.");
                // The last assistant answer in this poll wins; plain text is HTML-encoded so Split
                // always gets HTML.
                answerHtml = turn.Html.Length > 0 ? turn.Html : WebUtility.HtmlEncode(turn.Plain);
            }
            // Sections are replaced only when this poll brought an assistant answer.
            if (answerHtml != null) ShowSections(FendeFenHtmlToText.Split(answerHtml));
            _tokenNote = FendeFenSetupState.TokenNote(poll.TokensSpent, poll.TokensNext, poll.TokensWindow);
            ShowDecision(poll.Decision);
            ShowState();
            // A run that goes on keeps being polled; this starts a loop only when none is running,
            // as after the history in LoadServer.
            if (poll.IsRunning) Poll();
        }

        private void Stop()
        {
            FendeFenOdvjetnikRibbon r = _ribbon;
            int chat = _chatId;
            Server(() => { FendeFenMcpChat.Stop(r, chat); return true; }, _ => { });
        }

        private void NewChat()
        {
            FendeFenOdvjetnikRibbon r = _ribbon;
            int chat = _chatId;
            // The pane forgets the chat before the server does, so the next Send opens a new one.
            _chatId = 0;
            _lastId = 0;
            _chat.Clear();
            ShowDecision(null);
            ShowSections(new TextSection[0]);
            Server(() => { FendeFenMcpChat.Forget(r, chat); return true; }, _ => { });
        }

        // === Placing text in the document ==================================

        private void ShowDecision(McpDecision decision)
        {
            string signature = decision == null ? null : decision.Signature;
            // The same signature, or null again, means nothing to redraw, so repeated polls do not
            // rebuild the buttons.
            if (signature == _decisionShown) return;
            _decisionShown = signature;
            _decisions.Controls.Clear();
            _decisions.Visible = decision != null;
            if (decision == null) return;
            _decisions.Controls.Add(new Label { Text = decision.Question, AutoSize = true, MaximumSize = new Size(320, 0) });
            foreach (McpDecisionDraft draft in decision.Drafts)
            {
                // Each button captures its own draft and shows its rationale as a tooltip.
                Button button = Btn(draft.DisplayLabel, (s, e) => Decide(draft));
                _tips.SetToolTip(button, draft.Rationale);
                _decisions.Controls.Add(button);
            }
        }

        private void Decide(McpDecisionDraft draft)
        {
            // The draft is restored and written first; the server hears that the decision was
            // taken only if the write worked.
            if (!Place(Restore(draft.Text), InsertMode.Insert)) return;
            FendeFenOdvjetnikRibbon r = _ribbon;
            int chat = _chatId;
            ShowDecision(null);
            Server(() => { FendeFenMcpChat.DecisionTaken(r, chat); return true; }, _ => { });
        }

        private void ShowSections(IEnumerable<TextSection> sections)
        {
            _sections.Items.Clear();
            foreach (TextSection section in sections) _sections.Items.Add(section);
            _sectionPanel.Visible = _sections.Items.Count > 0;
            if (_sections.Items.Count > 0) _sections.SelectedIndex = 0;
        }

        private void PlaceSection(InsertMode mode)
        {
            int at = _sections.SelectedIndex;
            var section = _sections.SelectedItem as TextSection;
            if (section == null || !Place(section.Text, mode)) return;
            section.Placed = true;
            // The item is assigned back so the list redraws it after Placed changed.
            _sections.Items[at] = section;
        }

        /// <summary>Writes at the cursor; a placeholder still in the text is refused, never written.</summary>
        private bool Place(string text, InsertMode mode)
        {
            string token = FendeFenDocumentInsert.UnresolvedPlaceholder(text), problem;
            // Any unresolved placeholder blocks the write entirely; otherwise Write reports its
            // own problem when it fails.
            if (token != null) problem = token + " could not be matched to a name, so nothing was inserted.";
            else if (FendeFenDocumentInsert.Write(App, text, mode, out problem)) return true;
            Warn("Not inserted: " + problem);
            return false;
        }

        // === Redaction preview, Export for AI and pasting an answer back ===

        private void Preview()
        {
            if (!Current()) return;
            // The form gets Redact itself to rerun after edits, and a callback that redacts
            // supporting files with the document's placeholders through Kept.
            var form = new frmRedactionPreview(Redact(), _map, _vocabulary, Redact, _setup.Redacting, _map.IsPersistent,
                _caseFields, _files, (document, files) => Kept(() => FendeFenWorkingSet.RedactFiles(document, files.Select(f => f.Extracted.Text), Options()), r => r));
            form.ShowDialog(this);
            FendeFenRedactionMap map = _map;
            FendeFenOfficeVocabulary vocabulary = _vocabulary;
            // Map changes made in the preview are saved on a worker, and only a failure is warned.
            if (map.HasUnsavedChanges) Server(() => { string problem; return map.TrySave(out problem) ? null : problem; }, p => { if (p != null) Warn(p); });
            // A changed office list is read again on a worker.
            if (form.VocabularyChanged) Server(() => { vocabulary.Reload(); return true; }, _ => { });
            if (form.ResetRequested)
            {
                string problem;
                FendeFenDocumentIdentity.Restamp(App.ActiveDocument, out problem);
                if (problem != null) Warn("The document could not be given a new identity - " + problem);
                // A fresh identity has no map and no chat yet, so the next question opens one.
                _map = null;
                _chatId = 0;
                Connect();
                return;
            }
            // After the preview the residue is counted again from a fresh redaction.
            _setup.NoteRedaction(Redact().ResidueCount);
            ShowState();
        }

        /// <summary>Local mode's Send: the same plan, warnings and write as the preview's Export for AI.</summary>
        private void Export()
        {
            RedactionResult document = Redact();
            _setup.NoteRedaction(document.ResidueCount);
            ShowState();
            ExportPlan plan = FendeFenExportFlow.Plan(_root, _uuid);
            // With no earlier export to version, the answer is taken as No: a fresh export for a
            // new AI chat.
            DialogResult choice = !plan.CanVersion ? DialogResult.No : MessageBox.Show(this,
                "This document was exported before, to:\r\n" + plan.Last.Folder + "\r\n\r\nYes - a new VERSION " + plan.NextVersion
                + " for the SAME AI chat (the document only).\r\nNo - a fresh export for a NEW AI chat.",
                "Redact & Export", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (choice == DialogResult.Cancel) return;
            bool version = choice == DialogResult.Yes;
            // Only sendable supporting files are redacted, and the count of the others goes to the
            // warnings.
            List<SupportingFile> sent = _files.Sendable();
            List<RedactionResult> attachments = FendeFenWorkingSet.RedactFiles(document, sent.Select(f => f.Extracted.Text), Options());
            List<string> warnings = FendeFenExportFlow.Warnings(plan, version, document, attachments, _setup.Redacting, _files.Files.Count - sent.Count);
            if (warnings.Count > 0 && MessageBox.Show(this, string.Join("\r\n\r\n", warnings) + "\r\n\r\nExport anyway?",
                    "Before exporting", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
            ExportOutcome outcome;
            try { outcome = FendeFenExportFlow.Write(plan, version, document, attachments, _setup.Redacting, DateTime.Now); }
            catch (Exception ex) { Warn("The export could not be written: " + ex.Message); return; }
            // A clipboard failure leaves the written export in place; it is added to the outcome's
            // problem text.
            try { Clipboard.SetText(outcome.Prompt); }
            catch (Exception ex) { outcome.Problem = (outcome.Problem == null ? "" : outcome.Problem + " ") + "The prompt could NOT be put on the clipboard (" + ex.Message + ")."; }
            _chat.Append(new ChatTurn { Kind = ChatTurnKind.Assistant, Who = "FendeFen",
                Plain = (outcome.IsVersion ? "Version " + outcome.Version + " written to " : "Exported to ") + outcome.Folder
                    + ". Upload " + (outcome.IsVersion ? "\"01 Document.txt\" into the SAME AI chat" : "every file in it to a NEW AI chat")
                    + ", paste (Ctrl+V) the prompt now on your clipboard, and paste the AI's answer below."
                    + (outcome.Problem != null ? " " + outcome.Problem : "") });
        }

        private void ReadAnswer()
        {
            if (!Current()) return;
            PastedAnswer answer = FendeFenPasteBack.Parse(_input.Text);
            // The parsed text is put back in the box with line endings that suit it.
            _input.Text = FendeFenLineEndings.ForBox(answer.Text);
            // Redact refreshes _result so Restore matches the placeholders of the document as it
            // is now.
            Redact();
            _chat.Append(new ChatTurn { Kind = ChatTurnKind.Assistant, Who = "Pasted answer", Plain = Restore(answer.Text) });
            foreach (string note in answer.Notes) Warn(note);
            string tag = FendeFenExport.DocumentTag(_uuid);
            // A different document tag only warns; the answer is still shown and can be placed.
            if (answer.DocumentTag.Length > 0 && answer.DocumentTag != tag)
                Warn("This answer is marked for document " + answer.DocumentTag + ", not this one (" + tag + "). Check it belongs here before placing it.");
            // Each option becomes its own section; an answer without options becomes a single
            // section.
            ShowSections(answer.HasOptions
                ? answer.Options.Select(o => new TextSection { Title = o.Title, Text = Restore(o.Text) })
                : new[] { new TextSection { Title = "The answer", Text = Restore(answer.Text) } });
        }
    }
}
