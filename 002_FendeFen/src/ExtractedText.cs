/*
 * Carries what reading one file yielded: a status telling whether reading finished or still needs
 * OCR or Word, the assembled Text, and per-page texts and rotations keyed by page number in sorted
 * order, plus page lists, warnings and notes.
 */
using System.Collections.Generic;

namespace FendeFen
{
    public enum TextSourceStatus
    {
        Done,
        NeedsOcr,
        NeedsWord,
        Unsupported
    }

    public class ExtractedText
    {
        public TextSourceStatus Status;
        public int Pages;
        public string FileName = "";
        public string Text = "";
        public List<int> PagesNeedingOcr = new List<int>();
        public List<int> PagesReadByOcr = new List<int>();
        public string OcrLanguage = "";
        public SortedDictionary<int, string> PageTexts = new SortedDictionary<int, string>();
        /// <summary>
        /// Letters a scan's own text layer carried, kept to set against OCR of that page.
        /// </summary>
        public SortedDictionary<int, string> EmbeddedTexts = new SortedDictionary<int, string>();
        public SortedDictionary<int, int> PageRotations = new SortedDictionary<int, int>();
        public List<int> PagesFromScannerLayer = new List<int>();
        public List<int> PagesFromScannerUnchecked = new List<int>();
        public string OcrProblem = "";
        public List<string> Warnings = new List<string>();
        public List<string> Notes = new List<string>();
    }
}
