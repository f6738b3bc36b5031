using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FendeFen
{
    /// <summary>
    /// The single object that owns "this document's redactions". It tracks edits and carries the
    /// authoritative history on disk. Readers go through <c>ActiveEntries()</c>.
    /// </summary>
    public class FendeFenRedactionMap
    {
        /// <summary>Logical model name of the server-side persistence.</summary>
        private const string CacheModel = "fendefen_mcp_redaction_cache";

        private FendeFenOdvjetnikRibbon _ribbon;

        /// <summary>Set when the saved history is a file on this machine. Null when it is the server's.</summary>
        private string _localPath;

        /// <summary>The shared ledger of names redacted in other documents. Null when there is no cabinet folder.</summary>
        private string _sharedPath;

        public bool IsLocal { get { return _localPath != null; } }

        /// <summary>Edits made here that have not yet gone down with the next save.</summary>
        public RedactionLedger Ledger { get; private set; }

        /// <summary>The id the server keys this document's redactions by. Null for a detached review.</summary>
        public string DocumentUuid { get; private set; }

        /// <summary>Just a label for the server page. It is never used as a key.</summary>
        public string DocumentLabel { get; private set; }

        /// <summary>The matter this document sits in, as the server names it.</summary>
        public string MatterModel { get; private set; }

        /// <summary>The server's integer id for that matter, 0 when nothing is filed.</summary>
        public int MatterId { get; private set; }

        /// <summary>True when decisions can be remembered between sessions.</summary>
        public bool IsPersistent
        {
            // Persistence needs somewhere to write, the server or a cabinet file, and a document
            // id to key by. A detached review has neither, so it never persists.
            get { return (_ribbon != null || _localPath != null) && !string.IsNullOrEmpty(DocumentUuid); }
        }

        /// <summary>
        /// False only when this session started without knowing the saved history — the server was
        /// unreachable. Until the history has been read, saving would write a second opening state
        /// for this document, and the first one's decisions would silently stop applying. Such a
        /// session holds its decisions, and retries the read, until it can keep it.
        /// </summary>
        public bool HistoryKnown { get; private set; }

        private FendeFenRedactionMap() { }

        /// <summary>A map with nowhere to save, for a review that has no open document to judge against.</summary>
        public static FendeFenRedactionMap Detached()
        {
            // No document and no server to read from, so an empty history is the whole truth and
            // saves succeed by discarding.
            return new FendeFenRedactionMap { Ledger = new RedactionLedger(null), HistoryKnown = true };
        }

        /// <summary>Decisions that still apply — removals have taken effect.</summary>
        public List<RedactionMapEntry> ActiveEntries() { return Ledger.ActiveEntries(); }

        /// <summary>What was removed, with who and when — the undelete list.</summary>
        public List<RedactionMapEntry> RemovedEntries() { return Ledger.RemovedEntries(); }

        /// <summary>The active set posted to the redact endpoint when saving a ledger.</summary>
        public List<KnownEntity> ToKnownEntities() { return Ledger.ToKnownEntities(); }

        public Dictionary<string, string> PlaceholderAssignments() { return Ledger.PlaceholderAssignments(); }
        public Dictionary<string, string> PlaceholderToValue() { return Ledger.PlaceholderToValue(); }
        public bool Contains(string value) { return Ledger.Contains(value); }
        public bool HasUnsavedChanges { get { return Ledger.HasUnsavedChanges; } }

        public void Add(string value, string kind, string source, string by) { Ledger.Add(value, kind, source, by); }
        public void Remove(string value, string by) { Ledger.Remove(value, by); }
        public void Accept(string value, string by) { Ledger.Accept(value, by); }
        public List<RedactionMapEntry> AcceptedEntries() { return Ledger.AcceptedEntries(); }
        public HashSet<string> AcceptedValues() { return Ledger.AcceptedValues(); }

        /// <summary>The role label of each placeholder, so the label column can say what a name was.</summary>
        public Dictionary<string, string> Roles() { return Ledger.Roles(); }

        /// <summary>
        /// A role is an edit to this document's redactions, so it travels with the save, and with
        /// the server's copy when there is one. It is only sent there once the reply to loading has
        /// shown the server keeps roles.
        /// </summary>
        public bool CanHoldRoles { get { return IsLocal || ServerHoldsRoles; } }

        /// <summary>
        /// Stays false until a server load reply says "roles": true. A failed or absent load leaves
        /// role edits local only.
        /// </summary>
        private bool ServerHoldsRoles { get; set; }

        public void SetRole(string placeholder, string label, string by)
        {
            // Role edits made while the store cannot hold them are dropped here, not queued, so
            // they cannot be sent later to a server that would reject them.
            if (CanHoldRoles) Ledger.SetRole(placeholder, label, by);
        }

        /// <summary>
        /// Loads this document's redaction history from the server. The returned map is always
        /// usable: when nothing could be fetched it starts empty and <paramref name="problem"/> says
        /// why. When <paramref name="documentUuid"/> is null there is nothing to fetch and the map
        /// starts empty.
        /// </summary>
        public static FendeFenRedactionMap Load(
            FendeFenOdvjetnikRibbon ribbon,
            string documentUuid,
            string documentLabel,
            string matterModel,
            int matterId,
            out string problem)
        {
            problem = null;

            var map = new FendeFenRedactionMap
            {
                _ribbon = ribbon,
                DocumentUuid = documentUuid,
                DocumentLabel = documentLabel,
                MatterModel = matterModel,
                MatterId = matterId,
                Ledger = new RedactionLedger(null)
            };

            // With no server or no document id, HistoryKnown stays false, so this map never saves
            // until the history has been read.
            if (ribbon == null || string.IsNullOrEmpty(documentUuid)) return map;

            // A failed fetch leaves HistoryKnown false and the map empty. Later saves refuse until
            // Reconcile reads the history.
            map.Fetch(out problem);
            return map;
        }

        /// <summary>
        /// The same thing against a file in the cabinet. A second morning, or a different machine,
        /// finds the decisions here and re-applies them, together with the names already redacted
        /// in other documents of the same cabinet.
        /// </summary>
        public static FendeFenRedactionMap LoadLocal(string root, string documentUuid, string documentLabel, out string problem)
        {
            problem = null;
            var map = new FendeFenRedactionMap
            {
                DocumentUuid = documentUuid,
                DocumentLabel = documentLabel,
                Ledger = new RedactionLedger(null),
                HistoryKnown = true
            };
            // Without a cabinet root or an id there is no file to read, and IsPersistent is false,
            // so the map only holds edits.
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(documentUuid)) return map;

            try
            {
                map._localPath = FendeFenLocalFiles.LedgerPath(root, documentUuid);
            }
            catch (Exception ex)
            {
                // No ledger to read or write: decisions are held for this session, and a save
                // says so rather than reporting them kept.
                problem = ex.Message;
                map.HistoryKnown = false;
                return map;
            }
            // When the document's own ledger cannot be read, the shared names are not merged
            // either, because adding them would mark the unread map as changed.
            if (!map.Fetch(out problem)) return map;

            // And the names already redacted somewhere in this cabinet.
            map._sharedPath = FendeFenLocalFiles.SharedRedactionsPath(root);
            try
            {
                // Only names SharedToSeed picks from the cabinet ledger are added, tagged
                // "shared", so ShareNewRedactions will not write them back.
                var migrated = FendeFenLocalFiles.SharedToSeed(map.Ledger, FendeFenLocalFiles.ReadLedger(map._sharedPath));
                foreach (var e in migrated) map.Ledger.Add(e.Value, e.Kind, "shared", e.By);
                // The merged shared names are saved at once, so the next load finds them in this
                // document's own ledger.
                if (migrated.Count > 0) map.TrySave(out problem);
            }
            catch (Exception ex)
            {
                // A failed shared read leaves the document's own history loaded and HistoryKnown
                // true. Only the cross-document names are missing.
                problem = "names redacted in other documents could not be read (" + ex.Message + ")";
            }
            return map;
        }

        /// <summary>Whether this name is already in the ledger of names redacted across the cabinet.</summary>
        public bool IsSharedEverywhere(string value)
        {
            if (_sharedPath == null) return false;
            try
            {
                // The ledger is re-read on every call, so a name removed elsewhere in the cabinet
                // stops counting straight away. A read error counts as "not shared".
                return FendeFenLocalFiles.SharedActive(_sharedPath).Contains(RedactionLedger.Normalise(value));
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Removes these names from the cabinet-wide ledger — for cleaning one that was redacted
        /// somewhere it should never have been spread. False when the removals could not be written,
        /// so the caller can say the names stayed.
        /// </summary>
        public bool RemoveEverywhere(IEnumerable<string> values, string by, out string problem)
        {
            problem = null;
            // Without a cabinet ledger there is nothing to remove from, so the call reports
            // success.
            if (_sharedPath == null) return true;
            // Values are normalised the same way SharedActive compares them. Otherwise a removal
            // could miss the name it was meant to cancel.
            var ops = values.Select(v => new RedactionMapEntry
            {
                Op = "remove", Value = RedactionLedger.Normalise(v), Source = "document",
                By = by ?? Environment.UserName, At = DateTime.UtcNow.ToString("o")
            }).ToList();
            try
            {
                FendeFenLocalFiles.AppendLedger(_sharedPath, ops, "");
                return true;
            }
            catch (Exception ex)
            {
                problem = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// After an offline session, reads this document's history before anything is saved, then
        /// replays the decisions held meanwhile on top of it and saves them. A save against a map
        /// that has not been read yet would otherwise replace the stored opening state.
        /// </summary>
        public bool Reconcile(out string problem)
        {
            problem = null;
            if (!IsPersistent) return true;
            if (HistoryKnown) return TrySave(out problem);

            // Held edits are taken out before the fetch, because Fetch replaces the whole Ledger
            // object and would drop them.
            var held = Ledger.TakePending();
            if (!Fetch(out problem))
            {
                // A failed read puts the held edits back so they survive until the next retry.
                foreach (var e in held) Ledger.Pending.Add(e);
                return false;
            }
            // Edits are replayed through the ledger's own operations rather than appended raw.
            // This way each one is judged against the history just read, and a name removed there
            // stays removed unless re-added.
            foreach (var e in held)
            {
                if (string.Equals(e.Op, "remove", StringComparison.OrdinalIgnoreCase))
                    Ledger.Remove(e.Value, e.By);
                else if (string.Equals(e.Op, "accept", StringComparison.OrdinalIgnoreCase))
                    Ledger.Accept(e.Value, e.By);
                else if (string.Equals(e.Op, "role", StringComparison.OrdinalIgnoreCase))
                    Ledger.SetRole(e.Placeholder, e.Label, e.By);
                else
                    Ledger.Add(e.Value, e.Kind, e.Source, e.By);
            }
            return TrySave(out problem);
        }

        /// <summary>
        /// The ONE place the history is read. It fetches every recorded decision — removals
        /// included — because a removal is what stops a name coming straight back, and it records
        /// the matter the document already belongs to when none was given.
        /// </summary>
        private bool Fetch(out string problem)
        {
            problem = null;
            if (_localPath != null)
            {
                try
                {
                    // A missing-file case is whatever ReadLedger returns. Any exception counts as
                    // unknown history, so saves stay blocked.
                    Ledger = new RedactionLedger(FendeFenLocalFiles.ReadLedger(_localPath));
                    HistoryKnown = true;
                    return true;
                }
                catch (Exception ex)
                {
                    problem = ex.Message;
                    HistoryKnown = false;
                    return false;
                }
            }
            var ops = new List<RedactionMapEntry>();
            var serverMatterId = 0;
            string serverMatterModel = null;
            try
            {
                var request = "{\"document_uuid\":" + FendeFenMcpChat.Json(DocumentUuid) + "}";
                var result = FendeFenMcpChat.CallModel(_ribbon, CacheModel, "cache_load", "[]", request);
                // A server reply without a matter leaves 0 and "", which never overrides a matter
                // given by the caller.
                serverMatterId = (int?)result["matter_id"] ?? 0;
                serverMatterModel = (string)result["matter_model"] ?? "";
                // Re-evaluated on every fetch, so a server that stops reporting roles stops
                // receiving them.
                ServerHoldsRoles = (bool?)result["roles"] == true;
                foreach (var item in result["ops"] ?? new JArray())
                {
                    ops.Add(new RedactionMapEntry
                    {
                        Op = (string)item["op"] ?? "add",
                        Value = (string)item["value"] ?? "",
                        Kind = (string)item["kind"] ?? "",
                        Placeholder = (string)item["placeholder"] ?? "",
                        Source = (string)item["source"] ?? "",
                        By = (string)item["by"] ?? "",
                        At = (string)item["at"] ?? "",
                        Label = (string)item["label"]
                    });
                }
            }
            catch (Exception ex)
            {
                problem = ex.Message;
                HistoryKnown = false;
                return false;
            }
            // The new ledger starts with nothing pending, so edits made before the fetch must
            // already have been taken out by the caller.
            Ledger = new RedactionLedger(ops);
            HistoryKnown = true;
            // The server's matter is used only when the caller gave none. Id and name are taken
            // together so a name from one matter never pairs with another's id.
            if (MatterId == 0 && serverMatterId != 0)
            {
                MatterId = serverMatterId;
                if (!string.IsNullOrEmpty(serverMatterModel)) MatterModel = serverMatterModel;
            }
            return true;
        }

        /// <summary>
        /// Names this document's additions into the cabinet-wide ledger, once the document's own
        /// save has worked. A name already there is not added again. Placeholders, advisory finds
        /// and shared-origin names do not travel — the cabinet ledger is only about names.
        /// </summary>
        private bool ShareNewRedactions(List<RedactionMapEntry> saved, out string problem)
        {
            problem = null;
            if (_sharedPath == null) return true;
            try
            {
                var already = FendeFenLocalFiles.SharedActive(_sharedPath);
                // Only this document's own adds travel. Shared-origin entries are already in the
                // cabinet ledger, and advisory kinds are never redacted anywhere.
                var fresh = saved
                    .Where(e => string.Equals(e.Op, "add", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(e.Source, "shared", StringComparison.OrdinalIgnoreCase)
                                && !KnownEntity.IsAdvisoryKind(e.Kind)
                                && !already.Contains(RedactionLedger.Normalise(e.Value)))
                    .Select(e => new RedactionMapEntry
                    {
                        Op = "add", Value = e.Value, Kind = e.Kind, Placeholder = "",
                        Source = "document", By = e.By, At = e.At
                    })
                    .ToList();
                // A single append of the filtered batch. Duplicates within one save are not
                // filtered against each other here.
                if (fresh.Count > 0) FendeFenLocalFiles.AppendLedger(_sharedPath, fresh, "");
                return true;
            }
            catch (Exception ex)
            {
                problem = "saved for this document, but not added to the names redacted in every document (" + ex.Message + ")";
                return false;
            }
        }

        /// <summary>
        /// Writes this session's new entries down. On failure nothing is discarded — the caller
        /// gets <paramref name="problem"/> and can say so, rather than vanishing silently.
        /// </summary>
        public bool TrySave(out string problem)
        {
            problem = null;
            // Nothing pending means nothing to write, even when the history is unknown.
            if (!Ledger.HasUnsavedChanges) return true;
            if (!IsPersistent && HistoryKnown)
            {
                // No document open, so there is nowhere to save to — not an error for review.
                Ledger.MarkSaved();
                return true;
            }
            if (!HistoryKnown)
            {
                // Writing now would overwrite the stored opening state for this document with
                // decisions made blind to it. Keep this session's decisions until the history
                // can be read first.
                problem = "this document's saved redactions could not be read, so new decisions are kept for this session only";
                return false;
            }
            if (_localPath != null)
            {
                // A snapshot is taken before MarkSaved clears Pending, because the shared step
                // needs the entries just written.
                var local = Ledger.Pending.ToList();
                try { FendeFenLocalFiles.AppendLedger(_localPath, local, DocumentLabel); }
                catch (Exception ex) { problem = ex.Message; return false; }
                // Marked saved before sharing: a shared-ledger failure must not cause the
                // document's own entries to be appended twice.
                Ledger.MarkSaved();
                return ShareNewRedactions(local, out problem);
            }
            var sb = new StringBuilder("[");
            bool first = true;
            for (int i = 0; i < Ledger.Pending.Count; i++)
            {
                var e = Ledger.Pending[i];
                var isRole = string.Equals(e.Op, "role", StringComparison.OrdinalIgnoreCase);
                // Role ops are kept pending but not sent when the server has not shown it stores
                // roles. MarkSaved below still clears them on success.
                if (isRole && !ServerHoldsRoles) continue;
                if (!first) sb.Append(",");
                first = false;
                // The label key is only emitted for role ops, so servers without role support
                // never see an unknown field.
                if (isRole) sb.Append("{\"label\":").Append(FendeFenMcpChat.Json(e.Label ?? "")).Append(",\"op\":");
                else sb.Append("{\"op\":");
                sb.Append(FendeFenMcpChat.Json(e.Op))
                  .Append(",\"value\":").Append(FendeFenMcpChat.Json(e.Value))
                  .Append(",\"kind\":").Append(FendeFenMcpChat.Json(e.Kind))
                  .Append(",\"placeholder\":").Append(FendeFenMcpChat.Json(e.Placeholder))
                  .Append(",\"source\":").Append(FendeFenMcpChat.Json(e.Source))
                  .Append(",\"by\":").Append(FendeFenMcpChat.Json(e.By))
                  .Append(",\"at\":").Append(FendeFenMcpChat.Json(e.At))
                  .Append("}");
            }
            sb.Append("]");

            var request = "{\"document_uuid\":" + FendeFenMcpChat.Json(DocumentUuid)
                        + ",\"ops\":" + sb
                        + ",\"document_label\":" + FendeFenMcpChat.Json(DocumentLabel)
                        + ",\"matter_model\":" + FendeFenMcpChat.Json(MatterModel)
                        + ",\"matter_id\":" + MatterId + "}";
            try
            {
                FendeFenMcpChat.CallModel(_ribbon, CacheModel, "cache_append", "[]", request);
            }
            catch (Exception ex)
            {
                problem = ex.Message;
                return false;
            }
            // Pending is cleared only after the server accepted the append. A failed call leaves
            // every entry for the next attempt.
            Ledger.MarkSaved();
            return true;
        }
    }
}
