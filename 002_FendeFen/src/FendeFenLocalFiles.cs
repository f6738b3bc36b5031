using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
namespace FendeFen
{
    /// <summary>
    /// The redaction word list and the redaction ledgers, as small JSON files
    /// sitting inside the shared library folder (normally a synced folder, so
    /// every user works against the same copy).
    ///
    /// More than one user may write at the same time, and what one of them
    /// did must never wipe out what the other did. So every write is done
    /// under a file lock and re-reads the file first: the writer waits its
    /// turn, finds the other person's words already there, and adds its own
    /// alongside them. The lock is the open file itself, so the operating
    /// system releases it when the process goes away and no stale lock can
    /// be left behind.
    ///
    /// A file that does not parse is reported as damaged and left untouched,
    /// never silently taken for an empty history.
    /// </summary>
    public static class FendeFenLocalFiles
    {
        /// <summary>One call adds at most this many new words at once; more
        /// than that is refused with a message.</summary>
        public const int MaxWordsPerAdd = 50;

        /// <summary>One document's ledger: who resolved what, and when.
        /// It lives in the shared folder, so every computer on the team sees
        /// the same record.</summary>
        public static string LedgerPath(string root, string documentId)
        {
            // Only letters, digits, '-' and '_' survive, so an id like "a/b" becomes "ab" and
            // cannot point outside the Redactions folder. Two ids that differ only in dropped
            // characters share one ledger.
            string safe = new string((documentId ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());
            // An id made entirely of dropped characters, or null, would name a file called
            // ".json"; it is refused instead.
            if (safe.Length == 0)
                throw new ArgumentException("A document id is needed to store its redactions.");
            return Path.Combine(root, "Redactions", safe + ".json");
        }
        public static string VocabularyPath(string root) { return Path.Combine(root, "Vocabulary.json"); }

        /// <summary>The ledger kept in the library itself, shared by every
        /// document.</summary>
        public static string SharedRedactionsPath(string root) { return Path.Combine(root, "Shared redactions.json"); }

        /// <summary>The active entries of the shared history whose values this
        /// document's ledger has not already settled, kept or removed. Nothing
        /// is written here; the caller decides what to do with the result.</summary>
        public static List<RedactionMapEntry> SharedToSeed(
            RedactionLedger document, IEnumerable<RedactionMapEntry> sharedHistory)
        {
            // Values this document has settled either way, compared after
            // RedactionLedger.Normalise and ignoring case, so "Smith" and "SMITH" count as the
            // same value.
            var here = new HashSet<string>(
                document.ActiveEntries().Concat(document.RemovedEntries())
                        .Select(e => RedactionLedger.Normalise(e.Value)),
                StringComparer.OrdinalIgnoreCase);
            // The shared history is folded through RedactionLedger first, so only entries it still
            // reports as active are offered.
            return new RedactionLedger(sharedHistory).ActiveEntries()
                       .Where(e => !here.Contains(RedactionLedger.Normalise(e.Value)))
                       .ToList();
        }

        /// <summary>Where one document's export history lives: beside its
        /// ledger, shared, so every computer on the team sees the same record.</summary>
        public static string ExportsPath(string root, string documentId)
        {
            string ledger = LedgerPath(root, documentId);
            // The export history sits beside the ledger under the same cleaned id, e.g.
            // "Redactions/ab.json" gives "Redactions/ab.exports.json".
            return Path.Combine(Path.GetDirectoryName(ledger),
                                Path.GetFileNameWithoutExtension(ledger) + ".exports.json");
        }

        /// <summary>Every export this document has ever had, oldest first.</summary>
        public static List<ExportRecord> ReadExports(string path)
        {
            var found = new List<ExportRecord>();
            // A document that was never exported has no file yet; that is an empty history, not an
            // error.
            if (!File.Exists(path)) return found;
            var root = Parse(File.ReadAllText(path, Encoding.UTF8), path);
            // A file with no "exports" array reads as no exports. Records missing a version count
            // as version 1, and blank hidden names are dropped.
            foreach (JToken e in (root["exports"] as JArray) ?? new JArray())
            {
                found.Add(new ExportRecord
                {
                    Folder = (string)e["folder"] ?? "",
                    Version = (int?)e["version"] ?? 1,
                    At = (string)e["at"] ?? "",
                    Hidden = (from JToken v in (e["hidden"] as JArray) ?? new JArray() select (string)v ?? "")
                             .Where(v => v.Length > 0).ToList()
                });
            }
            return found;
        }

        /// <summary>Record one export. Written whole, under a lock, against
        /// the file as it is NOW - so two exports finishing together both end
        /// up recorded, exactly as the word list is protected.</summary>
        public static void AppendExport(string path, ExportRecord record)
        {
            Locked(path, existing =>
            {
                // An empty file is the one OpenOrCreate has just created under the lock; anything
                // else must parse, or the write stops before touching the file.
                var root = existing.Length == 0 ? new JObject() : Parse(existing, path);
                var list = (root["exports"] as JArray) ?? new JArray();
                list.Add(new JObject
                {
                    ["folder"] = record.Folder ?? "",
                    ["version"] = record.Version,
                    ["at"] = string.IsNullOrEmpty(record.At) ? DateTime.UtcNow.ToString("o") : record.At,
                    ["hidden"] = new JArray(record.Hidden ?? new List<string>())
                });
                // Set back explicitly, because when the array was missing the new JArray is not
                // yet attached to root.
                root["exports"] = list;
                return root.ToString(Formatting.Indented);
            });
        }

        /// <summary>The normalised values still active in the shared ledger.</summary>
        public static HashSet<string> SharedActive(string sharedPath)
        {
            return new HashSet<string>(
                new RedactionLedger(ReadLedger(sharedPath)).ActiveEntries().Select(e => RedactionLedger.Normalise(e.Value)),
                StringComparer.OrdinalIgnoreCase);
        }

        public static List<RedactionMapEntry> ReadLedger(string path)
        {
            // A missing ledger means nothing decided yet; a present but unparsable one throws from
            // Parse.
            if (!File.Exists(path)) return new List<RedactionMapEntry>();
            return OpsFrom(Parse(File.ReadAllText(path, Encoding.UTF8), path));
        }

        /// <summary>Record what was just decided: one entry for every word,
        /// appended under a lock against the ledger as it is NOW. Nothing is
        /// applied anywhere by this.</summary>
        public static void AppendLedger(string path, IEnumerable<RedactionMapEntry> entries, string documentLabel)
        {
            // Materialised once, before the lock is taken, so the caller's sequence is not
            // enumerated again on a retry.
            var adding = entries.ToList();
            // Nothing to record means the file is not even created or locked.
            if (adding.Count == 0) return;
            Locked(path, existing =>
            {
                var ledger = existing.Length == 0 ? new JObject() : Parse(existing, path);
                var ops = (ledger["ops"] as JArray) ?? new JArray();
                foreach (var e in adding)
                {
                    var row = new JObject
                    {
                        ["op"] = e.Op ?? "",
                        ["value"] = e.Value ?? "",
                        ["kind"] = e.Kind ?? "",
                        ["placeholder"] = e.Placeholder ?? "",
                        ["source"] = e.Source ?? "",
                        ["by"] = e.By ?? "",
                        ["at"] = e.At ?? ""
                    };
                    // The label key is written only when one exists, so OpsFrom reads it back as
                    // null rather than "".
                    if (e.Label != null) row["label"] = e.Label;
                    ops.Add(row);
                }
                ledger["ops"] = ops;
                // A blank label leaves any label already stored in place.
                if (!string.IsNullOrEmpty(documentLabel)) ledger["document_label"] = documentLabel;
                return ledger.ToString(Formatting.Indented);
            });
        }

        private static List<RedactionMapEntry> OpsFrom(JObject root)
        {
            var list = new List<RedactionMapEntry>();
            var ops = (root["ops"] as JArray) ?? new JArray();
            foreach (JToken o in ops)
            {
                list.Add(new RedactionMapEntry
                {
                    Op = (string)o["op"] ?? "add",
                    Value = (string)o["value"] ?? "",
                    Kind = (string)o["kind"] ?? "",
                    Placeholder = (string)o["placeholder"] ?? "",
                    Source = (string)o["source"] ?? "",
                    By = (string)o["by"] ?? "",
                    At = (string)o["at"] ?? "",
                    Label = (string)o["label"]
                });
            }
            return list;
        }

        // ----- the word list ----------------------------------------------

        public static List<string> ReadVocabulary(string path)
        {
            if (!File.Exists(path)) return new List<string>();
            return WordsFrom(Parse(File.ReadAllText(path, Encoding.UTF8), path));
        }

        /// <summary>Add eligible words to the shared list, at most
        /// MaxWordsPerAdd at once. Re-reads the file under the lock first, so
        /// anything another user added this second is kept. Returns what was
        /// actually added (empty if every word was already there, which is
        /// normal) and a refusal message if more than the limit was asked.</summary>
        public static List<string> AddWords(string path, IEnumerable<string> words, string by,
            out string refusal)
        {
            refusal = null;
            var added = new List<string>();
            // Words are trimmed, checked with IsEligible and de-duplicated ignoring case before
            // counting, so "Smith" and "smith " count once toward the limit.
            var candidates = (words ?? Enumerable.Empty<string>())
                .Select(w => (w ?? "").Trim()).Where(IsEligible)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // The whole request is refused, not cut down to the first 50, and nothing is written.
            if (candidates.Count > MaxWordsPerAdd)
            {
                refusal = "Too many words at once (" + candidates.Count + "/" + MaxWordsPerAdd
                    + ") - please be careful: if you allow sensitive info here and now, it will be "
                    + "remembered and allowed in all future redactions. Select fewer at a time, or "
                    + "use \"OK in this document\" for words that are fine only here.";
                return added;
            }
            if (candidates.Count == 0) return added;

            Locked(path, existing =>
            {
                // A retried write runs this again, so only the last run's words are listed.
                added.Clear();
                var root = existing.Length == 0 ? new JObject() : Parse(existing, path);
                var stored = (root["words"] as JArray) ?? new JArray();
                // Matched ignoring case against what the file holds now, under the lock, so a word
                // another user has just added is not added twice.
                var have = new HashSet<string>(
                    stored.Select(w => (string)w["word"] ?? ""), StringComparer.OrdinalIgnoreCase);
                foreach (string w in candidates.Where(w => !have.Contains(w)))
                {
                    stored.Add(new JObject
                    {
                        ["word"] = w, ["by"] = by ?? "",
                        ["at"] = DateTime.UtcNow.ToString("o")
                    });
                    // Filled inside the transform, so it holds only words that were new at the
                    // moment of writing.
                    added.Add(w);
                }
                root["words"] = stored;
                return root.ToString(Formatting.Indented);
            });
            return added;
        }

        /// <summary>Remove words from the list. Returns the words actually
        /// removed - on a file that no longer exists, or words already gone,
        /// there is simply nothing to do.</summary>
        public static List<string> RemoveWords(string path, IEnumerable<string> words)
        {
            var removed = new List<string>();
            var wanted = new HashSet<string>(
                (words ?? Enumerable.Empty<string>()).Select(w => (w ?? "").Trim())
                .Where(w => w.Length > 0), StringComparer.OrdinalIgnoreCase);
            // Without a file there is nothing to remove, and returning early keeps Locked from
            // creating an empty one.
            if (wanted.Count == 0 || !File.Exists(path)) return removed;
            Locked(path, existing =>
            {
                removed.Clear();
                var root = existing.Length == 0 ? new JObject() : Parse(existing, path);
                var kept = new JArray();
                foreach (JToken w in (root["words"] as JArray) ?? new JArray())
                {
                    string value = (string)w["word"] ?? "";
                    // The value is compared untrimmed, so a stored word with surrounding spaces is
                    // kept. Every stored copy that matches is removed and listed.
                    if (wanted.Contains(value)) removed.Add(value);
                    else kept.Add(w);
                }
                root["words"] = kept;
                return root.ToString(Formatting.Indented);
            });
            return removed;
        }

        /// <summary>One token, no spaces, with at least one letter.</summary>
        public static bool IsEligible(string word)
        {
            word = (word ?? "").Trim();
            // "Dr Smith" fails because of the space, and "12345" fails because it has no letter.
            return word.Length > 0 && !word.Any(char.IsWhiteSpace) && word.Any(char.IsLetter);
        }

        private static List<string> WordsFrom(JObject root)
        {
            var words = (root["words"] as JArray) ?? new JArray();
            return words.Select(w => ((string)w["word"] ?? "").Trim())
                        .Where(w => w.Length > 0).ToList();
        }

        // ----- damaged files ------------------------------------------------

        /// <summary>
        /// Parse, refusing damaged files plainly: name the file and leave it
        /// untouched. When a copy taken before the last write exists, the
        /// message points at it.
        /// </summary>
        private static JObject Parse(string json, string path)
        {
            try { return JObject.Parse(json); }
            catch (JsonException e)
            {
                // Converted to InvalidDataException, so callers can tell a damaged file apart from
                // a locked one, which raises IOException.
                throw new InvalidDataException("'" + path + "' is damaged and was left untouched ("
                    + e.Message + ")."
                    + (File.Exists(path + ".bak") ? " The previous version is beside it as " + Path.GetFileName(path) + ".bak." : ""));
            }
        }

        /// <summary>
        /// Read-modify-write against <paramref name="path"/>, SERIALISED ACROSS
        /// PROCESSES. The lock is the file being opened with FileShare.None: the
        /// operating system owns it, releases it the instant a process closes
        /// its handle, and so a colleague shutting Word mid-write can never
        /// strand a lock. The transform receives the file as it is now and
        /// returns what it should become.
        /// </summary>
        private static void Locked(string path, Func<string, string> transform)
        {
            // The Redactions subfolder may not exist yet on first use.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // FileShare.None makes a second opener fail with IOException until this handle
                    // closes; that failure is what the retry below waits on.
                    using (var file = new FileStream(path, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.None))
                    {
                        string existing;
                        // leaveOpen is true, so disposing the reader does not close the locked
                        // stream before the write.
                        using (var reader = new StreamReader(file, Encoding.UTF8, true, 4096, true))
                            existing = reader.ReadToEnd();

                        // If the transform throws, for example on a damaged file, nothing is
                        // written and the lock is released with the file unchanged.
                        string result = transform(existing);

                        // Keep the previous version beside the file, whole,
                        // written just before it is overwritten.
                        if (existing.Length > 0)
                            File.WriteAllText(path + ".bak", existing, new UTF8Encoding(false));

                        // No BOM is written. Because the reader detects encoding, a BOM left by
                        // another editor is still read correctly.
                        var bytes = new UTF8Encoding(false).GetBytes(result);
                        // Written over the old content, then cut to its length, so a result
                        // shorter than the old content leaves no stale tail. A write that fails
                        // leaves the old content, or a file that no longer parses, never an empty
                        // file that the retry would take for a new one.
                        file.Position = 0;
                        file.Write(bytes, 0, bytes.Length);
                        file.SetLength(bytes.Length);
                        file.Flush(true);
                    }
                    return;
                }
                catch (IOException)
                {
                    // Another user is between read and write on this exact file.
                    // It is a fraction of a second; wait it out rather than fail.
                    if (attempt >= 10) throw;
                    // Up to 11 attempts about 50 ms apart, roughly half a second, before the
                    // IOException reaches the caller.
                    Thread.Sleep(50);
                }
            }
        }
    }
}
