// Stand-in for Outlook's object model (Microsoft.Office.Interop.Outlook), the members the Outlook
// add-in calls: `new Application()` reaches the one running Outlook (shared state, as through
// COM), its explorer's Selection (1-based) and active inspector, and mail items with sender,
// subject, sent time, body and categories that SaveAs writes as an Outlook .msg (through MsgKit)
// and whose inspector's WordEditor is a Word document of the body (SaveAs2 to PDF).
// The host (or a test) puts mails in view: `new MailItem { ... }`, then
// ActiveExplorer().ClearSelection() / AddToSelection(mail), or opens one in a mail window with Display().
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlSaveAsType { olMSG = 3 }

    public class Application
    {
        // One Outlook runs per user: every Application reaches the same explorer.
        private static readonly Explorer explorer = new Explorer();
        internal static Inspector inspector;

        public Explorer ActiveExplorer() { return explorer; }

        /// <summary>The mail window opened last by Display, or null while none is open.</summary>
        public Inspector ActiveInspector() { return inspector; }
    }

    public class Explorer
    {
        internal Explorer() { Selection = new Selection(); }

        public Selection Selection { get; private set; }
        public void AddToSelection(object Item) { if (!Selection.Items.Contains(Item)) Selection.Items.Add(Item); }
        public void ClearSelection() { Selection.Items.Clear(); }
    }

    public class Selection
    {
        internal readonly List<object> Items = new List<object>();

        internal Selection() { }

        public int Count { get { return Items.Count; } }

        public object this[object Index]
        {
            get
            {
                int i = Convert.ToInt32(Index);
                if (i < 1 || i > Items.Count) throw new COMException("Array index out of bounds.");
                return Items[i - 1];
            }
        }
    }

    public class Inspector
    {
        private Microsoft.Office.Interop.Word.Document editor;

        internal Inspector(object item) { CurrentItem = item; }

        public object CurrentItem { get; private set; }

        /// <summary>The message body as a Word document, as Outlook's editor is one.</summary>
        public object WordEditor
        {
            get
            {
                if (editor == null)
                {
                    editor = new Microsoft.Office.Interop.Word.Document(new Microsoft.Office.Interop.Word.Application(), "Message");
                    var mail = CurrentItem as MailItem;
                    editor.Content.Text = (mail == null ? "" : mail.Body ?? "").Replace("\r\n", "\r").Replace('\n', '\r');
                }
                return editor;
            }
        }
    }

    public class MailItem
    {
        public MailItem()
        {
            SentOn = new DateTime(4501, 1, 1);
            SenderName = SenderEmailAddress = Subject = Body = To = Categories = "";
        }

        public DateTime SentOn { get; set; }
        public string SenderName { get; set; }
        public string SenderEmailAddress { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public string Categories { get; set; }

        public Inspector GetInspector { get { return new Inspector(this); } }

        /// <summary>Opens the mail in a window of its own, which becomes the active inspector.</summary>
        public void Display() { Application.inspector = new Inspector(this); }

        /// <summary>The mail is held in memory, so what was set on it is kept already.</summary>
        public void Save() { }

        /// <summary>Writes the mail to Path as an Outlook .msg (the type the add-in asks for).</summary>
        public void SaveAs(string Path, object Type)
        {
            using (var email = new MsgKit.Email(new MsgKit.Sender(SenderEmailAddress, SenderName), Subject))
            {
                foreach (string to in To.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    email.Recipients.AddTo(to.Trim());
                email.SentOn = SentOn;
                email.BodyText = Body;
                email.Save(Path);
            }
        }
    }
}
