using System.Collections.Generic;
using System.Net;
using System.Text;

namespace FendeFen
{
    /// <summary>
    /// One slice of an article: its own heading and text, so the lawyer can pick
    /// the part of a long article that answers the question.
    /// </summary>
    public class TextSection
    {
        public string Title = "";
        public string Text = "";
        public string Note = "";
        /// <summary>Already placed, so it is shown with a tick.</summary>
        public bool Placed;

        public override string ToString()
            => (Placed ? "✓ " : "") + (string.IsNullOrEmpty(Title) ? "(opening)" : Title);
    }

    /// <summary>HTML reduced to plain text, whole or split into sections at its headings.</summary>
    public static class FendeFenHtmlToText
    {
        /// <summary>Everything as one text: each section's title and text in turn.</summary>
        public static string Convert(string html)
        {
            var parts = Split(html);
            var all = new StringBuilder();
            foreach (var p in parts)
            {
                if (!string.IsNullOrEmpty(p.Title)) all.Append(p.Title).Append("\n\n");
                if (!string.IsNullOrEmpty(p.Text)) all.Append(p.Text).Append("\n\n");
            }
            return Tidy(all.ToString());
        }

        /// <summary>
        /// Splits the article at its h1-h6 headings, so each heading (an article of
        /// a law, a section of a judgment) becomes its own entry in a list the
        /// lawyer can pick from one at a time instead of pasting the whole text.
        /// </summary>
        public static List<TextSection> Split(string html)
        {
            var sections = new List<TextSection>();
            var current = new TextSection();
            var body = new StringBuilder();
            var head = new StringBuilder();
            bool inHead = false;

            // Open lists: whether each is ordered, and its item counter.
            var ordered = new Stack<bool>();
            var number = new Stack<int>();

            int i = 0;
            html = html ?? "";
            while (i < html.Length)
            {
                char c = html[i];
                if (c != '<')
                {
                    (inHead ? head : body).Append(c);
                    i++;
                    continue;
                }

                int close = html.IndexOf('>', i);
                // An unclosed '<' at the end is kept as text rather than dropped.
                if (close == -1) { (inHead ? head : body).Append(html.Substring(i)); break; }

                string raw = html.Substring(i + 1, close - i - 1).Trim();
                i = close + 1;

                bool endTag = raw.StartsWith("/");
                // "br/" and "/p" both yield their bare name; unknown tags fall through the switch
                // and vanish, leaving their inner text.
                string name = (endTag ? raw.Substring(1) : raw)
                              .Split(new[] { ' ', '\t', '\n', '/' })[0].ToLowerInvariant();

                switch (name)
                {
                    case "h1": case "h2": case "h3": case "h4": case "h5": case "h6":
                        if (!endTag)
                        {
                            // A new section starts; the text so far closes the current one.
                            current.Text = Tidy(Decode(body.ToString()));
                            // Empty sections, such as nothing before the first heading, are not
                            // added.
                            if (!string.IsNullOrEmpty(current.Title) || !string.IsNullOrEmpty(current.Text))
                                sections.Add(current);
                            current = new TextSection();
                            body.Clear();
                            head.Clear();
                            inHead = true;
                        }
                        else
                        {
                            // The heading's text becomes the section's title.
                            current.Title = Tidy(Decode(head.ToString()));
                            inHead = false;
                        }
                        break;

                    case "br":
                        body.Append('\n');
                        break;

                    case "hr":
                    case "p": case "div": case "pre": case "blockquote":
                        body.Append("\n\n");
                        break;

                    case "ul": case "ol":
                        if (endTag)
                        {
                            // A stray closing tag with no open list is ignored so the stacks never
                            // underflow.
                            if (ordered.Count > 0) { ordered.Pop(); number.Pop(); }
                            body.Append('\n');
                        }
                        else
                        {
                            ordered.Push(name == "ol");
                            number.Push(0);
                            body.Append('\n');
                        }
                        break;

                    case "li":
                        if (endTag) break;
                        body.Append('\n');
                        if (ordered.Count > 0 && ordered.Peek())
                        {
                            // Counter of the innermost list; "<ol><li>a<li>b" gives "1. a" and "2.
                            // b".
                            int n = number.Pop() + 1;
                            number.Push(n);
                            body.Append(n).Append(". ");
                        }
                        else body.Append("- ");
                        break;

                    case "tr":
                        body.Append('\n');
                        break;

                    // A tab before each table cell.
                    case "td": case "th":
                        if (!endTag) body.Append('\t');
                        break;
                }
            }

            // The last section gets no following heading to close it, so it is closed here.
            current.Text = Tidy(Decode(body.ToString()));
            if (!string.IsNullOrEmpty(current.Title) || !string.IsNullOrEmpty(current.Text))
                sections.Add(current);
            return sections;
        }

        /// <summary>
        /// Decoding comes after the tags are gone, so an encoded "&amp;lt;" is not taken for a tag;
        /// no-break spaces become plain spaces so Tidy can trim them.
        /// </summary>
        static string Decode(string txt) => WebUtility.HtmlDecode(txt ?? "")
                                                      .Replace('\u00A0', ' ');

        static string Tidy(string txt)
        {
            // Breaks become "\n", trailing spaces go and runs of blank lines
            // shrink to one.
            txt = (txt ?? "").Replace("\r\n", "\n").Replace('\r', '\n');
            var lines = txt.Split('\n');
            var sb = new StringBuilder();
            int blank = 0;
            foreach (var raw in lines)
            {
                var line = raw.TrimEnd();
                if (line.Trim().Length == 0)
                {
                    blank++;
                    // A blank run of any length leaves one empty line.
                    if (blank <= 1) sb.Append('\n');
                }
                else
                {
                    blank = 0;
                    sb.Append(line).Append('\n');
                }
            }
            // Leading and trailing breaks and spaces go, so a section never starts or ends blank.
            return sb.ToString().Trim('\n', ' ');
        }
    }
}
