using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FendeFen
{
    public class SupportingFile
    {
        /// <summary>
        /// The file name is derived from Path each time, so it follows any change to Path.
        /// </summary>
        public string Name { get { return System.IO.Path.GetFileName(this.Path); } }
        public string Path = "";
        public ExtractedText Extracted = new ExtractedText();
    }

    // ---------------------------------------------------------------------
    //  The supporting files of one document: each is read to text when it is
    //  added, and only those that yielded text are sent.
    // ---------------------------------------------------------------------
    public class FendeFenSupportingFiles
    {
        public readonly List<SupportingFile> Files = new List<SupportingFile>();
        // DOCUMENT-SCOPED. Supporting files belong to one document and never
        // transfer to another.
        public string DocumentId { get; private set; }

        public void BelongTo(string documentId)
        {
            if (string.Equals(DocumentId, documentId, System.StringComparison.Ordinal)) return;
            // Switching to the same id keeps the list; any other id, null included, empties it.
            Files.Clear(); // a different document: nothing from the old one stays in the list
            DocumentId = documentId;
        }

        public string OcrLanguage;

        public bool Contains(string path)
        {
            // Paths are compared fully resolved and ignoring case, so a relative path or a
            // different casing of an added file counts as a duplicate.
            string full = Path.GetFullPath(path);
            return Files.Any(f => string.Equals(f.Path, full, System.StringComparison.OrdinalIgnoreCase));
        }

        // Async on purpose: OCR can be slow, so the reading moves to a worker
        // thread; everything else stays on this one.
        public async Task<SupportingFile> AddAsync(string path)
        {
            // A null, blank or folder path, or one already in the list, adds nothing and returns
            // null.
            if (string.IsNullOrWhiteSpace(path) || Directory.Exists(path) || Contains(path)) return null;
            string full = Path.GetFullPath(path);
            // The language is copied before the worker starts, so a change made while it runs does
            // not affect this read.
            string language = OcrLanguage;
            string documentId = DocumentId;

            ExtractedText extracted;
            try
            {
                // Resumes on the calling thread, which the Word read-back below depends on.
                extracted = await Task.Run(() => ReadOffUiThread(full, language)).ConfigureAwait(true);
                // Word is thread-affine: read it back on the add-in's own thread.
                if (extracted.Status == TextSourceStatus.NeedsWord)
                    extracted = FendeFenWordReader.Read(Globals.ThisAddIn.Application, full);
            }
            catch (System.Exception ex)
            {
                // A failed read is still added to the list, with its warning, so the user sees why
                // nothing from it is sent.
                extracted = new ExtractedText { FileName = Path.GetFileName(full), Status = TextSourceStatus.Unsupported };
                extracted.Warnings.Add("'" + extracted.FileName + "' could not be read (" + ex.Message + "). Nothing from it will be sent.");
            }

            // The list may have moved to another document, or taken the same path from another
            // add, while this one was being read; then this read adds nothing.
            if (!string.Equals(documentId, DocumentId, System.StringComparison.Ordinal) || Contains(full)) return null;
            var file = new SupportingFile { Path = full, Extracted = extracted };
            Files.Add(file);
            return file;
        }

        // Pure reading, no Office objects and no UI: safe on a worker thread.
        static ExtractedText ReadOffUiThread(string path, string language)
        {
            var result = FendeFenTextExtractor.FromFile(path);
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();

            if (result.Status == TextSourceStatus.NeedsOcr && ext != ".pdf")
                return FendeFenOcr.FromImage(File.ReadAllBytes(path), Path.GetFileName(path), language);

            if (ext == ".pdf" && result.PagesNeedingOcr.Count > 0)
                FendeFenOcr.CompletePdf(File.ReadAllBytes(path), result, language);

            return result;
        }

        public void Remove(SupportingFile file) { Files.Remove(file); }

        // Only files that actually yielded text are sent. One with no letters
        // in it would otherwise take up a slot in the prompt and reassure nobody.
        public List<SupportingFile> Sendable()
        {
            // A file whose text has no letter at all, or whose text is null, is kept in the list
            // but not sent.
            return Files.Where(f => (f.Extracted.Text ?? "").Any(char.IsLetter)).ToList();
        }
    }
}
