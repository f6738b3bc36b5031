// Stand-in for Word's object model (Microsoft.Office.Interop.Word), the members the Word add-in
// calls: Application (Documents, ActiveDocument, Selection), documents with text (Word's '\r'
// paragraph marks, a final mark that stays), live Ranges and the Selection with Word's moves and
// edits, merge fields whose code is kept apart from their shown text, inline pictures with a Title,
// custom XML parts, tracked-change count, Open/Save/SaveAs2 to .docx and PDF (WordFile.cs).
// Optional arguments are plain `object` parameters (a missing one is null or Type.Missing);
// Range.Collapse takes `ref object` as the interop assembly declares it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdSaveFormat { wdFormatXMLDocument = 12, wdFormatDocumentDefault = 16, wdFormatPDF = 17 }

    public enum WdUnits { wdCharacter = 1 }

    public enum WdCollapseDirection { wdCollapseEnd = 0 }

    public class Application
    {
        internal Document Active;

        public Application() { Documents = new Documents(this); }

        public Documents Documents { get; private set; }

        public Document ActiveDocument
        {
            get
            {
                if (Active == null) throw new COMException("This command is not available because no document is open.");
                return Active;
            }
        }

        public Selection Selection { get { return ActiveDocument.Sel; } }

        internal static bool Given(object o) { return o != null && !(o is System.Reflection.Missing); }
    }

    public class Documents : IEnumerable
    {
        internal readonly List<Document> List = new List<Document>();
        private readonly Application app;
        private int untitled;

        internal Documents(Application app) { this.app = app; }

        public int Count { get { return List.Count; } }
        public IEnumerator GetEnumerator() { return List.ToList().GetEnumerator(); }

        public Document Add()
        {
            var doc = new Document(app, "Document" + (++untitled));
            List.Add(doc);
            doc.Activate();
            return doc;
        }

        /// <summary>Opens a .docx (a file already open is handed back as it is) and makes it active.</summary>
        public Document Open(object FileName, object ConfirmConversions = null, object ReadOnly = null, object AddToRecentFiles = null,
            object PasswordDocument = null, object PasswordTemplate = null, object Revert = null, object WritePasswordDocument = null,
            object WritePasswordTemplate = null, object Format = null, object Encoding = null, object Visible = null,
            object OpenAndRepair = null, object DocumentDirection = null, object NoEncodingDialog = null, object XMLTransform = null)
        {
            string full = System.IO.Path.GetFullPath((string)FileName);
            Document doc = List.FirstOrDefault(d => string.Equals(d.FullName, full, StringComparison.OrdinalIgnoreCase));
            if (doc == null)
            {
                doc = new Document(app, full);
                WordFile.Read(doc, full);
                List.Add(doc);
            }
            doc.Activate();
            return doc;
        }
    }

    public interface _Document
    {
        void Close(object SaveChanges = null);
    }

    public class Document : _Document
    {
        internal readonly Application App;
        internal string Text = "\r";
        internal readonly Selection Sel;
        private readonly List<WeakReference<Range>> ranges = new List<WeakReference<Range>>();

        internal Document(Application app, string fullName)
        {
            App = app;
            FullName = fullName;
            SaveFormat = (int)WdSaveFormat.wdFormatDocumentDefault;
            Revisions = new Revisions();
            MailMerge = new MailMerge(this);
            InlineShapes = new InlineShapes(this);
            CustomXMLParts = new CustomXMLParts();
            Sel = new Selection(this);
        }

        public string FullName { get; internal set; }
        public string Name { get { return System.IO.Path.GetFileName(FullName); } }
        /// <summary>The folder of the file; "" while the document was never saved.</summary>
        public string Path { get { return System.IO.Path.IsPathRooted(FullName) ? System.IO.Path.GetDirectoryName(FullName) : ""; } }
        public int SaveFormat { get; internal set; }
        public Revisions Revisions { get; private set; }
        public MailMerge MailMerge { get; private set; }
        public InlineShapes InlineShapes { get; private set; }
        public CustomXMLParts CustomXMLParts { get; private set; }
        public Range Content { get { return new Range(this, 0, Text.Length); } }

        public Range Range(object Start = null, object End = null)
        {
            return new Range(this, Application.Given(Start) ? Convert.ToInt32(Start) : 0,
                Application.Given(End) ? Convert.ToInt32(End) : Text.Length);
        }

        public void Activate() { App.Active = this; }

        /// <summary>Saves to its file; a document never saved goes to its name + .docx in the working folder.</summary>
        public void Save() { SaveAs2(FullName); }

        /// <summary>wdFormatPDF writes a PDF and leaves the document as it is; any other format writes .docx and renames it.</summary>
        public void SaveAs2(object FileName = null, object FileFormat = null)
        {
            int format = Application.Given(FileFormat) ? Convert.ToInt32(FileFormat) : (int)WdSaveFormat.wdFormatDocumentDefault;
            string file = System.IO.Path.GetFullPath(Application.Given(FileName) ? (string)FileName : FullName);
            if (format == (int)WdSaveFormat.wdFormatPDF)
            {
                WordFile.WritePdf(this, System.IO.Path.HasExtension(file) ? file : file + ".pdf");
                return;
            }
            if (!System.IO.Path.HasExtension(file)) file += ".docx";
            WordFile.WriteDocx(this, file);
            FullName = file;
            SaveFormat = format == (int)WdSaveFormat.wdFormatDocumentDefault ? (int)WdSaveFormat.wdFormatXMLDocument : format;
        }

        /// <summary>Saves first only when SaveChanges is true or wdSaveChanges (-1); Word would prompt otherwise.</summary>
        public void Close(object SaveChanges = null)
        {
            if (SaveChanges is bool ? (bool)SaveChanges : Application.Given(SaveChanges) && Convert.ToInt32(SaveChanges) == -1) Save();
            App.Documents.List.Remove(this);
            if (App.Active == this) App.Active = App.Documents.List.LastOrDefault();
        }

        internal void Track(Range range) { ranges.Add(new WeakReference<Range>(range)); }

        /// <summary>Replaces [start, end) with text; every live range, field and picture follows, as in Word.</summary>
        internal void Replace(int start, int end, string text)
        {
            Text = Text.Substring(0, start) + text + Text.Substring(end);
            if (!Text.EndsWith("\r")) Text += "\r";
            ranges.RemoveAll(w => { Range r; return !w.TryGetTarget(out r); });
            foreach (var w in ranges)
            {
                Range r;
                if (!w.TryGetTarget(out r) || r.CodeOf != null) continue;
                r.Set(Shift(r.start, start, end, text.Length, false), Shift(r.end, start, end, text.Length, true));
            }
            MailMerge.Fields.List.RemoveAll(f => f.Range.start == f.Range.end);
            InlineShapes.List.RemoveAll(s => s.Range.end != s.Range.start + 1 || Text[s.Range.start] != WordFile.ShapeChar);
        }

        // Text inserted where a range starts goes before it, where it ends goes after it.
        private static int Shift(int p, int start, int end, int length, bool isEnd)
        {
            if (p < start || (p == start && (isEnd || start < end))) return p;
            if (p >= end) return p + length - (end - start);
            return isEnd ? start + length : start;
        }
    }

    public class Range
    {
        internal readonly Document Doc;
        internal readonly MailMergeField CodeOf;
        internal int start, end;

        internal Range(Document doc, int start, int end, MailMergeField codeOf = null)
        {
            Doc = doc;
            CodeOf = codeOf;
            Set(start, end);
            doc.Track(this);
        }

        public int Start { get { return start; } }
        public int End { get { return end; } }

        /// <summary>Setting the text replaces the range's content; the range then spans the new text.</summary>
        public string Text
        {
            get { return CodeOf != null ? CodeOf.code : Doc.Text.Substring(start, end - start); }
            set
            {
                if (CodeOf != null) { CodeOf.code = value; return; }
                int s = start;
                Doc.Replace(start, end, value ?? "");
                Set(s, s + (value ?? "").Length);
            }
        }

        public void Collapse(ref object Direction)
        {
            if (Application.Given(Direction) && Convert.ToInt32(Direction) == (int)WdCollapseDirection.wdCollapseEnd) Set(end, end);
            else Set(start, start);
        }

        public void Select() { Doc.Sel.SetRange(start, end); }

        public void InsertBefore(string Text)
        {
            int s = start, e = end;
            Doc.Replace(s, s, Text);
            Set(s, e + Text.Length);
        }

        public void InsertAfter(string Text)
        {
            int s = start, e = end;
            Doc.Replace(e, e, Text);
            Set(s, e + Text.Length);
        }

        internal void Set(int s, int e)
        {
            int length = Doc.Text.Length;
            start = Math.Max(0, Math.Min(s, length));
            end = Math.Max(start, Math.Min(e, length));
        }
    }

    /// <summary>The active document's selection: a live range whose caret never passes the final paragraph mark.</summary>
    public class Selection
    {
        private readonly Range r;

        internal Selection(Document doc) { r = new Range(doc, 0, 0); }

        public int Start { get { return r.Start; } }
        public int End { get { return r.End; } }
        public string Text { get { return r.Text; } }
        public Range Range { get { return new Range(r.Doc, r.start, r.end); } }

        public void SetRange(int Start, int End)
        {
            r.Set(Start, End);
            if (r.start == r.end && r.end == r.Doc.Text.Length) r.Set(r.end - 1, r.end - 1);
        }

        /// <summary>Moves the caret left; an extended selection first collapses to its start, which counts as one move.</summary>
        public int MoveLeft(object Unit = null, object Count = null)
        {
            int n = Characters(Unit, Count), moved = 0;
            if (r.start != r.end) { SetRange(r.start, r.start); moved++; n--; }
            int to = Math.Max(0, r.start - Math.Max(0, n));
            moved += r.start - to;
            SetRange(to, to);
            return moved;
        }

        public int MoveRight(object Unit = null, object Count = null)
        {
            int n = Characters(Unit, Count), moved = 0;
            if (r.start != r.end) { SetRange(r.end, r.end); moved++; n--; }
            int to = Math.Min(r.Doc.Text.Length - 1, r.start + Math.Max(0, n));
            moved += to - r.start;
            SetRange(to, to);
            return moved;
        }

        /// <summary>Deletes the selected text, or Count characters after the caret (never the final paragraph mark).</summary>
        public int Delete(object Unit = null, object Count = null)
        {
            if (r.start != r.end) { r.Text = ""; SetRange(r.start, r.start); return 1; }
            int s = r.start, e = Math.Min(r.Doc.Text.Length - 1, s + Characters(Unit, Count));
            r.Doc.Replace(s, e, "");
            SetRange(s, s);
            return e - s;
        }

        /// <summary>Types over the selection; the caret ends after the typed text.</summary>
        public void TypeText(string Text)
        {
            r.Text = Text;
            SetRange(r.end, r.end);
        }

        public void InsertBefore(string Text) { r.InsertBefore(Text); }
        public void InsertAfter(string Text) { r.InsertAfter(Text); }

        private static int Characters(object unit, object count)
        {
            if (Application.Given(unit) && Convert.ToInt32(unit) != (int)WdUnits.wdCharacter)
                throw new NotSupportedException("The Word stand-in moves and deletes by wdCharacter only.");
            return Application.Given(count) ? Convert.ToInt32(count) : 1;
        }
    }

    public class Revisions
    {
        public int Count { get; internal set; }
    }

    public class MailMerge
    {
        internal MailMerge(Document doc) { Fields = new MailMergeFields(doc); }
        public MailMergeFields Fields { get; private set; }
    }

    public class MailMergeFields : IEnumerable
    {
        internal readonly List<MailMergeField> List = new List<MailMergeField>();
        private readonly Document doc;

        internal MailMergeFields(Document doc) { this.doc = doc; }

        public int Count { get { return List.Count; } }
        public IEnumerator GetEnumerator() { return List.OrderBy(f => f.Range.start).ToList().GetEnumerator(); }

        /// <summary>Puts a MERGEFIELD in place of the range; it shows «Name» until its text is edited.</summary>
        public MailMergeField Add(Range Range, string Name)
        {
            string shown = "\u00AB" + Name + "\u00BB";
            int s = Range.start;
            doc.Replace(Range.start, Range.end, shown);
            return Insert(s, s + shown.Length, " MERGEFIELD " + Name + " ");
        }

        internal MailMergeField Insert(int start, int end, string code)
        {
            var field = new MailMergeField(doc, start, end, code);
            List.Add(field);
            return field;
        }
    }

    /// <summary>A field: its code (Code.Text) is kept apart from the text it shows in the document.</summary>
    public class MailMergeField
    {
        internal readonly Range Range;
        internal string code;

        internal MailMergeField(Document doc, int start, int end, string code)
        {
            Range = new Range(doc, start, end);
            this.code = code;
            Code = new Range(doc, 0, 0, this);
        }

        public Range Code { get; private set; }
        public void Select() { Range.Select(); }
    }

    public class InlineShapes : IEnumerable
    {
        internal readonly List<InlineShape> List = new List<InlineShape>();
        private readonly Document doc;

        internal InlineShapes(Document doc) { this.doc = doc; }

        public int Count { get { return List.Count; } }
        public IEnumerator GetEnumerator() { return List.OrderBy(s => s.Range.start).ToList().GetEnumerator(); }

        /// <summary>Embeds the picture in place of Range; without a Range Word puts it at the start of the document.</summary>
        public InlineShape AddPicture(string FileName, object LinkToFile = null, object SaveWithDocument = null, object Range = null)
        {
            byte[] bytes = System.IO.File.ReadAllBytes(FileName);
            var at = Range as Range;
            int s = at != null ? at.start : 0;
            doc.Replace(s, at != null ? at.end : s, WordFile.ShapeChar.ToString());
            return Insert(s, bytes, WordFile.ContentType(bytes), null);
        }

        internal InlineShape Insert(int position, byte[] bytes, string type, string title, long widthEmu = 0, long heightEmu = 0)
        {
            var shape = new InlineShape(new Range(doc, position, position + 1), bytes, type, title, widthEmu, heightEmu);
            List.Add(shape);
            return shape;
        }
    }

    public class InlineShape
    {
        internal readonly Range Range;
        internal readonly byte[] Bytes;
        internal readonly string Type;
        internal readonly long WidthEmu, HeightEmu;

        internal InlineShape(Range range, byte[] bytes, string type, string title, long widthEmu, long heightEmu)
        {
            Range = range;
            Bytes = bytes;
            Type = type;
            Title = title ?? "";
            if (widthEmu <= 0 || heightEmu <= 0)
            {
                // Pictures are placed at their size at 96 dpi (9525 EMU a pixel); one System.Drawing
                // cannot read is placed as an inch square.
                widthEmu = heightEmu = 914400;
                try
                {
                    using (var image = System.Drawing.Image.FromStream(new System.IO.MemoryStream(bytes)))
                    {
                        widthEmu = image.Width * 9525L;
                        heightEmu = image.Height * 9525L;
                    }
                }
                catch (ArgumentException) { }
            }
            WidthEmu = widthEmu;
            HeightEmu = heightEmu;
        }

        public string Title { get; set; }
    }
}
