using System;
using System.Text;

namespace FendeFen
{
    public enum InsertMode
    {
        Insert,
        Replace
    }

    /// <summary>
    /// Placing a chat answer into the document. The placement fails with a
    /// reason rather than guessing when there is no open document or no
    /// readable cursor.
    /// </summary>
    public static class FendeFenDocumentInsert
    {
        /// <summary>
        /// The answer reduced to what Word will reproduce faithfully: line endings
        /// become Word's paragraph mark "\r", tabs are kept and every other control
        /// character is dropped.
        /// </summary>
        public static string ForWord(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";

            // "\r\n" is handled first so it becomes one paragraph mark, not two.
            string unified = text.Replace("\r\n", "\r").Replace("\n", "\r");
            var b = new StringBuilder(unified.Length);
            foreach (char c in unified)
            {
                // Drops characters such as form feeds and vertical tabs that Word would treat as
                // page or line breaks.
                if (c == '\r' || c == '\t' || !char.IsControl(c)) b.Append(c);
            }
            return b.ToString();
        }

        /// <summary>
        /// A placeholder token still left in the text, if any.
        /// </summary>
        public static string UnresolvedPlaceholder(string text)
        {
            return FendeFenPlaceholders.FindToken(text);
        }

        public static string DescribeSelection(string selected)
        {
            string s = (selected ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            while (s.Contains("  ")) s = s.Replace("  ", " ");
            if (s.Length == 0) return "";
            // 40 characters at most; "a  b\r\nc" becomes "a b c".
            return s.Length > 40 ? s.Substring(0, 40) + "..." : s;
        }

        /// <summary>
        /// Writes the text at the cursor. Insert places it after the current
        /// selection; otherwise it replaces the selection. The cursor is left
        /// after the written text.
        /// </summary>
        public static bool Write(Microsoft.Office.Interop.Word.Application app, string text,
                                 InsertMode mode, out string problem)
        {
            problem = null;
            string w = ForWord(text);
            // Checked before touching Word, so an empty answer never alters the document.
            if (w.Length == 0) { problem = "there was nothing to insert"; return false; }

            try
            {
                if (app == null || app.Documents.Count == 0)
                { problem = "no document is open"; return false; }

                var sel = app.Selection;
                if (sel == null || sel.Range == null)
                { problem = "Word did not report a cursor position"; return false; }

                var r = sel.Range;
                if (mode == InsertMode.Insert)
                {
                    // Keep the selection and write after it.
                    object toEnd = Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd;
                    r.Collapse(ref toEnd);
                }

                // In replace mode this overwrites the whole selection; with a collapsed cursor it
                // is a plain insert.
                r.Text = w;

                object end = Microsoft.Office.Interop.Word.WdCollapseDirection.wdCollapseEnd;
                // Collapsing to the end before Select leaves the cursor after the text instead of
                // selecting it.
                r.Collapse(ref end);
                r.Select();
                return true;
            }
            catch (Exception e)
            {
                // Word COM errors are passed back as the reason instead of reaching the panel.
                problem = e.Message;
                return false;
            }
        }
    }
}
