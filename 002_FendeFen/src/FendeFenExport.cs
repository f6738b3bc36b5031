/*
 * Turns redaction results into named text files for an AI chat and writes them to disk. Build
 * makes a first export: an instructions file, the document, and one file per attachment.
 * BuildVersion makes only a replacement document for a later version. The instructions quote
 * DocumentMarker, OptionMarker and OptionsEnd literally, so those constants and the generated
 * wording must stay in step. At export time HiddenValues collects the original values behind
 * placeholders, and VersionLeaks later searches a new version's redacted text for them. NewFolder,
 * VersionFolder and Write create the folders and the UTF-8 files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace FendeFen
{
    /// <summary>
    /// Name is the file name inside the export folder. Content may be null; Write then writes an
    /// empty file.
    /// </summary>
    public class ExportFile
    {
        public string Name;
        public string Content;
    }

    /// <summary>Redacted plain text, packaged for the AI. Redaction still decides WHAT is
    /// released (the items and the acceptance state), the export decides only HOW the released
    /// result travels - one file per document, with instructions.</summary>
    public static class FendeFenExport
    {
        /// <summary>
        /// In the instructions this is followed by " N: &lt;title&gt; =====", and answers are asked
        /// to open each proposed alternative with a line built that way.
        /// </summary>
        public const string OptionMarker = "===== OPTION";

        /// <summary>
        /// Closes the list of alternatives. The instructions print this exact constant, so the
        /// marker answers are asked to end with is always this value.
        /// </summary>
        public const string OptionsEnd = "===== END OPTIONS =====";

        /// <summary>What every answer to an export must start with.</summary>
        public const string DocumentMarker = "===== FendeFen document";

        /// <summary>What the lawyer drops into the chat.</summary>
        public const string ChatPrompt = "Please read the attached files, starting with \"00 Instructions.txt\", then wait for my question.";

        /// <summary>The document's own identity, short enough to repeat in every answer. Letters
        /// and digits only, so it survives being typed and read aloud.</summary>
        public static string DocumentTag(string documentId)
        {
            // Example: "ab-12 cd34ef" keeps only letters and digits, "ab12cd34ef", then takes the
            // first eight, "ab12cd34", and lowercases them. A null id counts as empty.
            var clean = new string((documentId ?? "").Where(char.IsLetterOrDigit).Take(8).ToArray()).ToLowerInvariant();
            // A tag shorter than six characters becomes empty, and Instructions then leaves out
            // the line every answer is asked to start with.
            return clean.Length >= 6 ? clean : "";
        }

        /// <summary>The file names inside the export folder sort in reading order.</summary>
        public static List<ExportFile> Build(RedactionResult document, IList<RedactionResult> attachments,
            bool redacted, string documentTag = "")
        {
            // A null list is treated as no attachments, so Count and the loop below still work.
            attachments = attachments ?? new List<RedactionResult>();
            var files = new List<ExportFile>
            {
                new ExportFile { Name = "00 Instructions.txt", Content = Instructions(redacted, attachments.Count, documentTag) },
                new ExportFile { Name = "01 Document.txt", Content = document == null ? "" : document.RedactedText },
            };
            // Attachment i is written as file number i + 2 with label i + 1, so the first becomes
            // "02 Attachment 1.txt". The {0:00} format pads to two digits, which keeps name order
            // equal to reading order while the number stays below 100. A null entry still gets a
            // numbered file, with empty content.
            for (int i = 0; i < attachments.Count; i++)
                files.Add(new ExportFile
                {
                    Name = string.Format("{0:00} Attachment {1}.txt", i + 2, i + 1),
                    Content = attachments[i] == null ? "" : attachments[i].RedactedText,
                });
            return files;
        }

        /// <summary>
        /// Builds the text of "00 Instructions.txt". A non-empty tag adds the required first line,
        /// and a positive attachment count adds the attachment sentence. The redacted flag adds
        /// both the placeholder rules and the note that placeholders keep their meaning across
        /// versions.
        /// </summary>
        public static string Instructions(bool redacted, int attachmentCount, string documentTag = "")
        {
            var text = new StringBuilder();
            text.AppendLine("INSTRUCTIONS - read this file first.");
            text.AppendLine();
            if (!string.IsNullOrEmpty(documentTag))
            {
                text.AppendLine("Begin every answer with this line, exactly as written:");
                text.AppendLine();
                // Produces a line such as "===== FendeFen document ab12cd34 =====", which begins
                // with DocumentMarker.
                text.AppendLine(DocumentMarker + " " + documentTag + " =====");
                text.AppendLine();
            }
            text.AppendLine("You are assisting a lawyer with the document in \"01 Document.txt\".");
            if (attachmentCount > 0) text.AppendLine("The " + attachmentCount + " attachment file(s) are supporting material for that document.");
            text.AppendLine("Pages of converted files are marked [page N]. Cite them when you rely on them.");
            text.AppendLine();
            text.AppendLine("The lawyer keeps working on the document and may later upload a newer version of");
            text.AppendLine("\"01 Document.txt\", from a folder named \"Version 2\", \"Version 3\" and so on. A newer version");
            text.AppendLine("replaces the earlier one completely: from then on, work only from the newest version.");
            if (redacted) text.AppendLine("Placeholders keep their meaning from one version to the next.");
            text.AppendLine();
            if (redacted)
            {
                text.AppendLine("The files were redacted before they reached you.");
                text.AppendLine("Tokens of the form [[E1]], [[E2]] are opaque identifiers standing in for names and");
                text.AppendLine("identifiers that may not leave the law firm. Treat each token as a distinct entity,");
                text.AppendLine("reason about them normally, and reuse the exact token verbatim in your answer.");
                text.AppendLine("Never guess what a token stands for. The same token means the same entity in every file.");
                text.AppendLine("A token may carry a role after its number, like [[E4-Client]] or [[E7-Opposing side]]:");
                text.AppendLine("the role is how the lawyer sees that party, the number is still its identity.");
                text.AppendLine("Use the roles when you reason about whose interests a clause serves.");
                text.AppendLine();
            }
            text.AppendLine("When you propose text for the document - a clause, a rewrite, alternative wordings -");
            text.AppendLine("give each alternative on its own, starting with a line exactly like this:");
            text.AppendLine();
            // Shows the option marker with the sample number 1. The end marker and the request to
            // keep markers on plain lines follow it.
            text.AppendLine(OptionMarker + " 1: <a short title> =====");
            text.AppendLine();
            text.AppendLine("followed by the text, ready to paste into the document. After the last alternative");
            text.AppendLine("write a line exactly like this:");
            text.AppendLine();
            text.AppendLine(OptionsEnd);
            text.AppendLine();
            text.AppendLine("Then say briefly what the alternatives differ on. Keep the markers on their own lines,");
            text.AppendLine("without bold or other formatting, so the lawyer's tools can find them.");
            return text.ToString();
        }

        /// <summary>
        /// The version number here matches the "Version N" folder that VersionFolder creates and
        /// that the instructions describe.
        /// </summary>
        public static string VersionPrompt(int version)
        {
            return "Here is version " + version + " of \"01 Document.txt\". It replaces the earlier version - work only from this one from now on. Wait for my question.";
        }

        /// <summary>Only the document goes out in a new version: the attachments are still
        /// the files of the first upload.</summary>
        public static List<ExportFile> BuildVersion(RedactionResult document)
        {
            // Uses the same name, "01 Document.txt", that the instructions give for every newer
            // version.
            return new List<ExportFile>
            {
                new ExportFile { Name = "01 Document.txt", Content = document == null ? "" : document.RedactedText },
            };
        }

        public static string VersionFolder(string exportFolder, int version)
        {
            // Version 2 gives a subfolder "Version 2" inside the export folder. CreateDirectory
            // does nothing if the folder exists, so a repeated number reuses it.
            var path = Path.Combine(exportFolder, "Version " + version);
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Every value that left in this export, so the next version can be checked.</summary>
        public static List<string> HiddenValues(RedactionResult document, IEnumerable<RedactionResult> attachments)
        {
            // The document comes first and the attachments after it. Null results are skipped and
            // blank values dropped. Values that differ only in case are kept once, in the spelling
            // first met.
            return new[] { document }.Concat(attachments ?? Enumerable.Empty<RedactionResult>())
                .Where(r => r != null).SelectMany(r => r.PlaceholderToOriginal.Values)
                .Where(v => !string.IsNullOrWhiteSpace(v)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Values that were hidden in an earlier version and are visible in this one.
        /// In the same chat the AI can match the old placeholders to the new names through the
        /// original - which can reveal exactly what redaction is supposed to hide.</summary>
        public static List<string> VersionLeaks(IEnumerable<string> hiddenBefore, RedactionResult now)
        {
            // A null result or null text is searched as empty, so no leaks are reported.
            var text = now == null ? "" : (now.RedactedText ?? "");
            var leaks = new List<string>();
            // Values that differ only in case are checked once. Each leak is returned as spelled
            // in hiddenBefore, not as found in the text.
            foreach (var value in (hiddenBefore ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // The trimmed value is regex-escaped, then each escaped space becomes \s+, so
                // "Alpha Beta" also matches across a line break or a double space. The lookarounds
                // forbid a letter or digit right before or after the match, so "Ann" does not
                // match inside "Annex".
                var pattern = "(?<![\\p{L}\\p{N}])" + Regex.Escape(value.Trim()).Replace("\\ ", "\\s+") + "(?![\\p{L}\\p{N}])";
                if (Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase)) leaks.Add(value);
            }
            return leaks;
        }

        public static string NewFolder(string root, DateTime now)
        {
            // Names the folder after the timestamp to the second, under root\Export. Another
            // export in the same second gets " (2)", then " (3)", and so on.
            var path = Path.Combine(root, "Export", now.ToString("yyyy-MM-dd HHmmss"));
            var unique = path;
            var i = 2;
            while (Directory.Exists(unique)) unique = path + " (" + i++ + ")";
            Directory.CreateDirectory(unique);
            return unique;
        }

        public static void Write(string folder, IEnumerable<ExportFile> files)
        {
            // The folder must already exist. Each file is written to folder + Name, replacing any
            // file already there, and UTF8Encoding(true) adds a byte order mark.
            foreach (var file in files)
                File.WriteAllText(Path.Combine(folder, file.Name), file.Content ?? "", new UTF8Encoding(true));
        }
    }
}
