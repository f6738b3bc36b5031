/*
 * Splits a pasted chat answer into options opened by lines of three or more '=' and OPTION,
 * keeping text before the first option and after an END OPTIONS line apart. Parse first unifies
 * line ends and repairs escaped placeholders, then walks the lines once. Each new option line, the
 * end line or the end of input hands the open option to Close, which strips a surrounding ```
 * fence and supplies a default title. A document tag line is recorded and dropped from Text.
 */
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FendeFen
{
    // ---------------------------------------------------------------------
    //  Reading back what was pasted into the answer box.
    //  Deliberately forgiving: the person copies from a chat window and can
    //  easily leave a ``` fence, an indented or emphasised marker, text
    //  before or after the options, or the document tag. None of those should
    //  stop a perfectly good answer from landing in the document.
    // ---------------------------------------------------------------------
    public static class FendeFenPasteBack
    {
        /// <summary>
        /// Leading quote, heading, emphasis or backtick marks are allowed; the marker is a number
        /// or one letter, one punctuation mark after it is skipped, and the rest is the title, e.g.
        /// '** === OPTION b: Short ===' gives marker B after uppercasing and title Short.
        /// </summary>
        static readonly Regex OptionLine = new Regex(
            @"^[\s>#*_`]*={3,}\s*OPTION\s+([0-9]+|[A-Za-z])\b\s*[^\w\s]?\s*(.*?)\s*=*[\s*_`]*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        static readonly Regex EndLine = new Regex(
            @"^[\s>#*_`]*={3,}\s*END\s+OPTIONS\s*=*[\s*_`]*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        static readonly Regex DocumentLine = new Regex(
            @"^[\s>#*_`]*={3,}\s*FendeFen\s+document\s+([0-9A-Za-z]{6,})\s*=*[\s*_`]*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // A placeholder with its brackets escaped by a chat client: \[\[E1\]\]
        static readonly Regex EscapedPlaceholder = new Regex(
            @"\\\[\\\[\s*(E\d+)(?:[^\[\]\p{Cc}\p{L}\p{N}][^\[\]\p{Cc}]{0,60}?)?\s*\\\]\\\]",
            RegexOptions.Compiled);

        static readonly Regex Fence = new Regex(@"^\s*```");

        public static PastedAnswer Parse(string pasted)
        {
            var answer = new PastedAnswer();
            if (string.IsNullOrWhiteSpace(pasted)) return answer;

            string nl = "\n";
            string full = pasted.Replace("\r\n", nl).Replace('\r', '\n');

            // Repair escaped placeholders BEFORE any other parsing. An AI
            // never produces this; a chat client escaping brackets does.
            int repaired = 0;
            full = EscapedPlaceholder.Replace(full, m =>
            {
                repaired++;
                return "[[" + m.Groups[1].Value + "]]";
            });
            if (repaired > 0) answer.Notes.Add(repaired + " placeholder(s) arrived with escaped brackets and were repaired");

            // Text keeps the whole repaired paste, options included, so it still holds the answer
            // when no marker is found.
            answer.Text = full.Trim();

            var before = new StringBuilder();
            var after = new StringBuilder();
            StringBuilder body = null;
            PastedOption option = null;
            bool optionsOpened = false;

            foreach (var line in full.Split('\n'))
            {
                var doc = DocumentLine.Match(line);
                if (doc.Success)
                {
                    // Only the first tag counts; later tag lines are skipped as well.
                    if (answer.DocumentTag.Length == 0) answer.DocumentTag = doc.Groups[1].Value.ToLowerInvariant();
                    continue;
                }

                var match = OptionLine.Match(line);
                if (match.Success)
                {
                    Close(option, body, answer);
                    option = new PastedOption { Marker = match.Groups[1].Value.ToUpperInvariant(), Title = match.Groups[2].Value.Trim() };
                    body = new StringBuilder();
                    continue;
                }

                // An END line outside an option is ordinary text; after one, lines go to After,
                // though a later OPTION line still opens a new option.
                if (option != null && EndLine.IsMatch(line))
                {
                    Close(option, body, answer);
                    option = null;
                    optionsOpened = true;
                    continue;
                }

                if (option != null) body.Append(line).Append(nl);
                else if (optionsOpened) after.Append(line).Append(nl);
                else before.Append(line).Append(nl);
            }

            if (option != null)
            {
                Close(option, body, answer);
                answer.Notes.Add("the answer had no end marker, so anything the AI wrote after the last option is part of it");
            }

            answer.Before = before.ToString().Trim();
            answer.After = after.ToString().Trim();
            // Every line matching the tag pattern goes from Text, not just the first.
            if (answer.DocumentTag.Length > 0)
                answer.Text = string.Join(nl, answer.Text.Split('\n')
                    .Where(l => !DocumentLine.IsMatch(l))).Trim();
            return answer;
        }

        static void Close(PastedOption option, StringBuilder body, PastedAnswer answer)
        {
            if (option == null) return;
            option.Text = StripFence(body.ToString().Trim());
            if (option.Title.Length == 0) option.Title = "Option " + option.Marker;
            answer.Options.Add(option);
        }

        static string StripFence(string body)
        {
            var lines = body.Split('\n').ToList();
            // A body is unwrapped only when its first and last lines both start with ```, e.g. a
            // three-line fenced block keeps its middle line; a lone fence line stays.
            if (lines.Count >= 2 && Fence.IsMatch(lines[0]) && Fence.IsMatch(lines[lines.Count - 1]))
                return string.Join("\n", lines.Skip(1).Take(lines.Count - 2)).Trim();
            return body;
        }
    }
}
