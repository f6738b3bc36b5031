/*
 * Redacts several file texts in turn so that each original maps to one placeholder across all of
 * them. Seed mappings come first from the document, then from options. Each later file sees the
 * mappings every earlier file created.
 */
using System.Collections.Generic;
using System.Linq;
namespace FendeFen
{
    public static class FendeFenWorkingSet
    {
        // Existing assignments are preferred and carried from one file to the next.
        public static List<RedactionResult> RedactFiles(RedactionResult document, IEnumerable<string> fileTexts,
            RedactionOptions options)
        {
            options = options ?? new RedactionOptions();

            // Maps original to placeholder, the inverse of PlaceholderToOriginal.
            var values = new Dictionary<string, string>();
            if (document != null)
                foreach (var kv in document.PlaceholderToOriginal) values[kv.Value] = kv.Key;

            // Document mappings win when an original appears in both.
            foreach (var kv in options.PlaceholderAssignments)
                if (!values.ContainsKey(kv.Key)) values[kv.Key] = kv.Value;

            var results = new List<RedactionResult>();
            foreach (var text in fileTexts ?? Enumerable.Empty<string>())
            {
                var o = new RedactionOptions
                {
                    Known = options.Known,
                    OfficeCommonWords = options.OfficeCommonWords,
                    AcceptedHere = options.AcceptedHere,
                    Roles = options.Roles,
                    PlaceholderAssignments = new Dictionary<string, string>(values)
                };
                var r = FendeFenRedactor.Redact(text ?? "", o);
                foreach (var kv in r.PlaceholderToOriginal)
                    if (!values.ContainsKey(kv.Value)) values[kv.Value] = kv.Key;
                results.Add(r);
            }
            return results;
        }
    }
}
