using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UglyToad.PdfPig;

namespace FendeFen
{
    public static class FendeFenTextExtractor
    {
        static readonly string[] TextExtensions = { ".txt", ".md", ".csv" };
        static readonly string[] WordExtensions = { ".docx", ".doc", ".docm", ".rtf", ".odt" };
        static readonly string[] ImageExtensions = { ".jpg", ".jpeg", ".png", ".tif", ".tiff", ".bmp", ".gif" };

        /// <summary>
        /// Below 20 letters a page is taken to have no usable text layer.
        /// </summary>
        public const int MinLettersPerPage = 20;
        /// <summary>
        /// More than 5% damaged characters among letters plus damaged marks a page as needing OCR.
        /// </summary>
        public const double MaxDamagedShare = 0.05;
        // A page whose images cover at least this share of it is treated as a scan,
        // even when it carries some text of its own.
        public const double ScanImageCover = 0.85;

        public static ExtractedText FromFile(string path)
        {
            string name = Path.GetFileName(path ?? "");
            string ext = (Path.GetExtension(path ?? "") ?? "").ToLowerInvariant();

            if (ext == ".pdf")
                return FromPdf(File.ReadAllBytes(path), name);

            if (TextExtensions.Contains(ext))
                return FromPlainText(File.ReadAllBytes(path), name);

            if (WordExtensions.Contains(ext))
                return new ExtractedText { FileName = name, Status = TextSourceStatus.NeedsWord };

            if (ImageExtensions.Contains(ext))
                return new ExtractedText { FileName = name, Status = TextSourceStatus.NeedsOcr };

            var result = new ExtractedText { FileName = name, Status = TextSourceStatus.Unsupported };
            result.Warnings.Add("'" + name + "' is not a format FendeFen reads. Nothing from it will be sent.");
            return result;
        }

        public static ExtractedText FromPlainText(byte[] bytes, string name)
        {
            var result = new ExtractedText { FileName = name ?? "", Pages = 1 };

            string text;
            Encoding bom = DetectBom(bytes);
            if (bom != null)
            {
                // The byte-order mark is skipped so it does not become a leading character in the
                // text.
                text = bom.GetString(bytes, bom.GetPreamble().Length, bytes.Length - bom.GetPreamble().Length);
            }
            else
            {
                // Strict UTF-8 throws on invalid bytes instead of silently replacing them, which
                // is what triggers the fallback below.
                try { text = new UTF8Encoding(false, true).GetString(bytes); }
                catch (DecoderFallbackException)
                {
                    // Every byte maps to some character in code page 1250, so this fallback does
                    // not throw.
                    text = Encoding.GetEncoding(1250).GetString(bytes);   // Central European Windows code page
                    result.Notes.Add("not UTF-8 - read as Windows-1250 (Central European)");
                }
            }

            result.Text = FendeFenTextNormaliser.Normalise(text, result.Notes);
            return result;
        }

        static Encoding DetectBom(byte[] b)
        {
            if (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) return new UTF8Encoding(true);
            // Only UTF-16 marks are checked after UTF-8; a UTF-32 little-endian file begins with
            // FF FE too and is read as UTF-16.
            if (b.Length >= 2 && b[0] == 0xFF && b[1] == 0xFE) return new UnicodeEncoding(false, true);
            if (b.Length >= 2 && b[0] == 0xFE && b[1] == 0xFF) return new UnicodeEncoding(true, true);
            return null;
        }

        public static ExtractedText FromPdf(byte[] bytes, string name)
        {
            var result = new ExtractedText { FileName = name ?? "" };
            try
            {
                using (var doc = PdfDocument.Open(bytes))
                {
                    foreach (var page in doc.GetPages())
                    {
                        result.Pages++;
                        string raw = UglyToad.PdfPig.DocumentLayoutAnalysis.TextExtractor.ContentOrderTextExtractor.GetText(page, true) ?? "";
                        // Cover at least ScanImageCover sends the page to OCR even when its text
                        // layer reads well.
                        bool looksScanned = ImageCover(page) >= ScanImageCover;
                        // A scan can still carry a text layer of its own. It is kept, so
                        // that OCR of the page can be set against it.
                        if (looksScanned && raw.Any(char.IsLetter))
                            result.EmbeddedTexts[page.Number] = raw.Trim();
                        // A page goes either to PageTexts or to PagesNeedingOcr, never to both.
                        if (looksScanned || PageNeedsOcr(raw))
                            result.PagesNeedingOcr.Add(page.Number);
                        else
                            result.PageTexts[page.Number] = raw.Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure to open or read the PDF discards the pages already read.
                result.Status = TextSourceStatus.Unsupported;
                result.Warnings.Add("'" + result.FileName + "' could not be read as a PDF (" + ex.Message + "). Nothing from it will be sent.");
                return result;
            }

            AssemblePages(result);
            return result;
        }

        // Text page by page is assembled here, once, in one place.
        public static void AssemblePages(ExtractedText result)
        {
            var sb = new StringBuilder();
            foreach (var page in result.PageTexts)
            {
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append("[page ").Append(page.Key).Append("]\n").Append(page.Value);
            }
            // Notes and warnings are rebuilt from scratch, so assembling again after OCR does not
            // repeat them.
            result.Notes.Clear();
            result.Warnings.Clear();
            result.Text = FendeFenTextNormaliser.Normalise(sb.ToString(), result.Notes);
            // A page OCR managed to read must not also be left on the list of pages that
            // could not be read, or the warning below tells the user something untrue
            result.PagesNeedingOcr.RemoveAll(n => result.PageTexts.ContainsKey(n));

            // A PDF with pages but none readable stays NeedsOcr; a PDF with no pages at all
            // becomes Done with empty text.
            if (result.Pages > 0 && result.PageTexts.Count == 0)
            {
                result.Status = TextSourceStatus.NeedsOcr;
                // A non-empty OcrLanguage is taken to mean OCR has already been tried.
                result.Warnings.Add("'" + result.FileName + "' has no readable text on any page" + (result.OcrLanguage.Length > 0 ? ", even after OCR" : " - it is a scan") + ". Nothing from it will be sent.");
                return;
            }
            else
            {
                result.Status = TextSourceStatus.Done;
                if (result.PagesNeedingOcr.Count > 0)
                    result.Warnings.Add("'" + result.FileName + "': page(s) " + string.Join(", ", result.PagesNeedingOcr) + " have no readable text and are NOT included. They need OCR.");
                if (result.PagesReadByOcr.Count > 0)
                    result.Warnings.Add("'" + result.FileName + "': page(s) " + string.Join(", ", result.PagesReadByOcr) + " were read by OCR (" + result.OcrLanguage + "). A misread name is NOT redacted - check the residue for this file carefully.");
                if (result.PageRotations.Count > 0)
                    result.Warnings.Add("'" + result.FileName + "': page(s) " + string.Join(", ", result.PageRotations.Select(r => r.Key + " (turned " + r.Value + " degrees)")) + " were scanned upside down or sideways and were read turned.");
                if (result.PagesFromScannerUnchecked.Count > 0)
                    result.Warnings.Add("'" + result.FileName + "': page(s) " + string.Join(", ", result.PagesFromScannerUnchecked) + " are scans, and their text is the scanner's own OCR - NOT checked here. A page scanned upside down reads as nonsense.");
                if (!string.IsNullOrEmpty(result.OcrProblem))
                    result.Warnings.Add("'" + result.FileName + "': " + result.OcrProblem);
            }
            // Pages whose own text layer read better than OCR are noted.
            if (result.PagesFromScannerLayer.Count > 0)
                result.Notes.Add("page(s) " + string.Join(", ", result.PagesFromScannerLayer) + ": the text already in the file read better than OCR and was kept");
        }

        // How much of the page its images cover, at most all of it.
        static double ImageCover(UglyToad.PdfPig.Content.Page page)
        {
            try
            {
                double pageArea = page.Width * page.Height;
                if (pageArea <= 0) return 0;
                // a flipped image can have a negative height, and cover must never be negative
                double covered = page.GetImages().Sum(i => System.Math.Abs(i.BoundingBox.Width * i.BoundingBox.Height));
                // Overlapping images can add up to more than the page, so the share is capped at
                // 1.
                return System.Math.Min(1, covered / pageArea);
            }
            catch (System.Exception) { return 0; } // unreadable images are not a reason to call a page a scan
        }

        // How much of a text reads as WORDS rather than noise: the number of
        // tokens that carry a vowel. Used to choose between what a PDF's text
        // layer offers and what OCR reads off the picture, on the same page.
        // "Longest wins" is no test at all - scanner noise is often long.
        public static int ReadingScore(string text)
        {
            int words = 0;
            foreach (string token in Tokens(text))
                if (token.Length >= 3 && HasVowel(token)) words++;
            return words;
        }

        // Whether text that came over is, as a whole, so much noise that it must
        // not be sent as though it were a reading of the original.
        // The naive test - count the read letters - is beaten by unreadable noise
        // spread across a whole page.
        public static bool LooksWeak(string text)
        {
            int letters = (text ?? "").Count(char.IsLetter);
            // Fewer than 30 letters counts as weak however well they read.
            if (letters < 30) return true;                           // nothing there at all
            int readingLetters = Tokens(text).Where(t => t.Length >= 3 && HasVowel(t)).Sum(t => t.Length);
            // Weak when under half the letters sit in tokens of three or more letters with a
            // vowel; 100 letters with only 40 in such words is weak.
            return readingLetters < letters * 0.5;
        }

        static IEnumerable<string> Tokens(string text)
        {
            var token = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (char.IsLetter(c)) token.Append(c);
                else if (token.Length > 0) { yield return token.ToString(); token.Clear(); }
            }
            if (token.Length > 0) yield return token.ToString();
        }

        // A vowel once the token is decomposed, so a Czech "í" or "ě" stands in
        // for its base letter. Without this, Czech text is all noise and a clean
        // page would be thrown away for failing a test it had no chance of passing.
        static bool HasVowel(string token)
        {
            // Decomposition splits "ě" into "e" plus a combining mark, so the base vowel is found.
            string folded = token.Normalize(System.Text.NormalizationForm.FormD);
            foreach (char c in folded)
                if ("aeiouyAEIOUY".IndexOf(c) >= 0) return true;
            return false;
        }

        // Whether a page most likely has no text layer FendeFen can trust
        public static bool PageNeedsOcr(string pageText)
        {
            pageText = pageText ?? "";
            int letters = pageText.Count(char.IsLetter);
            if (letters < MinLettersPerPage) return true;

            int damaged = pageText.Count(IsDamaged);
            // Example: 100 letters and 6 damaged gives 6 > 106 × 0.05 = 5.3, so the page needs
            // OCR.
            return damaged > (letters + damaged) * MaxDamagedShare;
        }

        static bool IsDamaged(char c)
        {
            if (c == '\uFFFD') return true;                                      // replacement character
            if (c >= 0xE000 && c <= 0xF8FF) return true;                         // private use area
            // Line breaks and tabs are ordinary layout, not damage.
            return char.IsControl(c) && c != '\n' && c != '\r' && c != '\t';     // stray control characters
        }
    }
}
