/*
 * Keeps redaction decisions as an append-only event log of add, remove, accept and role entries,
 * split into saved history and unsaved pending entries. Queries replay both lists together in
 * AtUtc order, so the latest event for each normalised value decides whether that value is active,
 * removed or accepted. Mutators check the replayed state and then append only to pending.
 * MarkSaved folds pending into history. Placeholders are numbered from the highest number found
 * across both lists, and roles form a separate event stream keyed by placeholder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace FendeFen
{
    public class RedactionLedger
    {
        private const string TimestampFormat = "yyyy-MM-dd HH:mm:ss";

        private static string Now()
        {
            return DateTime.UtcNow.ToString(TimestampFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Events already persisted. Together with pending, this is the full input to every replay
        /// and to placeholder numbering.
        /// </summary>
        private readonly List<RedactionMapEntry> _history = new List<RedactionMapEntry>();
        private readonly List<RedactionMapEntry> _pending = new List<RedactionMapEntry>();

        public RedactionLedger(IEnumerable<RedactionMapEntry> history = null)
        {
            if (history != null) _history.AddRange(history);
        }

        public IList<RedactionMapEntry> Pending { get { return _pending; } }
        public bool HasUnsavedChanges { get { return _pending.Count > 0; } }

        /// <summary>
        /// Call this once the pending entries have been stored. Until then HasUnsavedChanges stays
        /// true.
        /// </summary>
        public void MarkSaved()
        {
            _history.AddRange(_pending);
            _pending.Clear();
        }

        /// <summary>
        /// Unlike MarkSaved, the drained entries are not added to history. They drop out of replay
        /// and numbering unless the caller passes them back in, for example through the
        /// constructor.
        /// </summary>
        public IList<RedactionMapEntry> TakePending()
        {
            var drained = new List<RedactionMapEntry>(_pending);
            _pending.Clear();
            return drained;
        }

        // ---- replay: late entries win ----

        private IEnumerable<RedactionMapEntry> Replay()
        {
            // Later entries overwrite earlier ones under the same key, so the last event wins. For
            // example, an add of "Ana Horvat" followed by a remove of "ana  horvat" both map to
            // "ana horvat", which leaves the remove. OrderBy is stable, so entries with equal
            // timestamps keep history-before-pending order.
            var latest = new Dictionary<string, RedactionMapEntry>(StringComparer.OrdinalIgnoreCase);
            // Role events are skipped because their Value holds a placeholder, not a redacted
            // value.
            foreach (var entry in _history.Concat(_pending).Where(e => !IsRole(e)).OrderBy(e => e.AtUtc))
            {
                var key = Normalise(entry.Value);
                if (key.Length == 0) continue;
                latest[key] = entry;
            }
            return latest.Values;
        }

        public List<RedactionMapEntry> ActiveEntries()
        {
            // A later accept or remove replaces the add as the latest event, so that value no
            // longer counts as active.
            return Replay()
                .Where(e => string.Equals(e.Op, "add", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.Value, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public List<RedactionMapEntry> RemovedEntries()
        {
            return Replay()
                .Where(e => string.Equals(e.Op, "remove", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.Value, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public List<KnownEntity> ToKnownEntities()
        {
            // Entries without a kind are reported as "entity".
            return ActiveEntries().Select(e => new KnownEntity(Normalise(e.Value), e.Kind ?? "entity")).ToList();
        }

        public Dictionary<string, string> PlaceholderAssignments()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in ActiveEntries())
            {
                // Active entries with no placeholder are left out of the map.
                if (!string.IsNullOrEmpty(e.Placeholder)) map[Normalise(e.Value)] = e.Placeholder;
            }
            return map;
        }

        /// Placeholder → exact value from the ENTIRE history — an added-then-removed
        /// value keeps its placeholder bound to that value, so tokens still present in
        /// older text resolve back to it rather than being treated as dangling.
        public Dictionary<string, string> PlaceholderToValue()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Not a replay: removes and accepts are ignored, and entries are read in list order.
            // If two adds share a placeholder, the one listed later supplies the value.
            foreach (var e in _history.Concat(_pending))
            {
                if (!string.IsNullOrEmpty(e.Placeholder) && string.Equals(e.Op, "add", StringComparison.OrdinalIgnoreCase))
                {
                    map[e.Placeholder] = Normalise(e.Value);
                }
            }
            return map;
        }

        public bool Contains(string value)
        {
            value = Normalise(value);
            if (value.Length == 0) return false;
            // Both sides are normalised, so spacing and case differences still match.
            return ActiveEntries().Any(e => string.Equals(Normalise(e.Value), value, StringComparison.OrdinalIgnoreCase));
        }

        public static string Normalise(string value)
        {
            // Collapses inner whitespace runs and trims. For example, "  Ana \t Horvat " becomes
            // "Ana Horvat", and null or blank input becomes "".
            return string.IsNullOrWhiteSpace(value)
                ? ""
                : System.Text.RegularExpressions.Regex.Replace(value.Trim(), @"\s+", " ");
        }

        // ---- mutations: append pending events only ----

        public void Add(string value, string kind, string source, string by)
        {
            value = Normalise(value);
            if (value.Length == 0) return;

            // Compares against active entries only, so a removed or accepted value is treated as
            // new and gets a fresh placeholder.
            var existing = ActiveEntries().FirstOrDefault(e => string.Equals(Normalise(e.Value), value, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                // An advisory entry confirmed with a non-advisory kind gets a new add event that
                // reuses its placeholder. The kind is upgraded while the token already in the text
                // stays valid. Any other duplicate is ignored.
                if (KnownEntity.IsAdvisoryKind(existing.Kind) && !KnownEntity.IsAdvisoryKind(kind))
                {
                    _pending.Add(new RedactionMapEntry
                    {
                        Op = "add", Value = value, Kind = kind ?? "manual", Placeholder = existing.Placeholder,
                        Source = source ?? "manual", By = by ?? Environment.UserName, At = Now()
                    });
                }
                return;
            }

            // New value: its kind, source and author default to "manual", "manual" and the current
            // user name.
            _pending.Add(new RedactionMapEntry
            {
                Op = "add", Value = value, Kind = kind ?? "manual", Placeholder = NextPlaceholder(),
                Source = source ?? "manual", By = by ?? Environment.UserName, At = Now()
            });
        }

        // ---- accepted-term records: validated document content ----

        /// Record the value as accepted for this document.
        public void Accept(string value, string by)
        {
            value = Normalise(value);
            if (value.Length == 0) return;
            // Repeat accepts are ignored. Accepting an active value makes the accept the latest
            // event, which takes the value out of ActiveEntries.
            if (IsAccepted(value)) return;
            _pending.Add(new RedactionMapEntry
            {
                Op = "accept", Value = value, Source = "document",
                By = by ?? Environment.UserName, At = Now()
            });
        }

        /// Active accepted-term entries: document-level validated content.
        public List<RedactionMapEntry> AcceptedEntries()
        {
            return Replay()
                .Where(e => string.Equals(e.Op, "accept", StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.Value, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// Normalised values carrying an active accepted-term record.
        public HashSet<string> AcceptedValues()
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in AcceptedEntries()) set.Add(Normalise(e.Value));
            return set;
        }

        public bool IsAccepted(string value)
        {
            value = Normalise(value);
            if (value.Length == 0) return false;
            return AcceptedEntries().Any(e => string.Equals(Normalise(e.Value), value, StringComparison.OrdinalIgnoreCase));
        }

        public void Remove(string value, string by)
        {
            value = Normalise(value);
            if (value.Length == 0) return;
            // Removable whenever it reads as active, or when an accepted-term record
            // needs retracting (accepted terms retract through this same path).
            if (!Contains(value) && !IsAccepted(value)) return;
            // The remove becomes the latest event for the value, so it clears both an active add
            // and an accepted-term record.
            _pending.Add(new RedactionMapEntry
            {
                Op = "remove", Value = value, By = by ?? Environment.UserName, At = Now()
            });
        }

        // ---- roles: free-form labels, document-level metadata ----

        private static bool IsRole(RedactionMapEntry entry)
        {
            return string.Equals(entry.Op, "role", StringComparison.OrdinalIgnoreCase);
        }

        /// Assign (or, when empty, clear) a placeholder's role.
        public void SetRole(string placeholder, string label, string by)
        {
            placeholder = (placeholder ?? "").Trim();
            // Only placeholders that some add event has bound (even one later removed) can carry a
            // role.
            if (!PlaceholderToValue().ContainsKey(placeholder)) return;
            label = FendeFenPlaceholders.CleanLabel(label);
            string current;
            Roles().TryGetValue(placeholder, out current);
            // An unchanged label appends nothing. An empty label compared with an existing role
            // records a clearing event.
            if (string.Equals(current ?? "", label, StringComparison.Ordinal)) return;
            _pending.Add(new RedactionMapEntry
            {
                Op = "role", Value = placeholder, Placeholder = placeholder, Label = label,
                Source = "document", By = by ?? Environment.UserName, At = Now()
            });
        }

        /// Active role labels: placeholder → label. Late history wins, so an empty label
        /// clears the role rather than erasing the event record.
        public Dictionary<string, string> Roles()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Replayed in time order so that a later empty label deletes the role set earlier.
            foreach (var entry in _history.Concat(_pending).Where(IsRole).OrderBy(e => e.AtUtc))
            {
                if (string.IsNullOrEmpty(entry.Placeholder)) continue;
                if (string.IsNullOrEmpty(entry.Label)) map.Remove(entry.Placeholder);
                else map[entry.Placeholder] = entry.Label;
            }
            return map;
        }

        private string NextPlaceholder()
        {
            // For example, if the lists contain [[E3]] and [[E7]], the next placeholder is
            // "[[E8]]". With no numbered placeholders it is "[[E1]]".
            return "[[E" + (HighestNumber(_history.Concat(_pending).Select(e => e.Placeholder)) + 1) + "]]";
        }

        /// <summary>The highest placeholder number among the given placeholders, or 0.</summary>
        internal static int HighestNumber(IEnumerable<string> placeholders)
        {
            var max = 0;
            foreach (var placeholder in placeholders)
            {
                if (string.IsNullOrEmpty(placeholder)) continue;
                // Takes the first "E" followed by digits anywhere in the string. Digit runs too
                // long for int fail TryParse and are skipped.
                var m = System.Text.RegularExpressions.Regex.Match(placeholder, @"E(\d+)");
                int n;
                if (m.Success && int.TryParse(m.Groups[1].Value, out n)) max = Math.Max(max, n);
            }
            return max;
        }
    }
}
