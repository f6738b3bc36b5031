using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using FendeFen;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Tests
{
    // Scanned supporting files read by OCR (the Windows OCR stand-in hands on to tesseract and pdftoppm).
    public class OcrTests
    {
        /// <summary>
        /// Holds the name that PngOfTypedTextIsReadByOcr expects OCR to read back and redact, so
        /// changing it breaks that check.
        /// </summary>
        const string Line1 = "Statement of John Smith";
        const string Line2 = "about the Northwind lease";

        // Typed text, black on white, as a scanner would give it.
        static byte[] Typed(int width, int height, bool upsideDown)
        {
            // A new Bitmap starts transparent, so it is cleared to white below to look like a
            // scan.
            using (var bitmap = new Bitmap(width, height))
            using (var font = new Font(FontFamily.GenericSansSerif, 40, GraphicsUnit.Pixel))
            using (var stream = new MemoryStream())
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    g.DrawString(Line1, font, Brushes.Black, 40, 40);
                    g.DrawString(Line2, font, Brushes.Black, 40, 110);
                }
                // Turned after drawing, so the text itself lies upside down, which is what
                // UpsideDownImageIsReadTurned expects to be undone.
                if (upsideDown) bitmap.RotateFlip(RotateFlipType.Rotate180FlipNone);
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        static string Save(string name, byte[] bytes)
        {
            // Each test passes its own name, so the files in the temp folder don't overwrite one
            // another.
            string path = Path.Combine(Path.GetTempPath(), "ocr-tests-" + name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        static Task<SupportingFile> Add(string path, string language)
        {
            return new FendeFenSupportingFiles { OcrLanguage = language }.AddAsync(path);
        }

        static void AssertReadsBothLines(ExtractedText read)
        {
            Assert.Contains(Line1, read.Text);
            Assert.Contains(Line2, read.Text);
            // A PNG counts as one page, so only page 1 is read by OCR.
            Assert.Equal(new[] { 1 }, read.PagesReadByOcr);
            Assert.Equal("en", read.OcrLanguage);
        }

        [Fact]
        public async Task PngOfTypedTextIsReadByOcr()
        {
            var file = await Add(Save("typed.png", Typed(800, 200, false)), "en");

            Assert.Equal(TextSourceStatus.Done, file.Extracted.Status);
            AssertReadsBothLines(file.Extracted);
            // Only turned pages get an entry, so an upright image leaves this empty.
            Assert.Empty(file.Extracted.PageRotations);
            Assert.Contains(file.Extracted.Warnings, w => w.Contains("were read by OCR (en)"));
            // The name OCR read matches the document's own, so it takes the document's placeholder.
            var options = new RedactionOptions { Known = new List<KnownEntity> { new KnownEntity("John Smith", "person") } };
            var document = FendeFenRedactor.Redact("John Smith signs.", options);
            Assert.Contains("Statement of [[E1]]", FendeFenWorkingSet.RedactFiles(document, new[] { file.Extracted.Text }, options)[0].RedactedText);
        }

        [Fact]
        public async Task ScannedPdfPageIsReadByOcr()
        {
            var builder = new PdfDocumentBuilder();
            var page = builder.AddPage(595, 842);
            // 1240 x 1754 pixels drawn over 595 x 842 points (A4) is about 150 dpi (1240 / 595 *
            // 72 ≈ 150).
            page.AddPng(Typed(1240, 1754, false), new PdfRectangle(0, 0, 595, 842));
            var file = await Add(Save("scan.pdf", builder.Build()), "en");

            Assert.Equal(1, file.Extracted.Pages);
            Assert.Empty(file.Extracted.PagesNeedingOcr);
            AssertReadsBothLines(file.Extracted);
            Assert.Equal("", file.Extracted.OcrProblem);
        }

        [Fact]
        public async Task UpsideDownImageIsReadTurned()
        {
            var file = await Add(Save("upside-down.png", Typed(800, 200, true)), "en");

            AssertReadsBothLines(file.Extracted);
            Assert.Equal(180, file.Extracted.PageRotations[1]);
            Assert.Contains(file.Extracted.Warnings, w => w.Contains("1 (turned 180 degrees)"));
        }

        [Fact]
        public async Task OcrLanguageNotInstalledIsReportedAndNothingIsSent()
        {
            // The test proves nothing unless 'hr' is really absent on the machine.
            Assert.DoesNotContain("hr", FendeFenOcr.AvailableLanguages());
            var files = new FendeFenSupportingFiles { OcrLanguage = "hr" };
            var file = await files.AddAsync(Save("croatian.png", Typed(800, 200, false)));

            Assert.Equal(TextSourceStatus.NeedsOcr, file.Extracted.Status);
            string warning = Assert.Single(file.Extracted.Warnings);
            Assert.Contains("no OCR language 'hr' is installed", warning);
            // The file stays NeedsOcr, so nothing from it is sendable.
            Assert.Empty(files.Sendable());
        }

        [Fact]
        public async Task AReadEndingAfterTheListMovedToAnotherDocumentAddsNothingThere()
        {
            var files = new FendeFenSupportingFiles { OcrLanguage = "en" };
            files.BelongTo("first");
            Task<SupportingFile> reading = files.AddAsync(Save("moved.png", Typed(800, 200, false)));
            // The list moves on before the read ends, so the late result must be dropped, not
            // added to "second".
            files.BelongTo("second");

            Assert.Null(await reading);
            Assert.Empty(files.Files);
        }
    }
}
