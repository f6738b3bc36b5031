// Stands in for Windows.Data.Pdf (PdfDocument, PdfPage, PdfPageRenderOptions): pages are measured
// with poppler's `pdfinfo` and rendered to PNG at the asked size with `pdftoppm` (Debian: poppler-utils).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf
{
    public sealed class PdfDocument
    {
        readonly byte[] pdf;
        readonly List<Size> sizes = new List<Size>();

        PdfDocument(byte[] pdf)
        {
            this.pdf = pdf;
            string info = Encoding.UTF8.GetString(Tool.Run("pdfinfo", "-f 1 -l " + int.MaxValue + " -", pdf));
            // "Page    1 size: 612 x 792 pts" then "Page    1 rot:  90"; Size is in DIPs (1/96 inch), turned as shown.
            foreach (Match m in Regex.Matches(info, @"^Page +\d+ size: +([\d.]+) x ([\d.]+) pts.*\n^Page +\d+ rot: +(\d+)", RegexOptions.Multiline))
            {
                double w = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 96 / 72;
                double h = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72;
                sizes.Add(int.Parse(m.Groups[3].Value) % 180 == 90 ? new Size(h, w) : new Size(w, h));
            }
        }

        public uint PageCount { get { return (uint)sizes.Count; } }

        public static IAsyncOperation<PdfDocument> LoadFromStreamAsync(IRandomAccessStream inputStream)
        {
            // Windows reads any IRandomAccessStream; this stub casts to InMemoryRandomAccessStream
            // and throws InvalidCastException for anything else.
            byte[] pdf = ((InMemoryRandomAccessStream)inputStream).Data.ToArray();
            return Work.Run(() => new PdfDocument(pdf));
        }

        public PdfPage GetPage(uint pageIndex)
        {
            if (pageIndex >= PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
            return new PdfPage(pdf, (int)pageIndex + 1, sizes[(int)pageIndex]);
        }
    }

    public sealed class PdfPage : IDisposable
    {
        readonly byte[] pdf;
        readonly int number;

        internal PdfPage(byte[] pdf, int number, Size size) { this.pdf = pdf; this.number = number; Size = size; }

        public Size Size { get; }

        /// <summary>Writes the page as a PNG of DestinationWidth x DestinationHeight pixels.</summary>
        public IAsyncAction RenderToStreamAsync(IRandomAccessStream outputStream, PdfPageRenderOptions options)
        {
            var target = ((InMemoryRandomAccessStream)outputStream).Data;
            string args = string.Format(CultureInfo.InvariantCulture, "-f {0} -l {0} -png -scale-to-x {1} -scale-to-y {2} -",
                number, (long)Math.Round(options.DestinationWidth > 0 ? options.DestinationWidth : Size.Width),
                (long)Math.Round(options.DestinationHeight > 0 ? options.DestinationHeight : Size.Height));
            return Work.Run(() => { byte[] png = Tool.Run("pdftoppm", args, pdf); target.Write(png, 0, png.Length); });
        }

        public void Dispose() { }
    }

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
    }
}
