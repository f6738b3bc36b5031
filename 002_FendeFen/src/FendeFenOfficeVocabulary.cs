using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace FendeFen
{
    /// <summary>
    /// Client for the controller's MCP `vocabulary` model — the do-not-redact list.
    /// Three calls (vocabulary_get / vocabulary_add / vocabulary_remove), the result cached in
    /// <see cref="Words"/> so lookups are free. Reload() re-reads the server.
    /// </summary>
    public class FendeFenOfficeVocabulary
    {
        private readonly FendeFenOdvjetnikRibbon _ribbon;
        /// <summary>
        /// Null means remote mode. Set only by the private constructor used by Local.
        /// </summary>
        private readonly string _localPath;
        /// <summary>
        /// Lookups ignore case, matching how the list is deduplicated before calls.
        /// </summary>
        private readonly HashSet<string> _words =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public FendeFenOfficeVocabulary(FendeFenOdvjetnikRibbon ribbon)
        {
            _ribbon = ribbon;
        }

        /// <summary>A device-local list at <paramref name="localPath"/> — new-case mode;
        /// no controller involved.</summary>
        private FendeFenOfficeVocabulary(string localPath)
        {
            _localPath = localPath;
        }

        /// <summary>Device-local list stored under <paramref name="root"/>
        /// (FendeFenLocalFiles.VocabularyPath) — new-case mode, no controller.</summary>
        public static FendeFenOfficeVocabulary Local(string root)
        {
            return new FendeFenOfficeVocabulary(FendeFenLocalFiles.VocabularyPath(root));
        }

        public bool IsLocal { get { return _localPath != null; } }

        const string VocabularyModel = "fendefen_mcp_redaction_vocabulary";

        public ISet<string> Words { get { return _words; } }

        public bool Contains(string word)
        {
            // Input is trimmed before lookup, the same way Absorb trims stored words.
            return !string.IsNullOrWhiteSpace(word) && _words.Contains(word.Trim());
        }

        /// <summary>Client-side word rule: one token containing at least one letter.</summary>
        public static bool IsEligible(string word)
        {
            word = (word ?? "").Trim();
            // Words with inner whitespace are refused because the list holds single tokens only.
            // Tokens with no letters, such as "123", are refused as well.
            return word.Length > 0
                && !word.Any(char.IsWhiteSpace)
                && word.Any(char.IsLetter);
        }

        /// <summary>Reload the list from the backend (an error leaves the
        /// previously fetched words in place).</summary>
        public void Reload()
        {
            if (_localPath != null)
            {
                // The local list is cleared before reading, so words deleted from the file drop
                // out of the cache.
                _words.Clear();
                foreach (var w in FendeFenLocalFiles.ReadVocabulary(_localPath)) _words.Add(w);
                return;
            }
            // If the call throws, Absorb does not run, so the cached words stay as they were.
            var result = Call("vocabulary_get", "{}");
            Absorb(result);
        }

        /// <summary>Add words to the list; eligible words only (trimmed, deduplicated,
        /// no internal whitespace).</summary>
        /// <returns>The normalized words the backend recorded.</returns>
        public IList<string> Add(IEnumerable<string> words, out string refusal)
        {
            refusal = null;
            var eligible = (words ?? Enumerable.Empty<string>())
                .Where(IsEligible)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Empty or ineligible input never contacts the backend or the file.
            if (eligible.Count == 0) return new List<string>();

            if (_localPath != null)
            {
                var recorded = FendeFenLocalFiles.AddWords(
                    _localPath, eligible, Environment.UserName, out refusal);
                // Reloads so the cache matches the file after the write, including entries written
                // by others.
                Reload();
                return recorded;
            }

            var result = Call("vocabulary_add", "{\"words\":" + JsonArray(eligible) + "}");
            // The server response carries the full list, so the cache is replaced with it before
            // the added words are read.
            Absorb(result);
            var reason = (string)result["reason"];
            // A refusal reason can come back together with a partial added list.
            if (!string.IsNullOrEmpty(reason)) refusal = reason;
            var added = result["added"] ?? new JArray();
            return added.Select(w => (string)w).ToList();
        }

        /// <summary>Remove words from the list; returns those actually present.</summary>
        public IList<string> Remove(IEnumerable<string> words)
        {
            // Unlike Add, there is no eligibility filter here, so multi-word entries that are
            // already stored can still be removed.
            var cleaned = (words ?? Enumerable.Empty<string>())
                .Where(w => !string.IsNullOrWhiteSpace(w))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (cleaned.Count == 0) return new List<string>();

            if (_localPath != null)
            {
                var removed = FendeFenLocalFiles.RemoveWords(_localPath, cleaned);
                Reload();
                return removed;
            }

            var result = Call("vocabulary_remove", "{\"words\":" + JsonArray(cleaned) + "}");
            Absorb(result);
            var removedList = result["removed"] ?? new JArray();
            return removedList.Select(w => (string)w).ToList();
        }

        private void Absorb(JToken result)
        {
            _words.Clear();
            // A response without "words" empties the cache.
            foreach (var w in result["words"] ?? new JArray())
            {
                var s = (string)w;
                if (!string.IsNullOrWhiteSpace(s)) _words.Add(s.Trim());
            }
        }

        private JToken Call(string method, string kwargs)
        {
            return FendeFenMcpChat.CallModel(_ribbon, VocabularyModel, method, "[]", kwargs);
        }

        private static string JsonArray(IEnumerable<string> values)
        {
            var sb = new System.Text.StringBuilder("[");
            bool first = true;
            foreach (var v in values)
            {
                if (!first) sb.Append(",");
                // Each value is encoded with FendeFenMcpChat.Json so that quotes and backslashes
                // in words keep the kwargs valid JSON.
                sb.Append(FendeFenMcpChat.Json(v));
                first = false;
            }
            return sb.Append("]").ToString();
        }
    }
}
