using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Data.Pdf;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace FendeFen
{
    /// <summary>
    /// Pages that carry no embedded text - a scanner or fax that has written
    /// only an image - are read with the Windows OCR engine. Everything here is
    /// local Windows calls; nothing is installed and nothing goes anywhere.
    /// When no OCR language pack is installed the engine simply isn't there,
    /// and that is reported plainly.
    /// </summary>
    public static class FendeFenOcr
    {
        /// <summary>Resolution PDF pages are rendered at for reading.</summary>
        public const double RenderDpi = 300.0;

        public static List<string> AvailableLanguages()
        {
            return OcrEngine.AvailableRecognizerLanguages.Select(l => l.LanguageTag).ToList();
        }

        public static OcrEngine CreateEngine(string languageTag)
        {
            // A named language that is not installed gives null; it does not fall back to the
            // profile languages.
            if (!string.IsNullOrWhiteSpace(languageTag))
            {
                var language = new Language(languageTag);
                return OcrEngine.IsLanguageSupported(language)
                    ? OcrEngine.TryCreateFromLanguage(language)
                    : null;
            }
            // With no tag given, the user's profile languages are used. This can also return null
            // when none of them has a recognizer.
            return OcrEngine.TryCreateFromUserProfileLanguages();
        }

        // ----- standalone images -------------------------------------------

        public static ExtractedText FromImage(byte[] bytes, string name, string languageTag)
        {
            var result = new ExtractedText { FileName = name ?? "" };
            var engine = CreateEngine(languageTag);
            if (engine == null) return NoEngine(result, languageTag);
            result.OcrLanguage = engine.RecognizerLanguage.LanguageTag;
            try
            {
                using (var stream = ToStream(bytes))
                {
                    var decoder = Wait(BitmapDecoder.CreateAsync(stream));
                    // A multi-frame image such as a TIFF counts one page per frame, numbered from
                    // 1.
                    result.Pages = (int)decoder.FrameCount;
                    for (uint i = 0; i < decoder.FrameCount; i++)
                    {
                        var frame = Wait(decoder.GetFrameAsync(i));
                        uint width = frame.OrientedPixelWidth;
                        uint height = frame.OrientedPixelHeight;
                        // Each rotation attempt decodes the frame again, already turned and scaled
                        // to fit the engine's size limit.
                        ReadPage(engine, rotation => Wait(frame.GetSoftwareBitmapAsync(
                            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                            FitTransform(width, height, rotation),
                            ExifOrientationMode.RespectExifOrientation,
                            ColorManagementMode.DoNotColorManage)), (int)i + 1, result);
                    }
                }
            }
            catch (Exception e) { return Unreadable(result, "an image", e); }
            FendeFenTextExtractor.AssemblePages(result);
            return result;
        }

        // ----- pages without a text layer ----------------------------------

        /// <summary>Fills in result.PageTexts for exactly the pages that need
        /// reading. See ReadPage for how the reading is then chosen per
        /// page.</summary>
        public static void CompletePdf(byte[] pdf, ExtractedText result, string languageTag)
        {
            // A PDF where every page has a text layer never needs an OCR engine.
            if (result.PagesNeedingOcr.Count == 0) return;
            var engine = CreateEngine(languageTag);
            if (engine == null)
            {
                result.OcrProblem = NoEngineMessage(result.FileName, languageTag);
                // The scanner's own text layer beats nothing at all: use it, but
                // keep those pages marked as unchecked.
                UseScannerLayersUnchecked(result);
                FendeFenTextExtractor.AssemblePages(result);
                return;
            }
            result.OcrLanguage = engine.RecognizerLanguage.LanguageTag;
            try
            {
                using (var stream = ToStream(pdf))
                {
                    var renderer = Wait(PdfDocument.LoadFromStreamAsync(stream));
                    foreach (int page in result.PagesNeedingOcr.ToList())
                    {
                        // Page numbers beyond the rendered document are skipped, not failed.
                        if (page < 1 || page > (int)renderer.PageCount) continue;
                        using (var pdfPage = renderer.GetPage((uint)(page - 1)))
                        using (var raster = new InMemoryRandomAccessStream())
                        {
                            // Size is in device-independent pixels (1/96 inch).
                            double scale = RenderDpi / 96.0;
                            // At 300 dpi, a 612 × 792 DIP page becomes 1912 × 2475 px before Fit
                            // clamps it to the engine maximum.
                            var size = Fit(pdfPage.Size.Width * scale, pdfPage.Size.Height * scale);
                            Wait(pdfPage.RenderToStreamAsync(raster, new PdfPageRenderOptions
                            {
                                DestinationWidth = size.Item1,
                                DestinationHeight = size.Item2
                            }));
                            var decoder = Wait(BitmapDecoder.CreateAsync(raster));
                            ReadPage(engine, rotation => Wait(decoder.GetSoftwareBitmapAsync(
                                BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
                                new BitmapTransform { Rotation = rotation },
                                ExifOrientationMode.IgnoreExifOrientation,
                                ColorManagementMode.DoNotColorManage)), page, result);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                result.OcrProblem = "OCR failed (" + e.Message + ").";
                // Pages that were read before the failure keep their OCR text, because only pages
                // still without text are filled.
                UseScannerLayersUnchecked(result);
            }
            FendeFenTextExtractor.AssemblePages(result);
        }

        /// <summary>Uses the scanner's text layer for every page that has no
        /// text yet, and marks those pages as taken unchecked.</summary>
        private static void UseScannerLayersUnchecked(ExtractedText result)
        {
            foreach (var layer in result.EmbeddedTexts)
            {
                // Text already chosen for a page is never overwritten.
                if (result.PageTexts.ContainsKey(layer.Key)) continue;
                result.PageTexts[layer.Key] = layer.Value;
                if (!result.PagesFromScannerUnchecked.Contains(layer.Key))
                    result.PagesFromScannerUnchecked.Add(layer.Key);
            }
        }

        /// <summary>
        /// Read one page as it stands and turned upside down, and only try the
        /// quarter turns if the better of those two readings looks weak. The
        /// winning turn is recorded, and a scanner layer that reads at least as
        /// well is preferred over the OCR reading.
        /// </summary>
        private static void ReadPage(OcrEngine engine, Func<BitmapRotation, SoftwareBitmap> render,
                                     int pageNumber, ExtractedText result)
        {
            string best = ReadOnce(engine, render(BitmapRotation.None));
            int bestScore = FendeFenTextExtractor.ReadingScore(best);
            int bestDegrees = 0;

            // The same page turned upside down.
            string upright = ReadOnce(engine, render(BitmapRotation.Clockwise180Degrees));
            int uprightScore = FendeFenTextExtractor.ReadingScore(upright);
            // Strictly greater, so a tie keeps the unrotated reading.
            if (uprightScore > bestScore)
            {
                best = upright; bestScore = uprightScore;
                bestDegrees = 180;
            }

            // Quarter turns cost two more OCR passes, so they are tried only when the straight and
            // flipped readings are both weak.
            if (FendeFenTextExtractor.LooksWeak(best))
                foreach (var turn in Sideways)
                {
                    string candidate = ReadOnce(engine, render(turn));
                    int candidateScore = FendeFenTextExtractor.ReadingScore(candidate);
                    if (candidateScore > bestScore)
                    {
                        best = candidate; bestScore = candidateScore;
                        bestDegrees = Degrees(turn);
                    }
                }

            // A real scanner layer that reads at least as well as the OCR
            // reading of the same page is taken instead.
            string layer;
            // The scanner layer also needs at least one letter, so a layer of digits or symbols
            // that scores equal does not displace OCR.
            if (result.EmbeddedTexts.TryGetValue(pageNumber, out layer)
                && FendeFenTextExtractor.ReadingScore(layer) >= bestScore
                && layer.Any(char.IsLetter))
            {
                result.PageTexts[pageNumber] = layer;
                if (!result.PagesFromScannerLayer.Contains(pageNumber))
                    result.PagesFromScannerLayer.Add(pageNumber);
                return;
            }
            // A page with no letters is left without text, so it stays absent from PageTexts.
            if (best.Count(char.IsLetter) == 0) return; // genuinely no text
            result.PageTexts[pageNumber] = best;
            if (!result.PagesReadByOcr.Contains(pageNumber))
                result.PagesReadByOcr.Add(pageNumber);
            // Only non-zero turns are recorded; a missing entry means upright.
            if (bestDegrees != 0)
                result.PageRotations[pageNumber] = bestDegrees;
        }

        private static string ReadOnce(OcrEngine engine, SoftwareBitmap bitmap)
        {
            using (bitmap)
            {
                var found = Wait(engine.RecognizeAsync(bitmap));
                // Lines are joined with "\n" and the result trimmed, so ReadingScore sees the same
                // shape of text for every rotation.
                return string.Join("\n", found.Lines.Select(l => l.Text)).Trim();
            }
        }

        private static readonly BitmapRotation[] Sideways =
            { BitmapRotation.Clockwise90Degrees, BitmapRotation.Clockwise270Degrees };

        private static int Degrees(BitmapRotation rotation)
        {
            switch (rotation)
            {
                case BitmapRotation.Clockwise90Degrees: return 90;
                case BitmapRotation.Clockwise180Degrees: return 180;
                case BitmapRotation.Clockwise270Degrees: return 270;
                default: return 0;
            }
        }

        private static Tuple<uint, uint> Fit(double width, double height)
        {
            double max = OcrEngine.MaxImageDimension;
            // This only ever scales down, keeping the aspect ratio. Sizes below 1 are treated as
            // 1, so no division by zero can happen.
            double scale = Math.Min(1.0, Math.Min(max / Math.Max(width, 1), max / Math.Max(height, 1)));
            return Tuple.Create((uint)Math.Max(1, Math.Floor(width * scale)),
                                (uint)Math.Max(1, Math.Floor(height * scale)));
        }

        private static BitmapTransform FitTransform(uint width, uint height, BitmapRotation rotation)
        {
            var size = Fit(width, height);
            var transform = new BitmapTransform { Rotation = rotation };
            // Scaling is set only when Fit shrank the image; otherwise the native size is kept.
            if (size.Item1 < width || size.Item2 < height)
            {
                transform.ScaledWidth = size.Item1;
                transform.ScaledHeight = size.Item2;
                transform.InterpolationMode = BitmapInterpolationMode.Fant;
            }
            return transform;
        }

        private static InMemoryRandomAccessStream ToStream(byte[] bytes)
        {
            var stream = new InMemoryRandomAccessStream();
            Wait(stream.WriteAsync(bytes.AsBuffer()));
            // The stream is rewound after writing, or the decoder would start reading at the end.
            stream.Seek(0);
            return stream;
        }

        private static ExtractedText NoEngine(ExtractedText result, string languageTag)
        {
            result.Status = TextSourceStatus.NeedsOcr;
            result.Warnings.Add(NoEngineMessage(result.FileName, languageTag));
            return result;
        }

        private static string NoEngineMessage(string fileName, string languageTag)
        {
            return "'" + fileName + "': no OCR language " + (string.IsNullOrWhiteSpace(languageTag)
                ? "" : "'" + languageTag + "' ") + "is installed on this computer, so it could not be read. "
                + "Nothing from it will be sent. Installed: " + string.Join(", ", FendeFenOcr.AvailableLanguages()) + ".";
        }

        private static ExtractedText Unreadable(ExtractedText result, string what, Exception ex)
        {
            result.Status = TextSourceStatus.Unsupported;
            result.Warnings.Add("'" + result.FileName + "' could not be read as " + what + " (" + ex.Message
                + "). Nothing from it will be sent.");
            return result;
        }

        // The WinRT operations this is given never block on anything but
        // local decoding, so waiting synchronously is safe in this process.
        private static T Wait<T>(Windows.Foundation.IAsyncOperation<T> op) { return op.AsTask().GetAwaiter().GetResult(); }
        private static void Wait(Windows.Foundation.IAsyncAction op) { op.AsTask().GetAwaiter().GetResult(); }
        private static T Wait<T, P>(Windows.Foundation.IAsyncOperationWithProgress<T, P> op) { return op.AsTask().GetAwaiter().GetResult(); }
    }
}
