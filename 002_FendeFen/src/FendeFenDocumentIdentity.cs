using System;
using System.Collections.Generic;
using Word = Microsoft.Office.Interop.Word;
using Office = Microsoft.Office.Core;

namespace FendeFen
{
    /// <summary>
    /// A Word document's identity, carried INSIDE the Word file itself as a GUID in a
    /// Custom XML Part, so moving or renaming the document keeps it.
    /// </summary>
    public static class FendeFenDocumentIdentity
    {
        /// <summary>Namespace of the part we own; documents can carry their own others.</summary>
        public const string Namespace = "urn:fendefen:document:v1";

        /// <summary>
        /// Reads the GUID from our Custom XML Part, addressed by local-name() so prefix
        /// mappings are never the issue. Empty when absent or unreadable.
        /// </summary>
        public static string TryGet(Word.Document document)
        {
            if (document == null) return "";
            try
            {
                foreach (Office.CustomXMLPart part in document.CustomXMLParts.SelectByNamespace(Namespace))
                {
                    // The first part in our namespace holding a non-blank documentId wins; if
                    // several parts exist, later ones are ignored.
                    Office.CustomXMLNode node = part.SelectSingleNode("//*[local-name()='documentId']");
                    if (node != null && !string.IsNullOrWhiteSpace(node.Text))
                        return node.Text.Trim();
                }
            }
            catch (Exception) { }
            return "";
        }

        /// <summary>Returns the document's existing GUID, minting and stamping one when absent.
        /// Reports whether it stamped one.</summary>
        public static string GetOrCreate(Word.Document document, out bool stamped)
        {
            stamped = false;
            if (document == null) return "";
            string existing = TryGet(document);
            // An existing identity is returned unchanged and stamped stays false; only a missing
            // or blank one mints a new GUID.
            if (!string.IsNullOrEmpty(existing)) return existing;

            // Format "N" yields 32 hex digits with no hyphens or braces, the form written into the
            // part and later read back.
            string fresh = Guid.NewGuid().ToString("N");
            try
            {
                // The GUID is plain hex, so concatenating it into the XML needs no escaping.
                document.CustomXMLParts.Add("<fendefen xmlns=\"" + Namespace + "\"><documentId>" + fresh + "</documentId></fendefen>");
                stamped = true;
                return fresh;
            }
            catch (Exception) { return ""; }
        }

        /// <summary>Replaces any existing GUID with a fresh one.</summary>
        public static string Restamp(Word.Document document, out string problem)
        {
            problem = null;
            if (document == null) { problem = "there is no active document"; return ""; }

            string fresh = Guid.NewGuid().ToString("N");
            try
            {
                Office.CustomXMLParts ours = document.CustomXMLParts.SelectByNamespace(Namespace);
                // Indexes run 1..Count, and the loop goes downward so each deletion cannot shift
                // the index of a part not yet visited.
                for (int i = ours.Count; i >= 1; i--)
                    ours[i].Delete();
                // Old parts are deleted before the new one is added, so TryGet afterwards finds
                // only the fresh GUID. If a delete throws, the add is skipped and the document may
                // be left without any identity.
                document.CustomXMLParts.Add("<fendefen xmlns=\"" + Namespace + "\"><documentId>" + fresh + "</documentId></fendefen>");
                return fresh;
            }
            catch (Exception ex)
            {
                // The empty return paired with a message tells the caller nothing was stamped.
                problem = ex.Message;
                return "";
            }
        }

        /// <summary>Removes our parts; reports whether any were removed.</summary>
        public static bool Strip(Word.Document document)
        {
            if (document == null) return false;
            bool removed = false;
            try
            {
                Office.CustomXMLParts ours = document.CustomXMLParts.SelectByNamespace(Namespace);
                for (int i = ours.Count; i >= 1; i--)
                {
                    ours[i].Delete();
                    // Set per deletion, so a failure midway still reports true when earlier parts
                    // were removed.
                    removed = true;
                }
            }
            catch (Exception) { }
            return removed;
        }
    }
    /// <summary>One proposed decision.</summary>
    public class McpDecisionDraft
    {
        public string Label = "";
        public string Rationale = "";
        public string Text = "";

        /// <summary>
        /// What the button shows. When the label is empty it falls back to the first line
        /// of the text.
        /// </summary>
        public string DisplayLabel
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Label)) return Trim(Label);
                // Normalising CR to LF lets a single search for LF find the first line break,
                // whether the text uses CRLF, CR or LF.
                string flat = (Text ?? "").Replace("\r", "\n");
                int cut = flat.IndexOf('\n');
                string firstLine = cut >= 0 ? flat.Substring(0, cut) : flat;
                // Trailing colons and dashes are removed so a heading such as "Option A:" reads as
                // a clean label.
                firstLine = firstLine.Trim().TrimEnd(':', '-', '–', '—', ' ');
                return firstLine.Length > 0 ? Trim(firstLine) : "";
            }
        }

        // Long enough for a sentence, short enough for the badge: it is cut at a word and
        // ellipsised rather than allowed to stretch the button.
        private static string Trim(string label)
        {
            label = label.Trim();
            if (label.Length <= 64) return label;
            int at = label.LastIndexOf(' ', 63);
            // Cuts at the last space within the first 64 characters when that space lies past
            // position 24; otherwise a hard cut at 63 keeps a short first word from leaving a
            // stub. Example: an 80-character label with its last early space at 50 becomes 50
            // characters plus the ellipsis.
            return label.Substring(0, at > 24 ? at : 63).TrimEnd() + "…";
        }
    }

    /// <summary>One decision, possibly grouped from several drafts.</summary>
    public class McpDecision
    {
        public string Question = "";
        public List<McpDecisionDraft> Drafts = new List<McpDecisionDraft>();

        /// <summary>Identity of the card: the question and the drafts' texts.</summary>
        public string Signature
        {
            get
            {
                var parts = new List<string> { Question ?? "" };
                foreach (var draft in Drafts) parts.Add(draft.Text ?? "");
                // The "--" separator keeps the drafts' texts apart, so identical texts split
                // differently give different signatures.
                return string.Join("\n--\n", parts);
            }
        }
    }

    /// <summary>One chat message from a poll.</summary>
    public class McpChatMessage
    {
        public int Id;
        public string Role = "";
        public string Speaker = "";
        public string Text = "";
        public string Html = "";
    }

    /// <summary>Result of one poll.</summary>
    public class McpPollResult
    {
        public McpDecision Decision;
        public List<McpChatMessage> Messages = new List<McpChatMessage>();
        public string RunState = "idle";

        public bool IsRunning;
        public int TokensSpent;
        public int TokensNext;
        public int TokensWindow;
    }

    /// <summary>
    /// How long this conversation is kept - what the user chooses, per conversation.
    /// </summary>
    public class McpRetention
    {
        public string Key;
        public string Label;
        public string Promise;
        public override string ToString() => Label ?? "";

        /// <summary>
        /// A new array each call, so callers cannot alter the shared list.
        /// </summary>
        public static McpRetention[] All { get { return new[] { Normal, NoLearning, NoRecord }; } }

        public static McpRetention FromKey(string key)
        {
            foreach (var r in All)
                if (string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)) return r;
            // Unknown, null or empty keys fall back to Normal, the least restrictive level.
            return Normal;
        }

        public static readonly McpRetention Normal = new McpRetention {
            Key = "normal", Label = "Level 1 - normal",
            Promise = "Kept as usual, and the AI may learn from it." };
        public static readonly McpRetention NoLearning = new McpRetention {
            Key = "no_learning", Label = "Level 2 - don't learn from this chat",
            Promise = "The conversation is kept and reviewable, but nothing from it is "
                + "written into the AI's memory." };
        public static readonly McpRetention NoRecord = new McpRetention {
            Key = "no_record", Label = "Level 3 - erase this chat when I close the document",
            Promise = "This chat IS stored in FendeFen while you work - the AI needs the "
                + "thread to answer follow-up questions - and is erased when you close "
                + "the document. The record that a chat happened remains; what was said "
                + "does not. Nothing is learned from it, and the AI can only read." };
    }

    /// <summary>A resumed chat.</summary>
    public class McpResumedChat
    {
        public int ChatId;
        public int PersonaId;
        public string PrivacyLevel = "normal";
    }

    /// <summary>A project or document, for the pickers.</summary>
    public class McpNamedRecord
    {
        public int Id;
        public string Name;
        public override string ToString() { return Name ?? ""; }
    }
}
