using System;
using System.Text;

namespace FendeFen
{
    /// <summary>
    /// Builds the text sent to the assistant: the document extract, the
    /// selected passage and the lawyer's question, between fixed delimiters.
    /// </summary>
    public static class FendeFenChatPayload
    {
        /// <summary>
        /// QuestionFrom finds the question by the last occurrence of this text, so changing it
        /// breaks reading payloads composed with the old delimiter.
        /// </summary>
        public const string ExtractEnd = "--- END OF EXTRACT ---";
        const    string ExtractStart   = "--- DOCUMENT EXTRACT ---";

        public const string  SelectionEnd   = "--- END OF SELECTION ---";
        const    string SelectionStart    = "--- SELECTED FROM THE DOCUMENT ---";
        /// <summary>
        /// The question as it is; with a selection, the question preceded by
        /// the selected passage and an explanation of it.
        /// </summary>
        public static string ComposeQuestion(string question, string selection = null)
        {
            // A blank or whitespace-only selection adds nothing; the question goes alone, null
            // becoming "".
            if (string.IsNullOrWhiteSpace(selection))
                return question ?? "";

            var b = new StringBuilder();
            b.AppendLine("The lawyer is asking about the passage below, which they have selected in");
            b.AppendLine("their document. The full current document is already in your context -");
            b.AppendLine("consult it for definitions and cross-references before answering.");
            b.AppendLine();
            b.AppendLine(SelectionStart);
            // Trimmed so stray line breaks from the Word selection do not sit next to the
            // delimiters.
            b.AppendLine(selection.Trim());
            b.AppendLine(SelectionEnd);
            b.AppendLine();
            b.AppendLine(question ?? "");
            return b.ToString();
        }

        /// <summary>
        /// Redaction is assumed unless the caller says otherwise, so the token instructions go
        /// along by default.
        /// </summary>
        public static string Compose(string documentText, string question, bool redacted = true)
        {
            var b = new StringBuilder();
            if (redacted)
            {
                b.AppendLine("The document extract below was redacted on the client before it reached you.");
                b.AppendLine("Tokens of the form [[E1]], [[E2]] are opaque identifiers standing in for names and");
                b.AppendLine("identifiers that may not leave the law firm. Treat each token as a distinct entity,");
                b.AppendLine("reason about them normally, and reuse the exact token verbatim in your answer.");
                b.AppendLine("Never guess what a token stands for.");
                b.AppendLine("A token may carry a role after its number, like [[E4-Client]]: the role is how the lawyer");
                b.AppendLine("sees that party, the number is still its identity.");
            }
            else
            {
                b.AppendLine("The document extract below is reproduced as it stands.");
            }
            b.AppendLine();
            b.AppendLine(ExtractStart);
            b.AppendLine(documentText ?? "");
            b.AppendLine(ExtractEnd);
            b.AppendLine();
            b.AppendLine(question ?? "");
            return b.ToString();
        }

        /// <summary>The part of a composed prompt that is the lawyer's own
        /// request: the text after the closing delimiter of the document extract,
        /// or after the closing delimiter of the selection when there is no
        /// extract, or else the whole payload.</summary>
        public static string QuestionFrom(string payload)
        {
            payload = payload ?? "";
            // LastIndexOf, so the same delimiter text quoted inside the document extract does not
            // end the search too early.
            int end = payload.LastIndexOf(ExtractEnd, StringComparison.Ordinal);
            if (end >= 0)
                return payload.Substring(end + ExtractEnd.Length).Trim();
            end = payload.LastIndexOf(SelectionEnd, StringComparison.Ordinal);
            if (end >= 0)
                return payload.Substring(end + SelectionEnd.Length).Trim();
            return payload.Trim();
        }
    }
}
