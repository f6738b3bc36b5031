// Stand-in for Word and Outlook themselves (the host's part, nothing more):
//   OfficeHost.exe word [file]   loads FendeFen.ThisAddIn (FendeFen.dll beside this program)
//   OfficeHost.exe outlook       loads PelviFen.ThisAddIn (PelviFen.dll beside this program)
// It starts the add-in as Office does (Connect, Startup, GetCustomUI, onLoad), shows one button per
// ribbon <button> that calls the named callback, shows the active Word document editable (its
// caret and selection are Word's Selection) or a list of mails whose selected rows are Outlook's
// explorer selection, docks the add-in's visible task panes at the right, and raises Shutdown on close.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using CustomTaskPane = Microsoft.Office.Tools.CustomTaskPane;
using Word = Microsoft.Office.Interop.Word;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OfficeHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (mode != "word" && mode != "outlook")
            {
                Console.Error.WriteLine("usage: OfficeHost.exe word [file] | OfficeHost.exe outlook");
                return 2;
            }
            System.Windows.Forms.Application.Run(new HostForm(mode, args.Length > 1 ? args[1] : null));
            return 0;
        }
    }

    class RibbonControl : IRibbonControl
    {
    }

    class RibbonUI : IRibbonUI
    {
    }

    /// <summary>Reaches AxHost's picture converter, as the add-ins do for the other direction.</summary>
    class Pictures : AxHost
    {
        private Pictures() : base("") { }
        public static Image From(object picture) { return GetPictureFromIPicture(picture); }
    }

    class HostForm : Form
    {
        private readonly string mode, file;
        private readonly Word.Application word;
        private readonly Outlook.Application outlook;
        private AddInBase addIn;
        private IRibbonExtensibility ribbon;
        private readonly FlowLayoutPanel ribbonBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        private readonly Panel body = new Panel { Dock = DockStyle.Fill };
        /// <summary>
        /// Word's document and selection are re-read every 300 ms instead of on Word's events, so
        /// changes the add-in makes show in the editor only after the next tick.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 300 };
        private readonly Dictionary<CustomTaskPane, Panel> docked = new Dictionary<CustomTaskPane, Panel>();
        private RichTextBox editor;
        private Word.Document shown;
        private bool syncing;
        private Tuple<int, int> caret;   // the editor's selection as last handed to or taken from Word

        public HostForm(string mode, string file)
        {
            this.mode = mode;
            this.file = file;
            Size = new Size(1100, 720);
            Controls.Add(body);
            Controls.Add(ribbonBar);
            var menu = new MenuStrip();
            var fileMenu = new ToolStripMenuItem("File");
            menu.Items.Add(fileMenu);
            if (mode == "word")
            {
                word = new Word.Application();
                Text = "Word (stand-in)";
                editor = new RichTextBox { Dock = DockStyle.Fill, HideSelection = false, AcceptsTab = true, Font = new Font(FontFamily.GenericSansSerif, 11) };
                editor.TextChanged += (s, e) => PushText();
                editor.SelectionChanged += (s, e) => PushSelection();
                body.Controls.Add(editor);
                fileMenu.DropDownItems.Add("New", null, (s, e) => word.Documents.Add());
                fileMenu.DropDownItems.Add("Open...", null, (s, e) => OpenDocument());
                fileMenu.DropDownItems.Add("Save As...", null, (s, e) => SaveDocumentAs());
            }
            else
            {
                outlook = new Outlook.Application();
                Text = "Outlook (stand-in)";
                ShowMails();
            }
            fileMenu.DropDownItems.Add("Exit", null, (s, e) => Close());
            Controls.Add(menu);
            MainMenuStrip = menu;
            timer.Tick += (s, e) =>
            {
                SyncPanes();
                if (word == null) return;
                // A selection made in the editor that no event reported goes to Word first.
                if (caret != null && !caret.Equals(Tuple.Create(editor.SelectionStart, editor.SelectionLength))) PushSelection();
                PullDocument();
            };
            Load += (s, e) => StartAddIn();
            FormClosed += (s, e) => { timer.Stop(); if (addIn != null) addIn.RunShutdown(); };
        }

        private void StartAddIn()
        {
            string typeName = mode == "word" ? "FendeFen.ThisAddIn, FendeFen" : "PelviFen.ThisAddIn, PelviFen";
            try
            {
                addIn = (AddInBase)Activator.CreateInstance(Type.GetType(typeName, true));
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The add-in " + typeName + " could not be loaded: " + ex.Message, Text);
                return;
            }
            ribbon = addIn.Connect((object)word ?? outlook);
            addIn.RunStartup();
            if (word != null)
            {
                if (file != null) Try(() => word.Documents.Open(file));
                if (word.Documents.Count == 0) word.Documents.Add();
                PullDocument();
            }
            if (ribbon != null)
            {
                XElement customUI = XDocument.Parse(ribbon.GetCustomUI(mode == "word" ? "Microsoft.Word.Document" : "Microsoft.Outlook.Explorer")).Root;
                // Only button elements are shown, each with the fixed label and image named in the
                // XML. Tabs, groups and other control types do not appear, and callbacks such as
                // getLabel, getImage, getEnabled and getVisible are never called, whereas Office
                // renders all of these and asks for the dynamic values.
                foreach (XElement b in customUI.Descendants().Where(x => x.Name.LocalName == "button"))
                {
                    var control = new RibbonControl();
                    // The control handed to each onAction callback has no members, whereas Office
                    // passes an IRibbonControl whose Id, Tag and Context identify the pressed
                    // button, so a callback shared by several buttons cannot tell them apart here.
                    var button = new Button { AutoSize = true, TextImageRelation = TextImageRelation.ImageAboveText, Text = (string)b.Attribute("label") };
                    string onAction = (string)b.Attribute("onAction");
                    button.Click += (s, e) => Call(onAction, control);
                    // Both add-ins name each button's picture, which loadImage turns into an IPictureDisp.
                    object picture = Call((string)customUI.Attribute("loadImage"), (string)b.Attribute("image"));
                    try { button.Image = picture == null ? null : new Bitmap(Pictures.From(picture), 32, 32); }
                    catch (Exception) { button.Image = null; }
                    ribbonBar.Controls.Add(button);
                }
                Call((string)customUI.Attribute("onLoad"), new RibbonUI());
            }
            timer.Start();
        }

        /// <summary>Calls a ribbon callback by name as Office does; a failure is reported on stderr, as Office shows none.</summary>
        private object Call(string name, params object[] args)
        {
            if (string.IsNullOrEmpty(name) || ribbon == null) return null;
            MethodInfo method = ribbon.GetType().GetMethod(name, BindingFlags.Public | BindingFlags.Instance);
            if (method == null || method.GetParameters().Length != args.Length)
            {
                Console.Error.WriteLine("Ribbon callback " + name + " with " + args.Length + " argument(s) not found.");
                return null;
            }
            try { return method.Invoke(ribbon, args); }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine("Ribbon callback " + name + " failed: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message);
                return null;
            }
            catch (ArgumentException ex)
            {
                Console.Error.WriteLine("Ribbon callback " + name + " does not take these arguments: " + ex.Message);
                return null;
            }
        }

        private void SyncPanes()
        {
            var visible = addIn == null ? new List<CustomTaskPane>() : addIn.CustomTaskPanes.Where(p => p.Visible).ToList();
            foreach (var gone in docked.Keys.Where(p => !visible.Contains(p)).ToList())
            {
                body.Controls.Remove(docked[gone]);
                docked.Remove(gone);
            }
            foreach (CustomTaskPane pane in visible)
            {
                Panel holder;
                if (!docked.TryGetValue(pane, out holder))
                {
                    // Every visible pane is docked at the right at its Width. The pane's
                    // DockPosition is not read, whereas Office places a custom task pane where its
                    // DockPosition says.
                    holder = new Panel { Dock = DockStyle.Right };
                    pane.Control.Dock = DockStyle.Fill;
                    holder.Controls.Add(pane.Control);
                    holder.Controls.Add(new Label { Text = pane.Title, Dock = DockStyle.Top, Font = new Font(Font, FontStyle.Bold) });
                    body.Controls.Add(holder);
                    docked[pane] = holder;
                }
                holder.Width = pane.Width;
            }
        }

        // ---- Word: the active document's text, whose caret and selection are Word's Selection ----

        private static string EditorText(Word.Document doc)
        {
            string text = doc.Content.Text;
            return text.Substring(0, text.Length - 1).Replace('\r', '\n');
        }

        private void PullDocument()
        {
            Word.Document active = word.Documents.Count > 0 ? word.ActiveDocument : null;
            syncing = true;
            try
            {
                string text = active == null ? "" : EditorText(active);
                if (active != shown || editor.Text != text)
                {
                    shown = active;
                    editor.ReadOnly = active == null;
                    editor.Text = text;
                    Text = (active == null ? "" : active.Name + " - ") + "Word (stand-in)";
                }
                if (active == null) return;
                int start = Math.Min(word.Selection.Start, text.Length), end = Math.Min(word.Selection.End, text.Length);
                if (editor.SelectionStart != start || editor.SelectionLength != end - start) editor.Select(start, end - start);
                caret = Tuple.Create(editor.SelectionStart, editor.SelectionLength);
            }
            finally { syncing = false; }
        }

        private void PushText()
        {
            if (syncing || shown == null) return;
            string box = editor.Text, doc = EditorText(shown);
            if (box == doc) return;
            int p = 0, q = 0;
            while (p < box.Length && p < doc.Length && box[p] == doc[p]) p++;
            while (q < box.Length - p && q < doc.Length - p && box[box.Length - 1 - q] == doc[doc.Length - 1 - q]) q++;
            shown.Range(p, doc.Length - q).Text = box.Substring(p, box.Length - p - q).Replace('\n', '\r');
            PushSelection();
        }

        private void PushSelection()
        {
            if (syncing || shown == null) return;
            shown.Range(editor.SelectionStart, editor.SelectionStart + editor.SelectionLength).Select();
            caret = Tuple.Create(editor.SelectionStart, editor.SelectionLength);
        }

        private void OpenDocument()
        {
            using (var dialog = new OpenFileDialog { Filter = "Word documents (*.docx)|*.docx;*.docm|All files|*.*" })
                if (dialog.ShowDialog(this) == DialogResult.OK) Try(() => word.Documents.Open(dialog.FileName));
        }

        private void SaveDocumentAs()
        {
            if (word.Documents.Count == 0) return;
            using (var dialog = new SaveFileDialog { Filter = "Word document (*.docx)|*.docx|PDF (*.pdf)|*.pdf", FileName = word.ActiveDocument.Name })
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    Try(() => word.ActiveDocument.SaveAs2(dialog.FileName,
                        dialog.FilterIndex == 2 ? Word.WdSaveFormat.wdFormatPDF : Word.WdSaveFormat.wdFormatDocumentDefault));
        }

        private void Try(Action action)
        {
            try { action(); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Text); }
        }

        // ---- Outlook: a few mails; the selected rows are the explorer's selection ----

        private void ShowMails()
        {
            var mails = new[]
            {
                new Outlook.MailItem { SenderName = "Ana Horvat", SenderEmailAddress = "ana.horvat@example.com", To = "office@example.com",
                    Subject = "Lease agreement - draft", SentOn = new DateTime(2024, 5, 4, 14, 30, 0),
                    Body = "Hello,\r\n\r\nplease find the draft of the lease agreement below. The rent starts on 1 June.\r\n\r\nKind regards,\r\nAna Horvat" },
                new Outlook.MailItem { SenderName = "Marko Kovač", SenderEmailAddress = "marko.kovac@example.com", To = "office@example.com",
                    Subject = "RE: Hearing on 12 June", SentOn = new DateTime(2024, 5, 6, 9, 5, 0),
                    Body = "Dear colleague,\r\n\r\nthe court confirmed the hearing on 12 June at 10:00, room 4.\r\n\r\nMarko Kovač" },
                new Outlook.MailItem { SenderName = "Court Registry", SenderEmailAddress = "registry@example.com", To = "office@example.com",
                    Subject = "Delivery: judgment P-123/2024", SentOn = new DateTime(2024, 5, 7, 16, 45, 0),
                    Body = "The judgment in case P-123/2024 is attached for delivery.\r\nThe time limit for appeal is 15 days." },
            };
            var list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
            list.Columns.Add("From", 200);
            list.Columns.Add("Subject", 380);
            list.Columns.Add("Received", 160);
            foreach (var mail in mails)
                list.Items.Add(new ListViewItem(new[] { mail.SenderName, mail.Subject, mail.SentOn.ToString("g") }) { Tag = mail });
            var reading = new TextBox { Dock = DockStyle.Bottom, Height = 180, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            list.SelectedIndexChanged += (s, e) =>
            {
                var explorer = outlook.ActiveExplorer();
                explorer.ClearSelection();
                foreach (ListViewItem item in list.SelectedItems) explorer.AddToSelection(item.Tag);
                reading.Text = list.SelectedItems.Count > 0 ? ((Outlook.MailItem)list.SelectedItems[0].Tag).Body : "";
            };
            body.Controls.Add(list);
            body.Controls.Add(reading);
            list.Items[0].Selected = true;
        }
    }
}
