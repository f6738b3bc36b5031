// Stands in for Windows.Media.Ocr (OcrEngine, OcrResult, OcrLine) and Windows.Globalization.Language:
// recognition is handed to Debian's `tesseract` (tesseract-ocr plus a tesseract-ocr-<lang> package per
// language). Its installed models, as `tesseract --list-langs` names them ("eng", "hrv"), are offered
// as language tags ("en", "hr"); the user's profile language is the current UI culture.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;

namespace Windows.Globalization
{
    public sealed class Language
    {
        public Language(string languageTag) { LanguageTag = languageTag; }
        public string LanguageTag { get; }
    }
}

namespace Windows.Media.Ocr
{
    public sealed class OcrEngine
    {
        readonly string model;

        OcrEngine(string tag, string model) { RecognizerLanguage = new Language(tag); this.model = model; }

        public Language RecognizerLanguage { get; }

        public static uint MaxImageDimension { get { return 10000; } }

        public static IReadOnlyList<Language> AvailableRecognizerLanguages
        {
            get { return Installed().Select(l => new Language(l.Key)).ToList(); }
        }

        public static bool IsLanguageSupported(Language language) { return Find(language) != null; }

        public static OcrEngine TryCreateFromLanguage(Language language)
        {
            var found = Find(language);
            return found == null ? null : new OcrEngine(found.Value.Key, found.Value.Value);
        }

        public static OcrEngine TryCreateFromUserProfileLanguages()
        {
            string tag = CultureInfo.CurrentUICulture.Name;
            return tag.Length == 0 ? null : TryCreateFromLanguage(new Language(tag));
        }

        public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
        {
            // tesseract reads transparent pixels as black, so the picture is laid on white first.
            var png = new MemoryStream();
            using (var flat = new Bitmap(bitmap.Pixels.Width, bitmap.Pixels.Height, PixelFormat.Format24bppRgb))
            {
                using (var g = System.Drawing.Graphics.FromImage(flat))
                {
                    g.Clear(Color.White);
                    g.DrawImage(bitmap.Pixels, 0, 0, flat.Width, flat.Height);
                }
                flat.Save(png, ImageFormat.Png);
            }
            return Work.Run(() => new OcrResult(Encoding.UTF8.GetString(Tool.Run("tesseract", "stdin stdout -l " + model, png.ToArray()))));
        }

        // Installed models that name a language, by that language's tag (the first model of a language wins).
        static List<KeyValuePair<string, string>> Installed()
        {
            var cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
            var found = new List<KeyValuePair<string, string>>();
            foreach (string model in Encoding.UTF8.GetString(Tool.Run("tesseract", "--list-langs", null)).Split('\n').Skip(1).Select(l => l.Trim()))
            {
                var culture = cultures.FirstOrDefault(c => c.Name.Length > 0 && c.ThreeLetterISOLanguageName == model.Split('_')[0]);
                if (culture != null && !found.Any(f => f.Key == culture.Name))
                    found.Add(new KeyValuePair<string, string>(culture.Name, model));
            }
            return found;
        }

        // A tag matches the installed language with the same primary subtag ("en-GB" finds "en").
        static KeyValuePair<string, string>? Find(Language language)
        {
            string primary = (language.LanguageTag ?? "").Split('-')[0];
            foreach (var l in Installed())
                if (string.Equals(l.Key, primary, StringComparison.OrdinalIgnoreCase)) return l;
            return null;
        }
    }

    public sealed class OcrResult
    {
        internal OcrResult(string text)
        {
            Lines = text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Select(l => new OcrLine(l)).ToList();
        }

        public IReadOnlyList<OcrLine> Lines { get; }
    }

    public sealed class OcrLine
    {
        internal OcrLine(string text) { Text = text; }
        public string Text { get; }
    }
}

namespace Windows
{
    internal static class Tool
    {
        /// <summary>Runs a program, feeding it input on stdin; its stdout, or an error with its stderr.</summary>
        internal static byte[] Run(string program, string arguments, byte[] input)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (var process = Process.Start(info))
            {
                var errors = process.StandardError.ReadToEndAsync();
                Task.Run(() => { using (var stdin = process.StandardInput.BaseStream) if (input != null) stdin.Write(input, 0, input.Length); });
                var output = new MemoryStream();
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                if (process.ExitCode != 0) throw new InvalidOperationException(program + ": " + errors.Result.Trim());
                return output.ToArray();
            }
        }
    }
}
