using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace FendeFen
{
    // ---------------------------------------------------------------------
    //  Everything that arrives as "text" is cleaned here, once, before it is
    //  handed to the model.
    //
    //  The quiet failure this prevents: a PDF can carry the letters f,i,f,l
    //  as a single ligature glyph. A person's surname must then come out in
    //  plain letters, as a human would spell it, or it does not match and is
    //  never redacted. The same goes for an invisible character, which a
    //  reader never sees and a match never expects.
    // ---------------------------------------------------------------------
    public static class FendeFenTextNormaliser
    {
        /// <summary>
        /// Ligatures expand to several letters, so the text can grow; the builder below reserves a
        /// little extra room.
        /// </summary>
        static readonly Dictionary<char, string> Ligatures = new Dictionary<char, string>
        {
            { '\uFB00', "ff" }, { '\uFB01', "fi" }, { '\uFB02', "fl" },
            { '\uFB03', "ffi" }, { '\uFB04', "ffl" }, { '\uFB05', "st" }, { '\uFB06', "st" },
        };

        // Removed outright: they render as nothing, so a reader sees no gap and a
        // match over the visible text misses them.
        static readonly char[] Invisible = { '\u00AD'/*soft hyphen*/, '\u200B', '\u200C', '\u200D', '\u2060', '\uFEFF' };

        // A word broken across a line: "Smi-\nth". The hyphen was never part of
        // the name, so leaving it in makes the name reconstruct as "Smi-th".
        static readonly Regex HyphenatedBreak = new Regex(
            @"(?<=\p{L})[-\u2010\u2011][ \t]*\r?\n[ \t]*(?=\p{Ll})", RegexOptions.Compiled);

        public static string Normalise(string text, List<string> notes)
        {
            // Null comes back as an empty string, never as null.
            if (string.IsNullOrEmpty(text)) return text ?? "";

            // CR before LF, else CRLF becomes two breaks
            text = text.Replace("\r\n", "\n").Replace('\r', '\n');

            int ligatures = 0, removed = 0, joins = 0;

            var cleaned = new StringBuilder(text.Length + 16);
            foreach (char c in text)
            {
                string expanded;
                if (Ligatures.TryGetValue(c, out expanded)) { cleaned.Append(expanded); ligatures++; continue; }
                if (System.Array.IndexOf(Invisible, c) >= 0) { removed++; continue; }
                cleaned.Append(c);
            }
            text = cleaned.ToString();

            // The rejoin runs after the invisible characters are removed, so a soft hyphen between
            // the hyphen and the line break cannot stop the match.
            text = HyphenatedBreak.Replace(text, _ => { joins++; return ""; });

            // Notes may be null when the caller wants only the cleaned text.
            if (notes != null)
            {
                if (ligatures > 0) notes.Add(ligatures + " ligature character(s) expanded to plain letters");
                if (removed > 0) notes.Add(removed + " invisible character(s) removed");
                if (joins > 0) notes.Add(joins + " word(s) rejoined across a hyphenated line break");
            }
            return text;
        }

        // Word's text stream carries cell ends, optional and non-breaking
        // hyphens, line and page breaks and non-breaking spaces as special
        // characters. They are turned into what a reader sees, or dropped.
        public static string FromWordText(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                switch (c)
                {
                    case (char)7:
                    case (char)31:
                        break;                         // cell end and optional hyphen are not printed text
                    case '\r':                          // paragraph
                        sb.Append('\n');
                        // A following LF is skipped so a CRLF pair yields one line break, not two.
                        if (i + 1 < text.Length && text[i + 1] == '\n') i++;
                        break;
                    case (char)0x0B: case (char)0x0C:
                        sb.Append('\n');                // line and page breaks
                        break;
                    case '\u001E':
                        sb.Append('-');                 // non-breaking hyphen
                        break;
                    case (char)160:
                        sb.Append(' ');                 // non-breaking space becomes an ordinary one
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
