/*
 * Shows what one document and its supporting files will send once redacted, and lets the user
 * change the decisions behind that redaction. The constructor builds every tab and then calls
 * RefreshPreview. RefreshPreview is the one path that re-runs the document redaction through the
 * rebuild callback, redacts the sendable files against that result, and refills the legend and all
 * tabs. Each user action changes the map, the office list or the file set, stores what it can, and
 * then refreshes with rebuild. _result, _sentFiles and _fileResults are the state every tab reads;
 * the last two are paired by index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace FendeFen
{
    /// <summary>
    /// Shows, for one document, EXACTLY what leaves the machine: the coverage map
    /// (what was removed, what is still detected, what only came from the office
    /// vocabulary, what was accepted here) and the payload tab with the redacted text.
    ///
    /// Adding a redaction refuses silent no-ops: a value that is not in the document
    /// itself is still recorded - redaction is applied from the redaction list too -
    /// but the user is told, because "recorded" is not "done".
    /// </summary>
    public class frmRedactionPreview : Form
    {
        private FendeFenSupportingFiles _supporting;
        /// <summary>
        /// Takes the document's result and the files to send, and returns a list of results. The
        /// rest of the form pairs that list with _sentFiles by index, so the result at position i
        /// is read as the redaction of _sentFiles[i].
        /// </summary>
        private Func<RedactionResult, List<SupportingFile>, List<RedactionResult>> _redactSupporting;
        /// <summary>
        /// False when the document goes out unredacted. The value is passed on to the export flow's
        /// Warnings and Write, and it also selects the window title.
        /// </summary>
        private bool _redacting;
        /// <summary>
        /// Holds the files Sendable returned at the last refresh. A file that is in the full set
        /// but not in this list is shown as NOT sent, and it is left out of totals, residue and use
        /// counts.
        /// </summary>
        private List<SupportingFile> _sentFiles = new List<SupportingFile>();
        /// <summary>
        /// Parallel to _sentFiles and replaced together with it in RecomputeFiles. The list is
        /// empty when there is no supporting set or when redacting the files threw.
        /// </summary>
        private List<RedactionResult> _fileResults = new List<RedactionResult>();
        // Why the supporting files could not be redacted, or null: the status line keeps showing it.
        private string _filesProblem;
        private TabPage _filesPage;
        private ListView _filesList;
        private RichTextBox _fileView;
        private TextBox _fileWarnings;
        private Label _filesStatus;
        private ComboBox _ocrLanguage;
        private Button _addFiles;
        private Button _removeFiles;
        /// <summary>
        /// True while AddFiles is reading. It blocks a second add, makes drops show no effect, and
        /// keeps FillFiles from overwriting the read progress on the status line.
        /// </summary>
        private bool _adding;

        private TabControl _tabs;
        private TabPage _residuePage;
        private RichTextBox _coverage;
        private RichTextBox _payload;
        private ListView _residueList;
        private ListView _activeList;
        private ListView _caseList;
        private ListView _officeList;
        private TextBox _officeSearch;
        private TabPage _officePage;
        private Label _legend;

        /// <summary>
        /// Runs first in the constructor, because HasSupporting decides whether the files tab and
        /// the Export for AI button are built at all.
        /// </summary>
        private void InitSupporting(FendeFenSupportingFiles supporting,
            Func<RedactionResult, List<SupportingFile>, List<RedactionResult>> redactSupporting,
            bool redacting)
        {
            _supporting = supporting;
            _redactSupporting = redactSupporting;
            _redacting = redacting;
        }

        /// <summary>
        /// Needs both the file set and the redaction callback. Without either one, files cannot be
        /// added, dropped or exported, and RecomputeFiles produces empty lists.
        /// </summary>
        private bool HasSupporting { get { return _supporting != null && _redactSupporting != null; } }

        /// <summary>
        /// Must run after _result is rebuilt and before anything reads _fileResults, because every
        /// file is redacted against the current _result. If the callback throws, the preview still
        /// goes on: the file results become empty, so totals and residue count the document only.
        /// The reason is kept for the status line and for the export warnings.
        /// </summary>
        private void RecomputeFiles()
        {
            _sentFiles = HasSupporting ? _supporting.Sendable() : new List<SupportingFile>();
            // Cleared on every pass, so a failure stays on screen only until a later refresh
            // redacts the files successfully.
            _filesProblem = null;
            try
            {
                // Every file is redacted against the document's own result, so the
                // same values get one placeholder across the document and its files.
                _fileResults = HasSupporting ? _redactSupporting(_result, _sentFiles) : new List<RedactionResult>();
            }
            catch (Exception ex)
            {
                _fileResults = new List<RedactionResult>();
                _filesProblem = "Supporting files could not be redacted: " + ex.Message;
                // _filesStatus is still null while the files tab has not been built. FillFiles
                // shows _filesProblem again later in the same refresh anyway.
                if (_filesStatus != null) _filesStatus.Text = _filesProblem;
            }
        }

        /// <summary>Residue among SENT files too: what leaves the machine has to count everywhere.</summary>
        private int Total(Func<RedactionResult, int> count)
        {
            // Adds the document's count to the sum over all sent files. For example, 2 residue
            // spans in the document and 1 and 3 in two files give 6. With no file results, the sum
            // over the empty list adds 0.
            return count(_result) + _fileResults.Sum(count);
        }

        /// <summary>
        /// Stops at the shorter of the two lists, so a length mismatch drops the trailing entries
        /// instead of indexing past the end. Each pair carries the file name that the residue tab
        /// shows in its File column.
        /// </summary>
        private IEnumerable<KeyValuePair<string, RedactionResult>> NamedFileResults()
        {
            for (int i = 0; i < _fileResults.Count && i < _sentFiles.Count; i++)
                yield return new KeyValuePair<string, RedactionResult>(_sentFiles[i].Name, _fileResults[i]);
        }

        /// <summary>
        /// Builds the supporting-files tab. The file list sits on the left. The right side shows
        /// the selected file's painted text, its warnings and a redact button. A bottom bar holds
        /// Add, Remove, the OCR language and the status line. Both the list and the page itself
        /// accept dropped files.
        /// </summary>
        private TabPage BuildFilesTab()
        {
            var page = new TabPage("Supporting files");

            var intro = new Label
            {
                Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 6, 6, 4), UseMnemonic = false,
                Text = "Drop PDF, Word, text or image files here, or press Add files. They are redacted with the document's "
                     + "placeholders and go out through Export for AI" + (_map != null && _map.IsLocal ? " and Redact & Export." : "." + Environment.NewLine
                     + "Redact & Send does not include them yet.")
            };

            _filesList = NewListView();
            // Several files can be selected so that Remove acts on all of them. The right pane
            // still shows only the first selected file.
            _filesList.MultiSelect = true;
            _filesList.Columns.Add("File", 190);
            _filesList.Columns.Add("Sent as", 95);
            _filesList.Columns.Add("Pages", 50);
            _filesList.Columns.Add("How it was read", 130);
            _filesList.Columns.Add("Residue", 60);
            _filesList.Columns.Add("Warnings", 70);
            _filesList.AllowDrop = true;
            _filesList.DragEnter += OnFilesDragEnter;
            _filesList.DragDrop += OnFilesDragDrop;
            // Changing the selection only repaints the right pane from the cached results; no
            // redaction runs.
            _filesList.SelectedIndexChanged += (s, e) => ShowSelectedFile();

            // The page itself too: dropping on the empty list below must work as well.
            page.AllowDrop = true;
            page.DragEnter += OnFilesDragEnter;
            page.DragDrop += OnFilesDragDrop;

            // Stays hidden until ShowSelectedFile finds extraction warnings on the selected file.
            // It then shows them in the residue colours.
            _fileWarnings = new TextBox
            {
                Dock = DockStyle.Top, Height = 64, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = ResidueBack, ForeColor = ResidueText, Visible = false
            };
            _fileView = new RichTextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, HideSelection = false,
                Font = new Font("Segoe UI", 10)
            };

            // Enabled only when there is a map, because AddValues writes to it. The handler reads
            // the selection from this file view, so a value can be picked straight out of a
            // supporting file.
            var redactSelected = new Button { Text = "Redact selected text", Dock = DockStyle.Right, Width = 200, Enabled = _map != null };
            redactSelected.Click += (s, e) =>
            {
                string value = (_fileView.SelectedText ?? "").Trim();
                // A selection that is shorter than two characters after trimming is refused with a
                // message, and so is an empty one. For example, a selected " a " trims to "a" and
                // is refused.
                if (value.Length < 2)
                {
                    MessageBox.Show(this, "Select the text to redact first.", "Nothing selected",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Goes into the same map as a selection made on the coverage tab. The rebuild
                // therefore applies it to the document and to the sent files alike.
                AddValues(new[] { value });
            };
            var fileBarPanel = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(4) };
            fileBarPanel.Controls.Add(redactSelected);

            // The order of adding decides docking, because the last control added claims its edge
            // first. The button bar takes the bottom, the warnings box takes the top, and the text
            // view fills the rest.
            var viewArea = new Panel { Dock = DockStyle.Fill };
            viewArea.Controls.Add(_fileView);
            viewArea.Controls.Add(_fileWarnings);
            viewArea.Controls.Add(fileBarPanel);

            // A side-by-side pane, not two tabs: the file and the coverage of it are
            // what this is for, and they are never to be out of sight of each other.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill, Orientation = Orientation.Vertical,
                // Held explicitly, so the file list keeps its width as the window resizes.
                FixedPanel = FixedPanel.Panel1
            };
            // Makes the initial splitter position a one-time setting. After it has been placed,
            // later resizes leave the width to FixedPanel and to the user.
            bool placed = false;
            split.SizeChanged += (s, e) =>
            {
                // Waits until the split is at least 700 wide. The list then gets half the width,
                // capped at 460: an 800-wide split gives 400, and a 1200-wide one gives 460. If
                // setting the distance throws, placed stays false and the next size change tries
                // again.
                if (placed || split.Width < 700) return;
                try { split.SplitterDistance = Math.Min(460, split.Width / 2); placed = true; }
                catch (Exception) { /* width still too small; layout settles first */ }
            };
            split.Panel1.Controls.Add(_filesList);
            split.Panel2.Controls.Add(viewArea);

            // Both buttons are disabled by AddFiles while a read is running, and re-enabled when
            // it ends.
            _addFiles = new Button { Text = "Add files...", Dock = DockStyle.Left, Width = 130 };
            _addFiles.Click += (s, e) => PickFiles();
            _removeFiles = new Button { Text = "Remove", Dock = DockStyle.Left, Width = 100 };
            _removeFiles.Click += (s, e) => RemoveSelectedFiles();

            // A drop-down list, so only the languages that FillOcrLanguages put in can be chosen;
            // free text cannot be typed.
            _ocrLanguage = new ComboBox { Dock = DockStyle.Right, Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
            var ocrLabel = new Label { Text = "OCR language:", Dock = DockStyle.Right, Width = 100, TextAlign = ContentAlignment.MiddleRight };
            // Called after the combo exists and before the status label is created; it needs only
            // the combo and _supporting.
            FillOcrLanguages();
            _filesStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0) };

            var bar = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(4) };
            // The status label is added first, so it fills whatever space the docked controls
            // leave. _addFiles, added last, ends up far left with _removeFiles next to it.
            // _ocrLanguage ends up far right with its label to its left.
            bar.Controls.Add(_filesStatus);
            bar.Controls.Add(ocrLabel);
            bar.Controls.Add(_ocrLanguage);
            bar.Controls.Add(_removeFiles);
            bar.Controls.Add(_addFiles);

            // The bar takes the bottom first and the intro the top, and the split fills the space
            // between them.
            page.Controls.Add(split);
            page.Controls.Add(intro);
            page.Controls.Add(bar);
            // FillFiles returns at once while this is null. It stays null for the whole life of a
            // form built without supporting files.
            _filesPage = page;
            return page;
        }

        /// <summary>
        /// The OCR language of the firm's files. The picker only offers what Windows
        /// actually reads - there is no list to fall badly out of date - and the
        /// choice is remembered for the document.
        /// </summary>
        private void FillOcrLanguages()
        {
            try
            {
                // The picker lists only the languages the OCR helper reports. If that call throws,
                // nothing is listed and the combo is disabled in the catch.
                var languages = FendeFenOcr.AvailableLanguages();
                foreach (string tag in languages) _ocrLanguage.Items.Add(tag);
                // The language already stored on the file set comes first. Without one, the
                // default engine's language is used, and if no engine is created, the first
                // available language.
                string chosen = _supporting != null ? _supporting.OcrLanguage : null;
                if (string.IsNullOrEmpty(chosen))
                {
                    var engine = FendeFenOcr.CreateEngine(null);
                    chosen = engine != null ? engine.RecognizerLanguage.LanguageTag : languages.FirstOrDefault();
                }
                // If the chosen language is not in the list, nothing is selected. The store below
                // then records null.
                if (chosen != null && _ocrLanguage.Items.Contains(chosen)) _ocrLanguage.SelectedItem = chosen;
                // The handler is attached only after the initial selection, so setting
                // SelectedItem above does not fire it. The next line then writes the starting
                // choice itself.
                _ocrLanguage.SelectedIndexChanged += (s, e) =>
                {
                    if (_supporting != null) _supporting.OcrLanguage = _ocrLanguage.SelectedItem as string;
                };
                if (_supporting != null) _supporting.OcrLanguage = _ocrLanguage.SelectedItem as string;
                new ToolTip().SetToolTip(_ocrLanguage,
                    "Used for scans and images added from now on. To re-read a file in another language, "
                    + "remove it and add it again.");
            }
            catch (Exception)
            {
                // No engine at all: leave the combo disabled rather than lie. A file
                // that then needs OCR will be flagged as one, not read as empty.
                _ocrLanguage.Enabled = false;
            }
        }

        /// <summary>
        /// Rebuilds the list from the full file set, not only the sent files, so unsent files stay
        /// visible. Each row finds its sent position and result by looking the file up in
        /// _sentFiles. It also refreshes the tab title and, unless a read is running, the status
        /// summary.
        /// </summary>
        private void FillFiles()
        {
            if (_filesPage == null) return;
            // Uses the same rule as the residue tab, unanswered residue only, summed over every
            // file that has a result.
            int inFiles = _fileResults.Sum(r => UnansweredIn(r));
            // The tab title counts every file in the set, sent or not. With none, it drops the
            // number.
            _filesPage.Text = _supporting == null || _supporting.Files.Count == 0
                ? "Supporting files"
                : string.Format("Supporting files ({0})", _supporting.Files.Count);

            // The selection is remembered by file path, which each row keeps in its Tag, so it
            // survives the clear and refill below.
            var selected = new HashSet<string>(_filesList.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag));
            _filesList.BeginUpdate();
            _filesList.Items.Clear();
            if (_supporting != null)
            {
                for (int i = 0; i < _supporting.Files.Count; i++)
                {
                    SupportingFile file = _supporting.Files[i];
                    // -1 means the file is listed but not sent. The attachment number is 1-based,
                    // so the first sent file reads "Attachment 1".
                    int sentIndex = _sentFiles.IndexOf(file);
                    // The bounds check covers a failed file redaction, where _fileResults is empty
                    // while _sentFiles is not. The residue cell is then left blank.
                    RedactionResult r = sentIndex >= 0 && sentIndex < _fileResults.Count ? _fileResults[sentIndex] : null;
                    ExtractedText x = file.Extracted;
                    var item = new ListViewItem(new[]
                    {
                        file.Name,
                        sentIndex >= 0 ? "Attachment " + (sentIndex + 1) : "NOT sent",
                        x.Pages > 0 ? x.Pages.ToString() : "",
                        HowRead(x),
                        r != null ? UnansweredIn(r).ToString() : "",
                        x.Warnings.Count == 0 ? "" : x.Warnings.Count.ToString()
                    }) { Tag = file.Path };
                    // Unsent files and files with warnings get the amber residue colours, so both
                    // stand out as needing a look.
                    if (sentIndex < 0 || x.Warnings.Count > 0) { item.BackColor = ResidueBack; item.ForeColor = ResidueText; }
                    if (selected.Contains(file.Path)) item.Selected = true;
                    _filesList.Items.Add(item);
                }
            }
            _filesList.EndUpdate();
            // While AddFiles is running, the status line shows read progress, and this summary
            // must not overwrite it, nor a redaction that failed.
            if (!_adding)
                _filesStatus.Text = _filesProblem ?? (_supporting == null || _supporting.Files.Count == 0
                    ? "No supporting files."
                    : string.Format("{0} file(s), {1} will be sent, {2} unanswered residue in them.",
                        _supporting.Files.Count, _sentFiles.Count, inFiles));
            // Brings the right pane in line with the refreshed results, or clears it if the
            // selected file was removed.
            ShowSelectedFile();
        }

        /// <summary>
        /// Checks these cases in order: could not be read, needs OCR, every page read by OCR, some
        /// pages read by OCR, a text layer, and otherwise read directly. With 3 page texts all read
        /// by OCR, it returns "OCR (" plus the language. With 1 of 3, it returns "text + OCR on 1
        /// page(s)".
        /// </summary>
        private static string HowRead(ExtractedText x)
        {
            if (x.Status == TextSourceStatus.Unsupported) return "could not be read";
            if (x.Status == TextSourceStatus.NeedsOcr) return "no text found";
            if (x.PagesReadByOcr.Count > 0 && x.PagesReadByOcr.Count == x.PageTexts.Count)
                return "OCR (" + x.OcrLanguage + ")";
            if (x.PagesReadByOcr.Count > 0) return "text + OCR on " + x.PagesReadByOcr.Count + " page(s)";
            return x.PageTexts.Count > 0 ? "text layer" : "read directly";
        }

        /// <summary>
        /// Counts residue that nobody has answered for: residue spans that are neither office
        /// vocabulary nor accepted in this document. Replaced spans never count. FillResidue and
        /// WarnIfStillFlagged use this same test.
        /// </summary>
        private static int UnansweredIn(RedactionResult result)
        {
            return result.Spans.Count(s => s.Kind == RedactionSpanKind.Residue && !s.OfficeVocabulary && !s.AcceptedHere);
        }

        /// <summary>
        /// Uses only the first selected row. Its path is looked up again in the current file set,
        /// so a file removed since the last fill yields null.
        /// </summary>
        private SupportingFile SelectedFile()
        {
            if (_supporting == null || _filesList.SelectedItems.Count == 0) return null;
            string path = (string)_filesList.SelectedItems[0].Tag;
            return _supporting.Files.FirstOrDefault(f => f.Path == path);
        }

        private void ShowSelectedFile()
        {
            SupportingFile file = SelectedFile();
            // PaintSpans with a null result clears the box, so a cleared selection leaves no old file
            // text on screen.
            if (file == null) { _fileWarnings.Visible = false; PaintSpans(_fileView, null); return; }

            // The warnings box appears only for a file that has warnings, one warning per line.
            _fileWarnings.Visible = file.Extracted.Warnings.Count > 0;
            _fileWarnings.Text = string.Join(Environment.NewLine, file.Extracted.Warnings);

            // Only a sent file that has a result is painted. An unsent file, or a sent one whose
            // redaction failed, shows the notice instead.
            int sentIndex = _sentFiles.IndexOf(file);
            if (sentIndex >= 0 && sentIndex < _fileResults.Count)
                PaintSpans(_fileView, _fileResults[sentIndex]);
            else
            {
                PaintSpans(_fileView, null);
                // This is set after PaintSpans because it has just cleared the box. In this case it
                // shows a notice instead of the file's text.
                _fileView.Text = "Nothing from this file will be sent.";
            }
        }

        /// <summary>
        /// Accepts only file drops, and only while no add is running and a file set exists.
        /// Otherwise the cursor shows that dropping does nothing.
        /// </summary>
        private void OnFilesDragEnter(object sender, DragEventArgs e)
        {
            e.Effect = !_adding && HasSupporting && e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
        }

        private void OnFilesDragDrop(object sender, DragEventArgs e)
        {
            // Data that does not come as a path array is ignored. A dropped folder reaches
            // AddFiles and is counted there as skipped if the add returns null.
            var paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths != null) AddFiles(paths);
        }

        /// <summary>
        /// Any file can still be picked through "All files". The list then shows how it was read,
        /// or that it could not be read.
        /// </summary>
        private void PickFiles()
        {
            using (var dialog = new OpenFileDialog
            {
                Multiselect = true,
                Title = "Add supporting files",
                Filter = "Supported files|*.pdf;*.docx;*.doc;*.rtf;*.odt;*.txt;*.md;*.csv;"
                       + "*.jpg;*.jpeg;*.png;*.tif;*.tiff;*.bmp;*.gif|All files|*.*"
            })
            {
                if (dialog.ShowDialog(this) == DialogResult.OK) AddFiles(dialog.FileNames);
            }
        }

        /// <summary>
        /// Reads the files one at a time through the file set's asynchronous add, updating the
        /// status line before each one, then refreshes once at the end. The paths are copied to a
        /// list first so they are enumerated only once. An add that returns null counts as skipped.
        /// </summary>
        private async void AddFiles(IEnumerable<string> paths)
        {
            // Returns at once while another add is running, so two adds never interleave their
            // reads or their status text.
            if (!HasSupporting || _adding) return;
            var list = paths.ToList();
            _adding = true;
            _addFiles.Enabled = _removeFiles.Enabled = false;
            Cursor = Cursors.WaitCursor;
            int skipped = 0;
            try
            {
                for (int i = 0; i < list.Count; i++)
                {
                    _filesStatus.Text = string.Format("Reading {0} of {1}: {2}", i + 1, list.Count, Path.GetFileName(list[i]));
                    var added = await _supporting.AddAsync(list[i]);
                    // The form may have closed during the await, leaving its controls disposed.
                    // The method then leaves without touching them, and the finally block skips
                    // restoring them.
                    if (IsDisposed) return;
                    if (added == null) skipped++;
                }
            }
            finally
            {
                // _adding must be false before RefreshPreview, because FillFiles writes its
                // summary only when no add is running.
                if (!IsDisposed) { _adding = false; _addFiles.Enabled = _removeFiles.Enabled = true; Cursor = Cursors.Default; }
            }
            // rebuild: true re-runs the document redaction too, so the new files are redacted
            // against the current map and result.
            RefreshPreview(rebuild: true);
            // Appended after the refresh, because the refresh writes the summary this hint is
            // attached to. For example, 2 skipped adds "(2 skipped: already added, or a folder.)".
            if (skipped > 0) _filesStatus.Text += string.Format(" ({0} skipped: already added, or a folder.)", skipped);
        }

        private void RemoveSelectedFiles()
        {
            if (_supporting == null) return;
            // The paths come from the rows' Tags. The matching files are copied to a list before
            // any is removed, so the file set is never changed while it is being enumerated.
            var paths = _filesList.SelectedItems.Cast<ListViewItem>().Select(i => (string)i.Tag).ToList();
            if (paths.Count == 0) return;
            foreach (SupportingFile file in _supporting.Files.Where(f => paths.Contains(f.Path)).ToList())
                _supporting.Remove(file);
            // Rebuilds after removal so that attachment numbers, totals and residue no longer
            // include the removed files.
            RefreshPreview(rebuild: true);
        }

        /// <summary>
        /// Writes the redacted document and the files that will be sent to a folder
        /// under the local store, ready to upload to an AI chat.
        /// </summary>
        private void ExportForAi()
        {
            // Root returns a folder, or null with a reason. A reason that comes with a folder is
            // still shown in the final message.
            string root = FendeFenLocalStore.Root(out string problem);
            if (root == null)
            {
                MessageBox.Show(this, problem, "Nowhere to export", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // A document without a map is planned with a null id.
            var plan = FendeFenExportFlow.Plan(root, _map != null ? _map.DocumentUuid : null);
            bool version = false;
            // The user is asked only when the plan allows a version. Yes gives a version for the
            // same chat with the document only, No gives a fresh export, and Cancel stops. When no
            // version is possible, the export is always fresh.
            if (plan.CanVersion)
            {
                DialogResult choice = MessageBox.Show(this,
                    "This document was exported before, to:" + NL + plan.Last.Folder + NL + NL
                    + "Yes - a new VERSION " + plan.NextVersion + " for the SAME AI chat (the document only)." + NL
                    + "No - a fresh export for a NEW AI chat (the document and its supporting files).",
                    "Export for AI", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                if (choice == DialogResult.Cancel) return;
                version = choice == DialogResult.Yes;
            }

            // The number of files in the set that are not sendable. For example, 5 files with 3
            // sendable give 2. It is passed to Warnings as the unsent count.
            int unsent = _supporting == null ? 0 : _supporting.Files.Count - _sentFiles.Count;
            var warnings = FendeFenExportFlow.Warnings(plan, version, _result, _fileResults, _redacting, unsent);
            // A failed file redaction matters only for a fresh export, because a version carries
            // the document alone.
            if (_filesProblem != null && !version) warnings.Add(_filesProblem + " The supporting files are NOT included.");
            // Any warning needs an explicit OK. Cancel or closing the box abandons the export
            // before anything is written.
            if (warnings.Count > 0 && MessageBox.Show(this, string.Join(NL + NL, warnings) + NL + NL + "Export anyway?",
                    "Before exporting", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

            ExportOutcome outcome;
            // A write that throws ends the export with a message. There is then no clipboard
            // prompt and no folder to open.
            try { outcome = FendeFenExportFlow.Write(plan, version, _result, _fileResults, _redacting, DateTime.Now); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The export could not be written: " + ex.Message, "Export failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // The prompt goes on the clipboard, ready to paste onto the uploaded document.
            try { Clipboard.SetText(outcome.Prompt); }
            catch (Exception ex) { outcome.Problem = (outcome.Problem == null ? "" : outcome.Problem + NL + NL) + "The prompt could NOT be put on the clipboard (" + ex.Message + ")."; }

            // The steps differ by kind of export: a version asks for the single document file in
            // the same chat, and a fresh export asks for every file in a new chat. In both cases
            // the prompt is expected on the clipboard.
            string how = outcome.IsVersion
                ? "1. Upload \"01 Document.txt\" from that folder into the SAME AI chat." + NL
                  + "2. Paste (Ctrl+V) the prompt that is now on your clipboard, then ask your next question."
                : "1. Upload every file in that folder to a NEW AI chat." + NL
                  + "2. Paste (Ctrl+V) the short prompt that is now on your clipboard, then ask your question.";

            // The message lists the folder and the steps, then the store's own note if Root gave
            // one, then any outcome problem. That includes a clipboard failure, which was appended
            // to the problem text when SetText threw.
            DialogResult open = MessageBox.Show(this,
                (outcome.IsVersion ? "Version " + outcome.Version + " written to:" : "Exported to:") + NL + outcome.Folder + NL + NL + how
                + (problem != null ? NL + NL + problem : "")
                + (outcome.Problem != null ? NL + NL + outcome.Problem : "") + NL + NL
                + "Open the folder now?",
                "Exported for AI", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (open != DialogResult.Yes) return;

            OpenFolder(outcome.Folder);
        }

        /// <summary>
        /// Falls back to showing the path when the export flow reports that it could not open the
        /// folder.
        /// </summary>
        private void OpenFolder(string folder)
        {
            if (FendeFenExportFlow.OpenFolder(folder)) return;
            MessageBox.Show(this, "Word was not allowed to open the folder. It is here:" + NL + NL + folder,
                "Open the folder", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        /// <summary>
        /// Null for a document with no stored identity. Every map-changing button is disabled in
        /// that case, which is why several handlers call _map without checking it.
        /// </summary>
        private readonly FendeFenRedactionMap _map;
        private readonly FendeFenOfficeVocabulary _vocabulary;
        /// <summary>
        /// Re-runs the redaction and returns a fresh result. When the callback is missing or
        /// returns null, RefreshPreview keeps the current result.
        /// </summary>
        private readonly Func<RedactionResult> _rebuild;
        /// <summary>
        /// The case fields the redactor was handed, each with a status. They are shown on the Case
        /// data tab only and do not feed the totals.
        /// </summary>
        private readonly List<FendeFenMcpChat.MatterFieldNote> _caseFields;
        private RedactionResult _result;
        /// <summary>
        /// Set after the first failed save, so the storage warning appears once per form rather
        /// than after every decision.
        /// </summary>
        private bool _storageWarned;

        /// <summary>
        /// These three flags are public with private setters. MapChanged and VocabularyChanged are
        /// set by the actions below. ResetRequested is set only when the user confirms a reset,
        /// just before the form closes.
        /// </summary>
        public bool MapChanged { get; private set; }
        public bool VocabularyChanged { get; private set; }
        public bool ResetRequested { get; private set; }

        /// <summary>
        /// Optional parameters let the form open with or without a rebuild, case fields and
        /// supporting files. Missing supporting files remove the files tab and the Export for AI
        /// button. A missing case list shows the "Nothing to show" row.
        /// </summary>
        public frmRedactionPreview(RedactionResult result, FendeFenRedactionMap map,
            FendeFenOfficeVocabulary vocabulary, Func<RedactionResult> rebuild = null, bool redacting = true,
            bool canReset = true, List<FendeFenMcpChat.MatterFieldNote> caseFields = null,
            FendeFenSupportingFiles supporting = null,
            Func<RedactionResult, List<SupportingFile>, List<RedactionResult>> redactSupporting = null)
        {
            InitSupporting(supporting, redactSupporting, redacting);
            _result = result;
            _map = map;
            _vocabulary = vocabulary;
            _rebuild = rebuild;
            // A null case list becomes an empty one, so FillCase can always count it.
            _caseFields = caseFields ?? new List<FendeFenMcpChat.MatterFieldNote>();
            Text = redacting ? "Redaction preview - what leaves this machine"
                             : "NOT REDACTED - what leaves this machine";
            Icon = FendeFenIcon.Load();
            Width = 1040; Height = 780;
            StartPosition = FormStartPosition.CenterScreen;

            _legend = new Label { Dock = DockStyle.Top, Height = 54, Padding = new Padding(10, 8, 10, 8) };

            // The residue, case and office pages are kept in fields because their titles carry
            // counts that the refresh updates.
            _tabs = new TabControl { Dock = DockStyle.Fill };
            _tabs.TabPages.Add(BuildCoverageTab());
            _residuePage = BuildResidueTab();
            _tabs.TabPages.Add(_residuePage);
            // Only when there is something to redact everything else against: a
            // document opened with no identity has no AI chat, so there are no
            // supporting files to give one.
            if (HasSupporting) _tabs.TabPages.Add(BuildFilesTab());
            _tabs.TabPages.Add(BuildActiveTab());
            _casePage = BuildCaseTab();
            _tabs.TabPages.Add(_casePage);
            _officePage = BuildOfficeTab();
            _tabs.TabPages.Add(_officePage);
            _tabs.TabPages.Add(BuildPayloadTab());

            var close = new Button { Text = "Close", Dock = DockStyle.Right, Width = 110 };
            close.Click += (s, e) => Close();
            // Disabled when the caller says there is nothing to reset, with a tooltip saying why.
            var reset = new Button { Text = "Reset Document Redactions", Dock = DockStyle.Left, Width = 230, Enabled = canReset };
            reset.Click += (s, e) => RequestReset();
            if (!canReset)
                new ToolTip().SetToolTip(reset,
                    "This document has no stored identity to reset - it is read-only, protected, "
                    + "or has never been redacted.");
            // Close is added first, so it sits rightmost and Export for AI sits to its left. Reset
            // is docked left.
            var bar = new Panel { Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(8) };
            bar.Controls.Add(close);
            if (HasSupporting)
            {
                // One place to go from "is everything sanitized?" to a folder the
                // user can upload from - not two the user has to know separately.
                var exportForAi = new Button { Text = "Export for AI...", Dock = DockStyle.Right, Width = 150 };
                exportForAi.Click += (s, e) => ExportForAi();
                bar.Controls.Add(exportForAi);
            }
            bar.Controls.Add(reset);

            // The tabs are added first, then the bar, then the legend. Because the last control
            // added docks first, the legend takes the top and the bar the bottom before the tabs
            // fill the rest. The red banner added below for an unredacted document therefore sits
            // above the legend.
            Controls.Add(_tabs);
            Controls.Add(bar);
            Controls.Add(_legend);

            if (!redacting)
            {
                Controls.Add(new Label
                {
                    Dock = DockStyle.Top, Height = 46, Padding = new Padding(10, 10, 10, 8),
                    BackColor = Color.FromArgb(253, 236, 234), ForeColor = Color.FromArgb(122, 39, 26),
                    Font = new Font(Font, FontStyle.Bold),
                    Text = "Redaction is OFF for this document. Everything below is sent exactly as it appears - "
                         + "the highlights show what WOULD have been replaced."
                });
            }

            // The first fill uses the result passed in, without rebuilding.
            RefreshPreview();
        }

        /// <summary>
        /// Every action ends here. The order matters: an optional rebuild replaces _result,
        /// RecomputeFiles redacts the files against it, and only then are the legend, counts and
        /// tabs filled, since they read both. FillFiles comes last because it also repaints the
        /// selected file.
        /// </summary>
        private void RefreshPreview(bool rebuild = false)
        {
            if (rebuild && _rebuild != null)
            {
                RedactionResult rebuilt = _rebuild();
                if (rebuilt != null) _result = rebuilt;
            }

            RecomputeFiles();
            // Each count covers the document and every sent file. For example, 10 replaced in the
            // document and 4 in one file show as 14 replaced.
            _legend.Text = string.Format(
                "{0} replaced (green) · {1} detected but NOT replaced (amber) · {2} office vocabulary (grey) · {3} accepted here (grey)"
                + Environment.NewLine
                + "Amber is what still leaves the machine AND nobody has answered for. Redact it, or mark it OK in this document.",
                Total(r => r.ReplacedCount), Total(r => r.ResidueCount), Total(r => r.OfficeVocabularyCount), Total(r => r.AcceptedCount));
            _residuePage.Text = string.Format("Residue ({0})", Total(r => r.ResidueCount));

            PaintCoverage();
            // The payload box holds the document's redacted text only; supporting files are not
            // part of it.
            _payload.Text = _result.RedactedText;
            FillResidue();
            FillActive();
            FillCase();
            FillOffice();
            FillFiles();
        }

        private static readonly string NL = Environment.NewLine;
        private static readonly Color ReplacedBack = Color.FromArgb(198, 239, 206);
        private static readonly Color ResidueBack = Color.FromArgb(255, 235, 156);
        private static readonly Color ResidueText = Color.FromArgb(90, 65, 0);
        private static readonly Color OfficeBack = Color.FromArgb(232, 232, 232);
        /// <summary>
        /// Word separators include the no-break space, so words joined by one still split apart.
        /// </summary>
        private static readonly char[] Whitespace = { ' ', '\t', '\r', '\n', '\u00A0' };
        /// <summary>
        /// Stripped only from the ends of a word, so "word," and "(word)" both become "word", while
        /// punctuation inside a word is kept.
        /// </summary>
        private static readonly char[] EdgePunctuation = { '.', ',', ':', ';', '(', ')', '[', ']', '"', '\'', '„', '“', '”', '–', '—', '-', '/', '!', '?' };
        private void PaintCoverage()
        {
            PaintSpans(_coverage, _result);
        }

        /// <summary>
        /// Repaints a box from a result: the original text first, then each span coloured by kind.
        /// The caret position is kept across the repaint and clamped to the new length. A null
        /// result leaves the box empty.
        /// </summary>
        private static void PaintSpans(RichTextBox box, RedactionResult result)
        {
            int caret = box.SelectionStart;
            box.SuspendLayout();
            box.Clear();
            if (result == null) { box.ResumeLayout(); return; }
            box.Text = result.OriginalText;
            foreach (RedactionSpan span in result.Spans)
            {
                // Spans that fall outside the text are skipped instead of making Select throw. A
                // span ending exactly at the end of the text is still painted.
                if (span.Start < 0 || span.End > box.TextLength) continue;
                box.Select(span.Start, span.Length);
                // A replaced span is green whatever its flags. Any other span is grey when it is
                // office vocabulary or accepted here, and amber bold otherwise, which matches the
                // UnansweredIn rule.
                if (span.Kind == RedactionSpanKind.Replaced)
                {
                    box.SelectionBackColor = ReplacedBack;
                }
                else if (span.OfficeVocabulary || span.AcceptedHere)
                {
                    box.SelectionBackColor = OfficeBack;
                    box.SelectionColor = Color.Gray;
                }
                else
                {
                    box.SelectionBackColor = ResidueBack;
                    box.SelectionColor = ResidueText;
                    box.SelectionFont = new Font(box.Font, FontStyle.Bold);
                }
            }
            box.Select(Math.Min(caret, box.TextLength), 0);
            box.ResumeLayout();
        }

        // === Coverage map ==================================================

        private TabPage BuildCoverageTab()
        {
            var page = new TabPage("Coverage map");
            _coverage = new RichTextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false, HideSelection = false,
                Font = new Font("Segoe UI", 10)
            };
            // Enabled only with a map. It uses the same two-character minimum and the same
            // AddValues path as the file view's button.
            var add = new Button { Text = "Redact selected text", Dock = DockStyle.Right, Width = 230, Enabled = _map != null };
            add.Click += (s, e) =>
            {
                string value = (_coverage.SelectedText ?? "").Trim();
                if (value.Length < 2)
                {
                    MessageBox.Show(this, "Select the text to redact first.", "Nothing selected",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                AddValues(new[] { value });
            };
            var actions = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(4) };
            actions.Controls.Add(add);
            page.Controls.Add(_coverage);
            page.Controls.Add(actions);
            return page;
        }

        // === Residue: what still leaves the machine ========================

        private TabPage BuildResidueTab()
        {
            var page = new TabPage("Residue");
            _residueList = NewListView();
            _residueList.Columns.Add("Text", 420);
            _residueList.Columns.Add("Why it was flagged", 220);
            _residueList.Columns.Add("Position", 90);
            _residueList.Columns.Add("File", 200);

            // Single-character rows are dropped and exact duplicates merged here; AddValues then
            // also merges values that differ only in case. The summary row never gets this far,
            // because SelectedResidueText skips rows that have a Tag.
            var redactSel = new Button { Text = "Redact selection", Dock = DockStyle.Right, Width = 210, Enabled = _map != null };
            redactSel.Click += (s, e) =>
            {
                var values = SelectedResidueText().Where(t => t.Length > 1).Distinct().ToList();
                if (values.Count == 0)
                {
                    MessageBox.Show(this, "Select one or more rows first.", "Nothing selected",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                AddValues(values);
            };
            // Accepting needs a map to hold the decision, and learning needs the office
            // vocabulary. Each button is disabled, with a tooltip, when its store is missing.
            var accept = new Button { Text = "OK in this document", Dock = DockStyle.Right, Width = 190, Enabled = _map != null };
            accept.Click += (s, e) => AcceptSelected();
            if (_map == null)
                new ToolTip().SetToolTip(accept,
                    "This document has no stored identity, so a decision about it cannot be kept.");
            var office = new Button { Text = "Don't Redact and remember", Dock = DockStyle.Right, Width = 230, Enabled = _vocabulary != null };
            office.Click += (s, e) => LearnAsOrdinary();
            if (_vocabulary == null)
                new ToolTip().SetToolTip(office,
                    "The office list is on the FendeFen server, which is not reachable right now.");

            var actions = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(4) };
            // In docking order, Redact selection sits rightmost, then the office button, then
            // accept.
            actions.Controls.Add(redactSel);
            actions.Controls.Add(office);
            actions.Controls.Add(accept);
            page.Controls.Add(_residueList);
            page.Controls.Add(actions);
            return page;
        }

        // === Redaction list (the shared, private map) ======================

        private TabPage BuildActiveTab()
        {
            var page = new TabPage("Redactions");
            // Each row's Tag holds its placeholder. FillActive leaves it null for advisory and
            // accepted rows, and SetRoleOnSelection relies on that to skip them.
            _activeList = NewListView();
            _activeList.Columns.Add("Value", 300);
            _activeList.Columns.Add("Placeholder", 110);
            _activeList.Columns.Add("Role (sent to AI)", 150);
            _activeList.Columns.Add("Used here", 80);
            _activeList.Columns.Add("Kind", 110);
            _activeList.Columns.Add("Added by", 120);
            _activeList.Columns.Add("Source", 100);

            var remove = new Button { Text = "Remove selected", Dock = DockStyle.Right, Width = 170, Enabled = _map != null };
            remove.Click += (s, e) =>
            {
                // Rows are identified by their displayed text, which FillActive sets to the
                // normalised value. Accepted rows can be selected too and are passed to Remove the
                // same way.
                var values = _activeList.SelectedItems.Cast<ListViewItem>().Select(i => i.Text).ToList();
                if (values.Count == 0)
                {
                    MessageBox.Show(this, "Select one or more entries first.", "Nothing selected",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Removes, stores and flags first, then offers the everywhere removal, and
                // refreshes last so the rebuilt result reflects both changes.
                foreach (string value in values) _map.Remove(value, Environment.UserName);
                Store();
                MapChanged = true;
                OfferToRemoveEverywhere(values);
                RefreshPreview(rebuild: true);
            };

            // Roles can be set only when the map can hold them.
            var role = new Button { Text = "Set role...", Dock = DockStyle.Right, Width = 130, Enabled = _map != null && _map.CanHoldRoles };
            if (_map != null && !_map.CanHoldRoles)
                new ToolTip().SetToolTip(role, "Roles are kept in local mode for now.");
            role.Click += (s, e) => SetRoleOnSelection();
            // Double-click edits the role the same way the button does - the row's
            // whole point is the role sentence, so that is the action worth the gesture.
            _activeList.DoubleClick += (s, e) => { if (role.Enabled) SetRoleOnSelection(); };

            var actions = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(4) };
            actions.Controls.Add(remove);
            actions.Controls.Add(role);
            page.Controls.Add(_activeList);
            page.Controls.Add(actions);
            return page;
        }

        /// <summary>
        /// Collects placeholders from the selected rows' Tags. Advisory and accepted rows carry no
        /// Tag and drop out, so a selection of only those is reported as nothing selected. The
        /// first placeholder's current role prefills the box, and every role in use feeds
        /// autocompletion. A cancelled dialog changes nothing; otherwise the same text goes on
        /// every selected placeholder.
        /// </summary>
        private void SetRoleOnSelection()
        {
            if (_map == null || !_map.CanHoldRoles) return;

            var placeholders = _activeList.SelectedItems.Cast<ListViewItem>()
                .Select(i => i.Tag as string)
                .Where(p => !string.IsNullOrEmpty(p))
                .Distinct()
                .ToList();
            if (placeholders.Count == 0)
            {
                MessageBox.Show(this, "Select one or more redacted entries first.", "Nothing selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var roles = _map.Roles();
            string current;
            roles.TryGetValue(placeholders[0], out current);
            string value = AskRole(current ?? "", placeholders, roles.Values.Distinct().ToArray());
            if (value == null) return;

            foreach (string placeholder in placeholders) _map.SetRole(placeholder, value, Environment.UserName);
            Store();
            MapChanged = true;
            RefreshPreview(rebuild: true);
        }

        /// <summary>
        /// Returns the typed text on OK, and null on Cancel or close. An empty string is a valid
        /// answer, and the dialog text presents it as removing the role.
        /// </summary>
        private string AskRole(string current, List<string> placeholders, string[] usedRoles)
        {
            using (var dialog = new Form
            {
                Text = "Role (sent to AI)", FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
                ShowInTaskbar = false, Width = 480, Height = 210
            })
            {
                // Cuts the placeholder's last two characters and appends "-Client]]". A
                // placeholder "[[X]]" therefore shows as "[[X-Client]]" in the explanation.
                string example = placeholders[0].Substring(0, placeholders[0].Length - 2) + "-Client]]";
                var intro = new Label
                {
                    Dock = DockStyle.Top, Height = 62, Padding = new Padding(10, 10, 10, 4), UseMnemonic = false,
                    Text = "The role goes out to the AI inside the token, e.g. " + example + " - "
                         + "so the AI can tell your side from the other. Leave empty to remove it."
                         + (placeholders.Count > 1 ? " Applies to all " + placeholders.Count + " selected." : "")
                };
                // Roles are capped at 40 characters, and the box suggests roles already used
                // elsewhere in the map.
                var box = new TextBox
                {
                    Dock = DockStyle.Top, Text = current, MaxLength = 40,
                    AutoCompleteMode = AutoCompleteMode.SuggestAppend,
                    AutoCompleteSource = AutoCompleteSource.CustomSource
                };
                box.AutoCompleteCustomSource.AddRange(usedRoles);
                var field = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(10, 4, 10, 4) };
                field.Controls.Add(box);
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Right, Width = 100 };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Right, Width = 100 };
                var bar = new Panel { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(8) };
                bar.Controls.Add(ok);
                bar.Controls.Add(cancel);
                dialog.Controls.Add(field);
                dialog.Controls.Add(intro);
                dialog.Controls.Add(bar);
                dialog.AcceptButton = ok;
                dialog.CancelButton = cancel;
                // Focus and select-all happen on Shown, once the dialog is visible, so typing
                // replaces the current role at once.
                dialog.Shown += (s, e) => { box.Focus(); box.SelectAll(); };
                return dialog.ShowDialog(this) == DialogResult.OK ? box.Text : null;
            }
        }

        // === Case data (the firm fields the redactor was actually handed) ===

        private TabPage _casePage;

        private TabPage BuildCaseTab()
        {
            var page = new TabPage("Case data");
            _caseList = NewListView();
            _caseList.Columns.Add("Case field", 260);
            _caseList.Columns.Add("Value", 330);
            _caseList.Columns.Add("What happened", 250);
            page.Controls.Add(_caseList);
            page.Controls.Add(new Label
            {
                Dock = DockStyle.Top, Height = 40, Padding = new Padding(6, 6, 6, 6),
                Text = "Everything this case was asked for - not only what was found. A value shown as flagged is NOT replaced: "
                     + "it still leaves the machine, and it is amber in the coverage map."
            });
            return page;
        }

        /// <summary>
        /// Maps a case field's status to its "What happened" text. An entity reads "redacted"
        /// unless it is advisory, which is flagged but not replaced. An unknown status is shown as
        /// it stands, and a null status as empty.
        /// </summary>
        private static string ExplainStatus(FendeFenMcpChat.MatterFieldNote note)
        {
            switch (note.Status)
            {
                case "entity":
                    return note.Advisory ? "flagged only - NOT replaced" : "redacted";
                case "empty":
                    return "empty on this case";
                case "too_short":
                    return "too short to redact safely";
                case "duplicate":
                    return "same value as another field";
                case "unreadable":
                    return "you do not have access to this field";
                case "not_a_contact":
                    return "skipped - no address on " + (note.Model ?? "this model");
                case "problem":
                    return "configuration problem: " + note.Value;
                default:
                    return note.Status ?? "";
            }
        }

        /// <summary>
        /// Lists every case field except those without an address. Those are grouped into one
        /// summary row and left out of the count. The tab title shows how many entity fields there
        /// are out of the listed total.
        /// </summary>
        private void FillCase()
        {
            if (_caseList == null) return;
            _caseList.BeginUpdate();
            _caseList.Items.Clear();

            // With no fields at all, a single grey row explains the possible reasons and the title
            // loses its count.
            if (_caseFields.Count == 0)
            {
                var none = new ListViewItem(new[]
                {
                    "Nothing to show", "",
                    "No case is selected, the case is still loading, or this Odoo predates the contract that reports consulted fields."
                });
                none.ForeColor = SystemColors.GrayText;
                _caseList.Items.Add(none);
                _caseList.EndUpdate();
                _casePage.Text = "Case data";
                return;
            }

            int redacted = 0, total = 0;
            var skippedNoAddress = new List<string>();
            foreach (var note in _caseFields)
            {
                // Fields without an address are collected by label, or by model when the label is
                // blank. Each name is kept once, and blank names are dropped.
                if (note.Status == "not_a_contact")
                {
                    string name = string.IsNullOrWhiteSpace(note.Label) ? note.Model : note.Label;
                    if (!string.IsNullOrWhiteSpace(name) && !skippedNoAddress.Contains(name))
                        skippedNoAddress.Add(name);
                    continue;
                }

                // The value is normalised the same way the redaction list shows its values.
                var item = new ListViewItem(new[] { note.Label ?? "", RedactionLedger.Normalise(note.Value ?? ""), ExplainStatus(note) });
                // Advisory entities are amber and plain entities green, and both count as redacted
                // in the title. Problem and unreadable fields get red text; every other status is
                // grey.
                if (note.Status == "entity" && note.Advisory) { item.BackColor = ResidueBack; item.ForeColor = ResidueText; redacted++; }
                else if (note.Status == "entity") { item.BackColor = ReplacedBack; redacted++; }
                else if (note.Status == "problem" || note.Status == "unreadable") item.ForeColor = Color.Firebrick;
                else item.ForeColor = SystemColors.GrayText;
                _caseList.Items.Add(item);
                total++;
            }
            if (skippedNoAddress.Count > 0)
            {
                // Grouped into one row, never one row each.
                skippedNoAddress.Sort(StringComparer.CurrentCultureIgnoreCase);
                // At most eight names are listed. For example, 10 names give the first eight
                // followed by ", ..." under the heading "10 other link(s) not read".
                string names = string.Join(", ", skippedNoAddress.Take(8).ToArray())
                    + (skippedNoAddress.Count > 8 ? ", ..." : "");
                var skipped = new ListViewItem(new[]
                {
                    string.Format("{0} other link(s) not read", skippedNoAddress.Count),
                    names,
                    "they carry no address, so there was nothing to scrub"
                });
                skipped.ForeColor = SystemColors.GrayText;
                _caseList.Items.Add(skipped);
            }
            _caseList.EndUpdate();
            // For example, 5 listed fields of which 3 are entities, one of them advisory, give
            // "Case data (3/5)".
            _casePage.Text = string.Format("Case data ({0}/{1})", redacted, total);
        }

        // === Office vocabulary (shared, grows, never hides) ================

        private TabPage BuildOfficeTab()
        {
            var page = new TabPage("Office list");
            _officeList = NewListView();
            _officeList.Columns.Add("Word", 320);
            _officeList.Columns.Add("In this document", 160);

            _officeSearch = new TextBox { Dock = DockStyle.Fill };
            _officeSearch.TextChanged += (s, e) => FillOffice();
            var searchBar = new Panel { Dock = DockStyle.Top, Height = 34, Padding = new Padding(4) };
            searchBar.Controls.Add(_officeSearch);
            searchBar.Controls.Add(new Label { Text = "Search", Dock = DockStyle.Left, Width = 60, TextAlign = ContentAlignment.MiddleLeft });

            var remove = new Button { Text = "Remove from office list", Dock = DockStyle.Right, Width = 210, Enabled = _vocabulary != null };
            remove.Click += (s, e) => RemoveFromOffice();
            var actions = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(4) };
            actions.Controls.Add(remove);

            page.Controls.Add(_officeList);
            page.Controls.Add(actions);
            page.Controls.Add(searchBar);
            return page;
        }

        /// <summary>
        /// Lists the office words that match the search, sorted without regard to case. The second
        /// column marks whether the word occurs in one of this document's office-vocabulary spans.
        /// </summary>
        private void FillOffice()
        {
            if (_officeList == null) return;
            // Built from the original text of every office-vocabulary span, split into words and
            // trimmed the same way the words were learned, so "Word," matches "Word". Supporting
            // files are not included.
            var hereWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (_result != null)
                foreach (RedactionSpan span in _result.Spans.Where(s => s.OfficeVocabulary))
                    foreach (string part in (span.Original ?? "").Split(Whitespace, StringSplitOptions.RemoveEmptyEntries))
                        hereWords.Add(part.Trim(EdgePunctuation));

            string filter = (_officeSearch != null ? _officeSearch.Text : "").Trim();
            ISet<string> words = _vocabulary == null ? new HashSet<string>() : _vocabulary.Words;
            // An empty filter shows every word. Otherwise any word containing the search text,
            // ignoring case, is shown.
            var shown = words.Where(w => filter.Length == 0 || w.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0)
                             .OrderBy(w => w, StringComparer.CurrentCultureIgnoreCase).ToList();
            _officeList.BeginUpdate();
            _officeList.Items.Clear();
            foreach (string w in shown)
                _officeList.Items.Add(new ListViewItem(new[] { w, hereWords.Contains(w) ? "yes" : "" }));
            // An empty result gets one explanatory row: the server is unreachable, nothing matches
            // the search, or the list is empty.
            if (_officeList.Items.Count == 0)
                _officeList.Items.Add(new ListViewItem(new[]
                {
                    _vocabulary == null ? "The office list is on the FendeFen server, which is not reachable right now."
                    : filter.Length > 0 ? "No word on the office list matches that." : "The office list is empty.", ""
                }));
            _officeList.EndUpdate();
            // The title counts the whole list, not the filtered rows.
            _officePage.Text = string.Format("Office list ({0})", words.Count);
        }

        /// <summary>
        /// Keeps only the selected words that are still on the list, which also leaves out the
        /// explanatory row. It then confirms, removes and refreshes. A failure leaves the preview
        /// as it was.
        /// </summary>
        private void RemoveFromOffice()
        {
            if (_vocabulary == null) return;
            var words = _officeList.SelectedItems.Cast<ListViewItem>().Select(i => i.Text.Trim())
                .Where(w => _vocabulary.Contains(w)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (words.Count == 0)
            {
                MessageBox.Show(this, "Select one or more words first.", "Nothing selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, string.Format(
                    "Remove these {0} word(s) from the office list?\r\n\r\n    {1}\r\n\r\n"
                    + "They start being flagged again in every document, for everyone in the firm. "
                    + "Nothing is hidden by this - it only adds amber to review.",
                    words.Count, string.Join(", ", words)),
                    "Remove from office list", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            try
            {
                var removed = _vocabulary.Remove(words);
                // VocabularyChanged only ever turns true here. It does so when at least one word
                // was actually removed.
                VocabularyChanged = VocabularyChanged || removed.Count > 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The office list was not updated - " + ex.Message,
                    "Not saved", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            RefreshPreview(rebuild: true);
        }

        // === Reset identity ================================================

        private void RequestReset()
        {
            // Nothing is reset in this form. After OK, it only sets ResetRequested and closes. The
            // message counts the stored redactions that currently apply.
            if (MessageBox.Show(this,
                    "Give this document a new identity?\r\n\r\n"
                    + "Use this when the document was copied or saved-as from another matter's file. "
                    + "It still carries that matter's identity, which is why "
                    + (_map != null ? _map.ActiveEntries().Count : 0)
                    + " stored redaction(s) and its earlier AI conversation followed it here.\r\n\r\n"
                    + "After the reset:\r\n"
                    + "  - this document starts with no stored redactions\r\n"
                    + "  - the next question starts a new conversation\r\n"
                    + "  - the document text is not changed in any way\r\n\r\n"
                    + "Nothing is deleted. The old redactions and the old conversation stay in FendeFen under the "
                    + "old identity - they simply stop being this document's.",
                    "Reset Document Redactions", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;

            ResetRequested = true;
            Close();
        }

        // === Payload: exactly what is sent =================================

        private TabPage BuildPayloadTab()
        {
            var page = new TabPage("Payload (exactly what is sent)");
            _payload = new RichTextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true, DetectUrls = false,
                Font = new Font("Consolas", 10)
            };
            var copy = new Button { Text = "Copy all to clipboard", Dock = DockStyle.Right, Width = 190 };
            copy.Click += (s, e) => CopyPayload();
            var copyBar = new Panel { Dock = DockStyle.Bottom, Height = 38, Padding = new Padding(4) };
            copyBar.Controls.Add(copy);
            page.Controls.Add(_payload);
            page.Controls.Add(copyBar);
            return page;
        }

        /// <summary>
        /// Copies the payload box exactly as shown, which is the document's redacted text. The
        /// confirmation formats the length with group separators, for example "12,345 characters
        /// copied".
        /// </summary>
        private void CopyPayload()
        {
            string text = _payload.Text ?? "";
            if (text.Length == 0)
            {
                MessageBox.Show(this, "There is nothing to copy.", "Empty payload", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try { Clipboard.SetText(text); }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The clipboard would not take it - " + ex.Message, "Not copied",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show(this, string.Format("{0:N0} characters copied - this is exactly what leaves the machine.", text.Length),
                "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // === Shared pieces =================================================

        private IEnumerable<string> SelectedResidueText()
        {
            // Rows that carry a Tag, such as the summary row, are left out. Residue rows are added
            // without one.
            return _residueList.SelectedItems.Cast<ListViewItem>().Where(i => i.Tag == null).Select(i => i.Text.Trim());
        }

        /// <summary>
        /// Empty values are dropped and case duplicates merged. Every remaining value is recorded
        /// as accepted in this document under the current Windows user.
        /// </summary>
        private void AcceptSelected()
        {
            var values = SelectedResidueText()
                .Where(t => t.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (values.Count == 0)
            {
                MessageBox.Show(this, "Select one or more rows first.", "Nothing selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The accept button is disabled whenever _map is null, and only that button calls this
            // method.
            foreach (string value in values) _map.Accept(value, Environment.UserName);
            Store();
            MapChanged = true;
            RefreshPreview(rebuild: true);
        }

        /// <summary>
        /// Splits each selected residue row into words, trims edge punctuation, keeps the words the
        /// vocabulary deems eligible and merges case duplicates. For example, a row "(Alpha Beta),"
        /// gives "Alpha" and "Beta" if both are eligible. If rows are selected but no word
        /// qualifies, the same "Select one or more rows first" message appears.
        /// </summary>
        private void LearnAsOrdinary()
        {
            var values = SelectedResidueText().ToList();
            var words = values
                .SelectMany(text => (text ?? "").Split(Whitespace, StringSplitOptions.RemoveEmptyEntries))
                .Select(word => word.Trim(EdgePunctuation))
                .Where(FendeFenOfficeVocabulary.IsEligible)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (words.Count == 0)
            {
                MessageBox.Show(this, "Select one or more rows first.", "Nothing selected",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MessageBox.Show(this, string.Format(
                    "Tell the office these {0} word(s) are ordinary language?\r\n\r\n    {1}\r\n\r\n"
                    + "They stay visible in the coverage map, greyed - never hidden - and this affects everyone in the firm.",
                    words.Count, string.Join(", ", words)),
                    "Add to office list", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
            string error;
            IList<string> added;
            try
            {
                // Add can refuse by returning an error, or fail by throwing. Either way the method
                // stops before refreshing.
                added = _vocabulary.Add(words, out error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The office list was not updated - " + ex.Message, "Not saved",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (error != null)
            {
                MessageBox.Show(this, error, "Nothing was learned", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            VocabularyChanged = VocabularyChanged || added.Count > 0;
            RefreshPreview(rebuild: true);
            // Passes the original phrases, not the words, and runs after the refresh so it checks
            // the rebuilt spans.
            WarnIfStillFlagged(values);
        }

        /// <summary>
        /// A phrase is only greyed once EVERY word in it is office vocabulary, so
        /// adding the words that were selected is not always enough. Report what is
        /// still amber and the words still needed, so the next step is visible.
        /// </summary>
        private void WarnIfStillFlagged(IEnumerable<string> phrases)
        {
            // Without a rebuild callback _result has not changed, so the check would only repeat
            // the old spans.
            if (_rebuild == null) return;
            // Uses the same unanswered-residue rule as UnansweredIn, on the document only, with
            // normalised text compared without regard to case.
            var stillAmber = new HashSet<string>(_result.Spans
                .Where(s => s.Kind == RedactionSpanKind.Residue && !s.OfficeVocabulary && !s.AcceptedHere)
                .Select(s => RedactionLedger.Normalise(s.Original)), StringComparer.OrdinalIgnoreCase);
            var stillFlagged = phrases.Select(RedactionLedger.Normalise)
                .Where(p => p.Length > 0 && stillAmber.Contains(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (stillFlagged.Count == 0) return;

            // Everything the redactor itself vets as common, plus what the firm has
            // added: the honest question is which words a phrase still depends on,
            // and offering one it already accepts would be useless noise.
            var vetted = new HashSet<string>(FendeFenRedactor.BuiltInCommonWords, StringComparer.OrdinalIgnoreCase);
            if (_vocabulary != null)
                foreach (string word in _vocabulary.Words) vetted.Add(word);
            // For example, if "Alpha Beta" is still amber, "Alpha" is now on the list and "Beta"
            // is neither built in nor listed, the message names "Beta". If every word is vetted,
            // it points to the coverage map for the actual reason.
            var stillNeeded = stillFlagged
                .SelectMany(p => p.Split(Whitespace, StringSplitOptions.RemoveEmptyEntries))
                .Select(w => w.Trim(EdgePunctuation))
                .Where(w => w.Length > 0 && !vetted.Contains(w))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            MessageBox.Show(this,
                string.Format("Still flagged:\r\n\r\n    {0}\r\n\r\n{1}", string.Join("\r\n    ", stillFlagged),
                    stillNeeded.Count > 0
                    ? "A phrase is only greyed once every word in it is ordinary, and the office list does not yet hold: "
                      + string.Join(", ", stillNeeded)
                    : "Every word is on the list, so something else is flagging this - check the Coverage map for what the reason says."),
                "Not settled yet", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Normalises the values, drops empty ones and merges case duplicates, then adds each one
        /// as a manual entry under the current user. The order after that matters. The office-list
        /// clash is settled before the refresh so the rebuild sees it. The unmatched check comes
        /// after the refresh because it reads the rebuilt results.
        /// </summary>
        private void AddValues(IEnumerable<string> values)
        {
            var list = values.Select(RedactionLedger.Normalise).Where(v => v.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (list.Count == 0) return;
            foreach (string value in list) _map.Add(value, "manual", "manual", Environment.UserName);
            Store();
            MapChanged = true;
            OfferToUnlearn(list);
            RefreshPreview(rebuild: true);
            WarnAboutUnmatched(list);
        }

        /// <summary>
        /// Saves the map if there is one. A failed save keeps the change in effect for the session
        /// and warns once. Later failures in the same form stay silent.
        /// </summary>
        private void Store()
        {
            if (_map == null) return;
            string error;
            if (_map.TrySave(out error)) return;
            if (_storageWarned) return;
            _storageWarned = true;
            MessageBox.Show(this, "This applies to the document right now, but it could not be stored - " + error + "."
                + Environment.NewLine + Environment.NewLine
                + "Decisions made while the server is unreachable are kept in this Word session and stored "
                + "automatically once it answers again. Closing Word first loses them.",
                "Redaction applied but not stored", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Compares each value, which AddValues has already normalised, with the normalised entity
        /// keys of replaced spans in the rebuilt document and the sent files, ignoring case. A
        /// value that matched only as advisory residue, and so was not replaced, counts as
        /// unmatched.
        /// </summary>
        private void WarnAboutUnmatched(IEnumerable<string> values)
        {
            // Supporting files count: a value that only appears in one of them is
            // redacted EVERYWHERE in this document's uploads, so saying "not found"
            // because the document itself doesn't contain it would be wrong.
            var matched = new HashSet<string>(
                new[] { _result }.Concat(_fileResults).SelectMany(r => r.Spans)
                    .Where(s => s.Kind == RedactionSpanKind.Replaced && !string.IsNullOrEmpty(s.EntityKey))
                    .Select(s => RedactionLedger.Normalise(s.EntityKey)),
                StringComparer.OrdinalIgnoreCase);
            var unmatched = values.Where(v => !matched.Contains(v)).ToList();
            if (unmatched.Count == 0) return;
            MessageBox.Show(this,
                string.Format("Recorded, but not found in the document or its supporting files:\r\n\r\n    {0}\r\n\r\n"
                              + "It stays in the redaction list and will apply wherever it does appear - but nothing in the "
                              + "current text was replaced by it.", string.Join("\r\n    ", unmatched)),
                "Nothing matched", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// A value redacted in every document on this computer is asked about before
        /// it also stops being redacted everywhere.
        /// </summary>
        private void OfferToRemoveEverywhere(IEnumerable<string> values)
        {
            // Only a map in local mode is asked; otherwise the method returns without a question.
            if (_map == null || !_map.IsLocal) return;
            // Only values the map reports as shared across all documents are offered, with case
            // duplicates merged.
            var shared = values.Where(_map.IsSharedEverywhere).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (shared.Count == 0) return;

            DialogResult answer = MessageBox.Show(this,
                string.Format(
                    "These are redacted in EVERY document on this computer:" + Environment.NewLine + Environment.NewLine
                    + "    {0}" + Environment.NewLine + Environment.NewLine
                    + "Stop redacting them in all documents too?" + Environment.NewLine
                    + "No = only in this document.",
                    string.Join(", ", shared)),
                "Redacted everywhere", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes) return;

            string error;
            // A failed shared update is reported. The removal from this document has already been
            // stored either way.
            if (!_map.RemoveEverywhere(shared, Environment.UserName, out error))
                MessageBox.Show(this, "The shared list was not updated - " + error, "Not saved",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// The office list says these are ordinary, yet they were just redacted:
        /// offer to take them off the list so they are flagged normally again.
        /// </summary>
        private void OfferToUnlearn(IEnumerable<string> values)
        {
            // Splits the added values into words and trims edge punctuation. Any word still on the
            // office list counts as a clash. For example, redacting "Alpha Beta" while "Beta" is
            // listed offers to remove "Beta".
            if (_vocabulary == null) return;
            var clashed = values
                .SelectMany(v => (v ?? "").Split(Whitespace, StringSplitOptions.RemoveEmptyEntries))
                .Select(v => v.Trim(EdgePunctuation)).Where(v => _vocabulary.Contains(v))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (clashed.Count == 0) return;

            if (MessageBox.Show(this,
                    string.Format("The office list says these are ordinary words, but you have just redacted them:\r\n\r\n    {0}\r\n\r\n"
                                  + "Remove them from the office list, so they are flagged normally in future documents?",
                        string.Join(", ", clashed)),
                    "The office list disagrees", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                var removed = _vocabulary.Remove(clashed);
                // Set only when at least one word was removed. A failure is reported, and the
                // caller's refresh still runs.
                VocabularyChanged = VocabularyChanged || removed.Count > 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The office list was not updated - " + ex.Message, "Not saved",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Every list in the form shares this setup: details view, full-row selection, grid lines
        /// and multi-select.
        /// </summary>
        private static ListView NewListView()
        {
            return new ListView
            {
                Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = true, MultiSelect = true
            };
        }

        /// <summary>
        /// Lists unanswered residue in the document first, in text order, then each sent file's in
        /// turn. The Position column is the offset within that row's own text, not a position
        /// across all files.
        /// </summary>
        private void FillResidue()
        {
            _residueList.BeginUpdate();
            _residueList.Items.Clear();
            foreach (RedactionSpan s in _result.Spans
                .Where(s => s.Kind == RedactionSpanKind.Residue && !s.OfficeVocabulary && !s.AcceptedHere)
                .OrderBy(s => s.Start))
            {
                _residueList.Items.Add(new ListViewItem(new[] { s.Original, s.Reason, s.Start.ToString(), "Document" }));
            }
            // The same list for what is about to leave in the supporting files.
            foreach (KeyValuePair<string, RedactionResult> file in NamedFileResults())
            {
                foreach (RedactionSpan s in file.Value.Spans
                    .Where(s => s.Kind == RedactionSpanKind.Residue && !s.OfficeVocabulary && !s.AcceptedHere)
                    .OrderBy(s => s.Start))
                {
                    _residueList.Items.Add(new ListViewItem(new[] { s.Original, s.Reason, s.Start.ToString(), file.Key }));
                }
            }
            // The placeholder row is inserted so the list is never blank. Its text is not a span,
            // so its Tag keeps it out of what the residue buttons act on.
            if (_residueList.Items.Count == 0)
            {
                var done = new ListViewItem(new[]
                {
                    Total(r => r.AcceptedCount) > 0 ? "Everything entity-shaped here has been answered." : "Nothing entity-shaped survived redaction.",
                    "still not a guarantee - only 'no evidence of leakage'", "", ""
                }) { Tag = "summary" };
                _residueList.Items.Insert(0, done);
            }
            _residueList.EndUpdate();
        }

        /// <summary>
        /// Lists the map's active entries with their use counts, then the accepted ones. Used
        /// entries and advisory entries come first in map order, unused ones greyed after them, and
        /// accepted ones last.
        /// </summary>
        private void FillActive()
        {
            _activeList.BeginUpdate();
            _activeList.Items.Clear();
            if (_map != null)
            {
                // Counts replaced spans per placeholder across the document and every sent file. A
                // placeholder used 3 times in the document and twice in one file shows 5.
                var useCounts = new[] { _result }.Concat(_fileResults).SelectMany(r => r.Spans)
                    .Where(s => s.Kind == RedactionSpanKind.Replaced && s.Placeholder != null)
                    .GroupBy(s => s.Placeholder).ToDictionary(g => g.Key, g => g.Count());
                var unused = new List<ListViewItem>();
                var roles = _map.Roles();
                foreach (RedactionMapEntry entry in _map.ActiveEntries())
                {
                    bool advisory = KnownEntity.IsAdvisoryKind(entry.Kind);
                    // A placeholder that is missing from the counts leaves count at 0, so the row
                    // shows "-" and goes to the unused group.
                    useCounts.TryGetValue(entry.Placeholder ?? "", out var count);
                    // An advisory entry is never replaced, so there is no
                    // placeholder to explain - the row must not read as if there
                    // were one.
                    string role = advisory || !roles.TryGetValue(entry.Placeholder ?? "", out var r) ? "" : r;
                    var item = new ListViewItem(new[]
                    {
                        RedactionLedger.Normalise(entry.Value),
                        advisory ? "flagged only" : (entry.Placeholder ?? ""),
                        role, advisory ? "" : (count > 0 ? count.ToString() : "-"),
                        entry.Kind ?? "", entry.By ?? "", entry.Source ?? ""
                    });
                    // A null Tag keeps advisory rows out of role setting. Non-advisory rows keep
                    // their placeholder even when it is unused.
                    item.Tag = advisory ? null : entry.Placeholder;
                    if (advisory) { item.BackColor = ResidueBack; item.ForeColor = ResidueText; _activeList.Items.Add(item); }
                    else if (count == 0) { item.ForeColor = SystemColors.GrayText; unused.Add(item); }
                    else _activeList.Items.Add(item);
                }
                foreach (ListViewItem item in unused) _activeList.Items.Add(item);
                // Accepted entries show "OK here - not replaced" with no Tag and no count, so they
                // cannot be given a role.
                foreach (RedactionMapEntry entry in _map.AcceptedEntries())
                {
                    var item = new ListViewItem(new[] { RedactionLedger.Normalise(entry.Value), "OK here - not replaced", "", "", "accepted", entry.By ?? "", entry.Source ?? "" });
                    item.ForeColor = SystemColors.GrayText;
                    _activeList.Items.Add(item);
                }
            }
            _activeList.EndUpdate();
        }
    }
}
