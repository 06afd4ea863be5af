// Stand-in for OpenCvSharp.Extensions' BitmapConverter (package OpenCvSharp4.Extensions): the two
// conversions BraroTo.Scanner calls, for the 24- and 32-bit bitmaps and the 8-bit gray mats it passes.
using System.Drawing;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions;

public static class BitmapConverter
{
    public static Mat ToMat(Bitmap bitmap)
    {
        var channels = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
        // Unlike OpenCvSharp, this stub rejects 8-bit and 1-bit bitmaps.
        if (channels is not (3 or 4))
            throw new NotSupportedException($"Unsupported pixel format {bitmap.PixelFormat}");
        var data = bitmap.LockBits(new(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
        try
        {
            using var view = Mat.FromPixelData(bitmap.Height, bitmap.Width, MatType.CV_8UC(channels), data.Scan0, data.Stride);
            return view.Clone();
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    public static Bitmap ToBitmap(Mat gray)
    {
        // Unlike OpenCvSharp, this stub rejects three- and four-channel mats.
        if (gray.Type() != MatType.CV_8UC1)
            throw new NotSupportedException($"Unsupported mat type {gray.Type()}");
        var bitmap = new Bitmap(gray.Width, gray.Height, PixelFormat.Format8bppIndexed);
        var palette = bitmap.Palette;
        for (var i = 0; i < 256; i++)
            palette.Entries[i] = Color.FromArgb(i, i, i);
        bitmap.Palette = palette;
        var data = bitmap.LockBits(new(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
        try
        {
            using var view = Mat.FromPixelData(bitmap.Height, bitmap.Width, MatType.CV_8UC1, data.Scan0, data.Stride);
            gray.CopyTo(view);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }
}
