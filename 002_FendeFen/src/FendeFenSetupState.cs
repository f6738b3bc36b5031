using System;
using System.Globalization;

namespace FendeFen
{
    /// <summary>
    /// Whether the compact setup section shows, decided once and in one place.
    ///
    /// It used to be decided twice -- SetMode collapsed and auto-revealed, and Redacting
    /// auto-hid -- and the two could disagree: collapsing a stale-but-now-clean pane still
    /// rendered the section until something called LayoutSetupSection again, so it was down to
    /// timing whether the pane looked collapsed. A reviewer found the concrete case. Every input
    /// now changes THIS object and nothing else, and the pane paints once from it.
    /// </summary>
    public class FendeFenSetupState
    {
        public int Residue { get; private set; }
        public bool Accepted { get; private set; }

        /// <summary>
        /// A person's deliberate say-so. It overrides the residue rule because the rule's own success
        /// case contradicts it: "rerun to check it worked" leaves residue too, by design, and a button
        /// that opens something the pane then closed again punished exactly the person doing the
        /// normal thing. Cleared when the draft redacts to something else, so a stale choice cannot
        /// ride along -- the inspector stays with its finding.
        /// </summary>
        public bool? Manual { get; private set; }

        /// <summary>
        /// With nothing to check, there is nothing for the section to show -- and it DID show:
        /// three checkboxes, one of them a red "-", about a command nobody had typed.
        /// </summary>
        public bool Redacting { get; private set; }

        /// <summary>
        /// What the backend will do with this matter's retained text. Not ours to decide: it comes
        /// from the server and the person's preferences, and the pane only says it. "normal" shows
        /// nothing; the other two are said on the summary line, because they change the state of
        /// the world rather than this panel.
        /// </summary>
        public string Retention { get; private set; }

        public FendeFenSetupState()
        {
            // -1 means no redaction has been checked yet, which ShouldShow treats as "show".
            Residue = -1;
            Redacting = true;
            Retention = "normal";
        }

        public void SetRetention(string retention)
        {
            // Null or empty becomes "normal"; any other unknown value is kept and gives no
            // retention note.
            Retention = string.IsNullOrEmpty(retention) ? "normal" : retention;
        }

        public void SetRedacting(bool redacting)
        {
            Redacting = redacting;
        }

        public void NoteRedaction(int residue)
        {
            // A different result is a different situation needing fresh judgement: acceptance is
            // for one residue as inspected, so any change clears it and the section re-opens. The
            // same rule clears a manual choice, for the same reason.
            if (residue != Residue)
            {
                Accepted = false;
                Manual = null;
            }
            Residue = residue;
        }

        public void AcceptResidue()
        {
            Accepted = true;
        }

        /// <summary>
        /// The reopen and restore buttons set this. Cleared whenever the residue changes, so the
        /// choice lasts only as long as the redaction it was made about.
        /// </summary>
        public void SetManual(bool show)
        {
            Manual = show;
        }

        public bool ShouldShow
        {
            get
            {
                // A manual choice wins over everything, including not redacting.
                if (Manual.HasValue) return Manual.Value;
                if (!Redacting) return false; // nothing to check, nothing to show
                // Clean hides, and so does accepted residue. Unchecked (-1) shows: the default
                // is to redact before sending, so the first screen is "start here", not a
                // complaint, and the user still decides what the section is worth.
                return !(Residue == 0 || (Residue > 0 && Accepted));
            }
        }

        private string RetentionNote()
        {
            // Both phrase what the BACKEND does with this matter's text, and the two promises
            // have to agree, so they are named once, here. "normal" says nothing.
            if (Retention == "no_record") return "   -   erased on close";
            if (Retention == "no_learning") return "   -   not learned from";
            return "";
        }

        public string Summary(string matterName)
        {
            return Summary(matterName, null);
        }

        public string Summary(string matterName, string tokenNote)
        {
            string basis = string.IsNullOrEmpty(matterName) ? "No case selected" : matterName;

            // Sending unredacted is the consequential act this pane otherwise buries two lines
            // down, so it belongs on the first thing a person reads.
            if (!Redacting)
            {
                // The token tail belongs on this line too: it is about the case, and growing
                // the fixed consequence line would cost the transcript the room it needs.
                return basis + "   -   NOT REDACTED" + RetentionNote() + Tail(tokenNote);
            }

            // Residue -1 adds nothing, so an unchecked draft shows only the case name.
            if (Residue > 0)
            {
                basis += string.Format("   -   {0} residue{1}",
                    Residue, Accepted ? " (accepted)" : " to review");
            }
            else if (Residue == 0)
            {
                basis += "   -   redaction clean";
            }

            return basis + RetentionNote() + Tail(tokenNote);
        }

        /// <summary>
        /// An optional note appended to the summary line; nothing when there is none.
        /// </summary>
        private static string Tail(string note)
        {
            return string.IsNullOrEmpty(note) ? "" : "   -   " + note;
        }

        /// <summary>
        /// What this matter's work has cost, on the one line that is always on screen -- because
        /// the number was never too technical, it was buried: behind the chat header and behind
        /// Advanced. "spent" is the cumulative story; "next" is the best guess at what the next
        /// reply reloads, which only means something against the window it is judged against.
        /// </summary>
        public static string TokenNote(int spent, int next, int window)
        {
            // With nothing spent and no estimate the note is empty, and Tail then adds nothing to
            // the summary.
            if (spent <= 0 && next <= 0) return "";
            string note = Short(spent) + " spent";
            if (next > 0)
            {
                note += ", next ~" + Short(next);
                // The window is shown only alongside an estimate, since it is the measure for
                // next, not for spent.
                if (window > 0) note += " of " + Short(window);
            }
            return note;
        }

        private static string Short(int n)
        {
            if (n <= 0) return "0";
            if (n < 1000) return n.ToString(CultureInfo.InvariantCulture);
            // 1 to 9.9k keeps one decimal, e.g. 4250 gives "4.3k"; from 10000 it rounds to whole
            // thousands, e.g. 12600 gives "13k".
            if (n < 10000) return (n / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "k";
            return ((int)Math.Round(n / 1000.0)).ToString(CultureInfo.InvariantCulture) + "k";
        }
    }
}
