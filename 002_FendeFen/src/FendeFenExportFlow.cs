/*
 * Decides whether an export starts a new chat folder or adds a version to the last one, lists
 * warnings, writes the files and records the export in a per-document history. Plan reads that
 * history and picks as Last the latest record whose folder still exists. Warnings and Write both
 * take the plan. Write appends its record and updates the plan's History and Last, so a following
 * export continues from it. Each record stores the values hidden at that export, which Warnings
 * checks against a later version.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FendeFen
{
    /// <summary>
    /// Folder is the chat's first export folder even for later versions, so all records of one chat
    /// share it. Hidden lists the original values behind the placeholders at that export.
    /// </summary>
    public class ExportRecord
    {
        public string Folder = "";
        public int Version = 1;
        public string At = "";
        public List<string> Hidden = new List<string>();
    }

    public class ExportPlan
    {
        public string Root = "";
        public string DocumentId = "";
        public string HistoryPath;
        public List<ExportRecord> History = new List<ExportRecord>();
        public ExportRecord Last;
        public bool CanVersion { get { return Last != null; } }
        public int NextVersion { get
            {
                // The highest version recorded for the last folder, plus one: with versions 1 and
                // 2 recorded, the next is 3. With no last record the next is 1.
                if (Last != null) return History.Where(r => r.Folder == Last.Folder).Max(r => r.Version) + 1;
                return 1;
            } }
    }

    public class ExportOutcome
    {
        public bool IsVersion;
        public string Folder = "";
        public int Version = 1;
        public string Prompt = "";
        /// <summary>
        /// Stays null unless appending to the history failed.
        /// </summary>
        public string Problem;
    }

    /// <summary>Plans and performs one export.</summary>
    public static class FendeFenExportFlow
    {
        public static ExportPlan Plan(string root, string documentId)
        {
            var plan = new ExportPlan { Root = root ?? "", DocumentId = documentId ?? "" };
            // Without an id or a root there is no history path. CanVersion is then false, and
            // Write records nothing.
            if (string.IsNullOrEmpty(documentId) || string.IsNullOrEmpty(root)) return plan;
            // If reading fails after the path is found, HistoryPath stays set with an empty
            // history, so Write still tries to append.
            try
            {
                plan.HistoryPath = FendeFenLocalFiles.ExportsPath(root, documentId);
                plan.History = FendeFenLocalFiles.ReadExports(plan.HistoryPath);
            }
            catch (Exception) { plan.History = new List<ExportRecord>(); }
            // Records whose folders no longer exist are ignored, so a version can only continue a
            // folder still on disk.
            plan.Last = plan.History.LastOrDefault(r => System.IO.Directory.Exists(r.Folder));
            return plan;
        }

        public static List<string> Warnings(ExportPlan plan, bool asVersion, RedactionResult document,
            IList<RedactionResult> attachments, bool redacting, int unreadableFiles)
        {
            var warnings = new List<string>();
            if (!redacting) warnings.Add("Redaction is OFF - the files contain the real names.");
            // For a version only the document's residue counts, because the attachments are not
            // sent again.
            var residue = (document == null ? 0 : document.ResidueCount)
                + (asVersion ? 0 : (attachments ?? new List<RedactionResult>()).Where(a => a != null).Sum(a => a.ResidueCount));
            if (residue > 0) warnings.Add(residue + " item(s) of residue are still amber - not answered - and go out as they are.");
            if (asVersion && plan.Last != null)
            {
                // Hidden values from every export of the last folder, first upload and versions
                // alike, are checked against the new document.
                var before = plan.History.Where(r => r.Folder == plan.Last.Folder).SelectMany(r => r.Hidden);
                var leaks = FendeFenExport.VersionLeaks(before, document);
                if (leaks.Count > 0) warnings.Add("Hidden in an earlier version, visible in this one: " + string.Join(", ", leaks) +
                    ". In the same AI chat the AI can match the earlier placeholders to these names. Redact them again, or make a fresh export for a new chat instead.");
            }
            // Unreadable supporting files matter only to a full export, which is the only kind
            // that sends attachments.
            if (!asVersion && unreadableFiles > 0) warnings.Add(unreadableFiles + " supporting file(s) had no readable text and are NOT included.");
            return warnings;
        }

        public static ExportOutcome Write(ExportPlan plan, bool asVersion, RedactionResult document,
            IList<RedactionResult> attachments, bool redacting, DateTime now)
        {
            var outcome = new ExportOutcome();
            ExportRecord record;
            // A version is written only when asked for and a last export exists. Otherwise a full
            // new export is written, even if asVersion is true.
            if (asVersion && plan.Last != null)
            {
                outcome.IsVersion = true;
                outcome.Version = plan.NextVersion;
                outcome.Folder = FendeFenExport.VersionFolder(plan.Last.Folder, outcome.Version);
                FendeFenExport.Write(outcome.Folder, FendeFenExport.BuildVersion(document));
                outcome.Prompt = FendeFenExport.VersionPrompt(outcome.Version);
                // The record keeps the chat's first folder, not the Version subfolder, so
                // NextVersion and Warnings group it with that chat. Its Hidden holds only the
                // document's values.
                record = new ExportRecord { Folder = plan.Last.Folder, Version = outcome.Version,
                    Hidden = FendeFenExport.HiddenValues(document, null) };
            }
            else
            {
                outcome.Folder = FendeFenExport.NewFolder(plan.Root, now);
                FendeFenExport.Write(outcome.Folder, FendeFenExport.Build(document, attachments, redacting,
                    FendeFenExport.DocumentTag(plan.DocumentId)));
                outcome.Prompt = FendeFenExport.ChatPrompt;
                record = new ExportRecord { Folder = outcome.Folder, Version = 1,
                    Hidden = FendeFenExport.HiddenValues(document, attachments) };
            }
            // History and Last change only after the append succeeds. On failure the files are
            // already written, and Problem explains what was lost.
            if (plan.HistoryPath != null)
            {
                try { FendeFenLocalFiles.AppendExport(plan.HistoryPath, record); plan.History.Add(record); plan.Last = record; }
                catch (Exception ex) { outcome.Problem = "This export could not be remembered (" + ex.Message + "), so the next one will start a new chat instead of continuing this one."; }
            }
            return outcome;
        }

        public static bool OpenFolder(string folder)
        {
            // First tries Explorer with the quoted path, then asks the shell to open the folder.
            // Returns false only when both attempts fail.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = false }); return true; }
            catch (Exception) { }
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true }); return true; }
            catch (Exception) { }
            return false;
        }
    }
}
