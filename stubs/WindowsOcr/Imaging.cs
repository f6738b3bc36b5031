// Stands in for Windows.Graphics.Imaging (BitmapDecoder with its frames, SoftwareBitmap,
// BitmapTransform): images are decoded, turned and scaled with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging
{
    public enum BitmapPixelFormat { Bgra8 = 87 }
    public enum BitmapAlphaMode { Premultiplied = 0 }
    public enum ExifOrientationMode { IgnoreExifOrientation = 0, RespectExifOrientation = 1 }
    public enum ColorManagementMode { DoNotColorManage = 0 }
    public enum BitmapRotation { None = 0, Clockwise90Degrees = 1, Clockwise180Degrees = 2, Clockwise270Degrees = 3 }
    public enum BitmapInterpolationMode { Fant = 3 }

    public sealed class BitmapTransform
    {
        public BitmapRotation Rotation { get; set; }
        public uint ScaledWidth { get; set; }
        public uint ScaledHeight { get; set; }
        public BitmapInterpolationMode InterpolationMode { get; set; }
    }

    /// <summary>Pixels as a GDI+ 32bppArgb bitmap (BGRA in memory).</summary>
    public sealed class SoftwareBitmap : IDisposable
    {
        internal readonly Bitmap Pixels;
        internal SoftwareBitmap(Bitmap pixels) { Pixels = pixels; }
        public void Dispose() { Pixels.Dispose(); }
    }

    public class BitmapFrame
    {
        // The turn that shows a picture upright, by its EXIF orientation (1-8).
        static readonly RotateFlipType[] ExifTurns = { RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone,
            RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX,
            RotateFlipType.Rotate90FlipX, RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone };
        static readonly RotateFlipType[] Turns = { RotateFlipType.RotateNoneFlipNone, RotateFlipType.Rotate90FlipNone,
            RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate270FlipNone };

        internal readonly byte[] Bytes;
        readonly int index, orientation;

        internal BitmapFrame(byte[] bytes, int index)
        {
            Bytes = bytes; this.index = index;
            using (var image = Open())
            {
                orientation = Orientation(image);
                bool sideways = orientation >= 5;
                OrientedPixelWidth = (uint)(sideways ? image.Height : image.Width);
                OrientedPixelHeight = (uint)(sideways ? image.Width : image.Height);
            }
        }

        public uint OrientedPixelWidth { get; }
        public uint OrientedPixelHeight { get; }

        // Decoded afresh on every call: EXIF orientation first, then scaling, then the turn.
        public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode,
            BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode)
        {
            // pixelFormat, alphaMode and colorManagementMode are ignored in this stub, and the
            // result is always a straight-alpha 32bppArgb bitmap. Windows returns the requested
            // format and alpha mode. Fant scaling is done with GDI+ high-quality bicubic here.
            return Work.Run(() =>
            {
                // libgdiplus turns only 32bppArgb bitmaps safely, so every step works on one.
                Bitmap pixels;
                using (var image = Open()) pixels = Draw(image, image.Width, image.Height, InterpolationMode.NearestNeighbor);
                if (exifOrientationMode == ExifOrientationMode.RespectExifOrientation) pixels.RotateFlip(ExifTurns[orientation]);
                if (transform.ScaledWidth > 0 && transform.ScaledHeight > 0)
                    using (var unscaled = pixels)
                        pixels = Draw(unscaled, (int)transform.ScaledWidth, (int)transform.ScaledHeight,
                            transform.InterpolationMode == BitmapInterpolationMode.Fant ? InterpolationMode.HighQualityBicubic : InterpolationMode.NearestNeighbor);
                pixels.RotateFlip(Turns[(int)transform.Rotation]);
                return new SoftwareBitmap(pixels);
            });
        }

        static Bitmap Draw(Image image, int width, int height, InterpolationMode mode)
        {
            var pixels = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (var g = System.Drawing.Graphics.FromImage(pixels))
            {
                g.InterpolationMode = mode;
                g.DrawImage(image, 0, 0, width, height);
            }
            return pixels;
        }

        Image Open()
        {
            var image = Image.FromStream(new MemoryStream(Bytes));
            if (index > 0) image.SelectActiveFrame(new FrameDimension(image.FrameDimensionsList[0]), index);
            return image;
        }

        static int Orientation(Image image)
        {
            if (!image.PropertyIdList.Contains(0x0112)) return 1;
            int value = BitConverter.ToUInt16(image.GetPropertyItem(0x0112).Value, 0);
            return value >= 1 && value <= 8 ? value : 1;
        }
    }

    /// <summary>Reads the whole stream it is given; frame 0 is the decoder itself.</summary>
    public sealed class BitmapDecoder : BitmapFrame
    {
        BitmapDecoder(byte[] bytes) : base(bytes, 0)
        {
            using (var image = Image.FromStream(new MemoryStream(bytes)))
                FrameCount = (uint)image.GetFrameCount(new FrameDimension(image.FrameDimensionsList[0]));
        }

        public uint FrameCount { get; }

        public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
        {
            // Only an InMemoryRandomAccessStream is accepted in this stub, and any other stream
            // fails the cast. Windows decodes any IRandomAccessStream.
            byte[] bytes = ((InMemoryRandomAccessStream)stream).Data.ToArray();
            return Work.Run(() => new BitmapDecoder(bytes));
        }

        public IAsyncOperation<BitmapFrame> GetFrameAsync(uint frameIndex)
        {
            if (frameIndex >= FrameCount) throw new ArgumentOutOfRangeException(nameof(frameIndex));
            return Work.Run(() => new BitmapFrame(Bytes, (int)frameIndex));
        }
    }
}
