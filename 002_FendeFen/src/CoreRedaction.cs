using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FendeFen
{
    public enum RedactionSpanKind
    {
        Replaced,
        Residue
    }

    /// <summary>
    /// One detected candidate in a document. <see cref="Start"/> and
    /// <see cref="Length"/> are 0-based offsets into the document's <c>text</c>.
    /// </summary>
    public class RedactionSpan
    {
        public int Start;
        public int Length;
        public string Original;
        public string Placeholder;
        public RedactionSpanKind Kind;

        /// <summary>Short human-readable reason.</summary>
        public string Reason;

        /// <summary>Which stable entity this span identified, if known.</summary>
        public string EntityKey;

        /// <summary>
        /// Set when this capitalised candidate is ordinary vocabulary that happened to have an
        /// uppercase start rather than a name. It is not counted as residue.
        /// </summary>
        public bool OfficeVocabulary;

        /// <summary>
        /// A candidate the user accepted for this document, so nothing was replaced. It is left out
        /// of the residue count — that count must mean "there is still something worth looking at".
        /// </summary>
        public bool AcceptedHere;

        /// <summary>
        /// End is exclusive. A span at 5 with length 3 covers 5, 6 and 7 and ends at 8.
        /// </summary>
        public int End { get { return Start + Length; } }
    }

    /// <summary>
    /// Options controlling a redaction run.
    /// </summary>
    public class RedactionOptions
    {
        /// <summary>Entities already known from lookups or the user.</summary>
        public IList<KnownEntity> Known = new List<KnownEntity>();

        /// <summary>
        /// Placeholder reuse map carried out of a previous run, as <c>{"E3": "Name"}</c>. Reusing
        /// placeholders keeps a document's redactions stable across runs: the same name always
        /// becomes the same tag.
        /// </summary>
        public IDictionary<string, string> PlaceholderAssignments = new Dictionary<string, string>();

        /// <summary>
        /// Words that must never be flagged as residue proper names even when they start with a
        /// capital letter, compared case-insensitively.
        /// </summary>
        public ISet<string> OfficeCommonWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Residue candidates the user has accepted for THIS document, compared case-insensitively.
        /// </summary>
        public ISet<string> AcceptedHere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Role label of each placeholder, carried into a redacted document so the reader can tell
        /// neighbouring tags apart.
        /// </summary>
        public IDictionary<string, string> Roles =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Placeholder addresses that can carry a human-readable suffix, without changing the address.
    /// Every placeholder inside a document stays <c>[[E12]]</c>; the suffix only helps a reader with which
    /// real name was behind each one.
    /// </summary>
    public static class FendeFenPlaceholders
    {
        /// <summary>
        /// The longest readable label kept for one placeholder: enough to tell placeholders apart,
        /// short enough that the text after the tag is not noise.
        /// </summary>
        public const int MaxLabelLength = 40;

        /// <summary>
        /// Matches [[E12]] and labelled forms like [[E12-Judge]]. The separator must not be a
        /// letter or digit, so [[E12a]] is not taken for E12. A label is at most 61 characters,
        /// excluding brackets and control characters.
        /// </summary>
        private static readonly Regex Token = new Regex(
            @"\[\[\s*(E\d+)(?:[^\[\]\p{Cc}\p{L}\p{N}][^\[\]\p{Cc}]{0,60})?\]\]",
            RegexOptions.Compiled);

        /// <summary>
        /// Returns the text with every placeholder in its canonical form — <c>[[E12]]</c>, space-free,
        /// with any readable label after the address dropped.
        /// </summary>
        public static string Canonicalise(string text)
        {
            // Null becomes "" while an empty string stays as given, so callers never get null
            // back.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            return Token.Replace(text, m => "[[" + m.Groups[1].Value + "]]");
        }

        /// <summary>The first whole placeholder token in the text, or null. The label is ignored.</summary>
        public static string FindToken(string text)
        {
            // Returns the token as written, label included, not its canonical form.
            var match = Token.Match(text ?? "");
            return match.Success ? match.Value : null;
        }

        /// <summary>
        /// Makes a role label safe to show on one line of a redaction list — strips brackets and
        /// control characters, collapses whitespace, caps the length. Returns "" when nothing
        /// printable is left.
        /// </summary>
        public static string CleanLabel(string label)
        {
            if (string.IsNullOrWhiteSpace(label)) return "";
            // Brackets are turned into spaces so a label can never close or open a placeholder
            // token inside [[...]].
            var cleaned = Regex.Replace(new string((label ?? "")
                .Select(c => c == '[' || c == ']' || char.IsControl(c) ? ' ' : c).ToArray()), @"\s+", " ").Trim();
            return cleaned.Length <= MaxLabelLength
                ? cleaned
                : cleaned.Substring(0, MaxLabelLength).TrimEnd();
        }

        /// <summary>
        /// Writes a placeholder's readable words into it: <c>[[E2]]</c> with a role becomes
        /// <c>[[E2-label]]</c>, the same address plus something a person can read. With no role
        /// it is returned unchanged.
        /// </summary>
        public static string Labelled(string placeholder, IDictionary<string, string> roles)
        {
            string role;
            if (string.IsNullOrEmpty(placeholder) || roles == null
                || !placeholder.EndsWith("]]") || !roles.TryGetValue(placeholder, out role))
                return placeholder;
            role = CleanLabel(role);
            // A role that cleans to nothing leaves the plain placeholder, never [[E2-]].
            return role.Length == 0 ? placeholder : placeholder.Substring(0, placeholder.Length - 2) + "-" + role + "]]";
        }
    }

    /// <summary>
    /// An entity the user has confirmed, reviewed or imported. When these are applied, only
    /// occurrences of this exact string are redacted.
    /// </summary>
    public class KnownEntity
    {
        public string Value;
        public string Kind;

        /// <summary>Which row supplied this name, if the caller knows — lets it be removed at the source.</summary>
        public string Origin;

        /// <summary>Advisory find: reported for info / drafting, never replaced.</summary>
        public bool Advisory { get { return IsAdvisoryKind(Kind); } }

        public static bool IsAdvisoryKind(string kind)
        {
            // Only "locality" is advisory, compared without regard to case.
            return string.Equals(kind, "locality", StringComparison.OrdinalIgnoreCase);
        }

        public KnownEntity(string value, string kind) : this(value, kind, null) { }

        public KnownEntity(string value, string kind, string origin)
        {
            Value = value;
            Kind = kind;
            Origin = origin;
        }
    }

    /// <summary>
    /// Result of a redaction run. Pure — nothing here knows about Word.
    /// </summary>
    public class RedactionResult
    {
        public string OriginalText = "";

        /// <summary>Copy of the text with placeholders in place of the redacted values.</summary>
        public string RedactedText = "";

        /// <summary>Every replacement and every residue candidate, sorted by offset.</summary>
        public List<RedactionSpan> Spans = new List<RedactionSpan>();

        /// <summary>Placeholder → original value, for local insert-time reconstruction.</summary>
        public Dictionary<string, string> PlaceholderToOriginal = new Dictionary<string, string>();

        public int ReplacedCount
        {
            get { return Spans.Count(s => s.Kind == RedactionSpanKind.Replaced); }
        }

        /// <summary>Residue still worth looking at: neither ordinary vocabulary nor accepted here.</summary>
        public int ResidueCount
        {
            // Office vocabulary and accepted candidates are excluded, so a zero count means
            // nothing is left for the user to look at.
            get { return Spans.Count(s => s.Kind == RedactionSpanKind.Residue && !s.OfficeVocabulary && !s.AcceptedHere); }
        }

        public int OfficeVocabularyCount
        {
            get { return Spans.Count(s => s.OfficeVocabulary); }
        }

        public int AcceptedCount
        {
            get { return Spans.Count(s => s.AcceptedHere); }
        }

        /// <summary>
        /// Reconstructs original text from redacted text (already sent to the model or stored).
        /// Labelled placeholders are read back as their plain address. Placeholders that still
        /// remain afterwards in a near form are collected in <paramref name="nearMisses"/>.
        /// </summary>
        public string Reconstruct(string modelOutput, out List<string> nearMisses)
        {
            return Reconstruct(modelOutput, false, out nearMisses);
        }

        /// <summary>
        /// The same restoration for model output that is HTML. A name is a string, not markup to pass
        /// through, so each restored value is HTML-encoded.
        /// </summary>
        public string ReconstructHtml(string modelHtml, out List<string> nearMisses)
        {
            return Reconstruct(modelHtml, true, out nearMisses);
        }

        private string Reconstruct(string modelOutput, bool intoMarkup, out List<string> nearMisses)
        {
            nearMisses = new List<string>();
            if (string.IsNullOrEmpty(modelOutput)) return modelOutput ?? "";

            // Labels are stripped first, so [[E2-Judge]] is found by the plain key [[E2]] in the
            // lookup below.
            var result = FendeFenPlaceholders.Canonicalise(modelOutput);
            // Plain string replacement, in dictionary order. A restored name that itself contained
            // [[E..]] text could be replaced again by a later entry.
            foreach (var entry in PlaceholderToOriginal)
            {
                result = result.Replace(entry.Key, intoMarkup
                    ? System.Net.WebUtility.HtmlEncode(entry.Value)
                    : entry.Value);
            }

            // Whatever still looks like a known placeholder after the pass above — a bracket lost,
            // spaces inside — is a near miss; collect it for the panel.
            foreach (Match m in Regex.Matches(result, @"\[?\[?\s*E\d+\s*\]?\]?"))
            {
                var inner = Regex.Match(m.Value, @"E\d+").Value;
                if (!string.IsNullOrEmpty(inner) && PlaceholderToOriginal.ContainsKey("[[" + inner + "]]"))
                    nearMisses.Add(m.Value);
            }
            return result;
        }
    }
}
