/*
 * Turns a source image into a square copy by centring it on a white canvas whose side is the
 * larger dimension. It writes the result under the product_images folder of the data directory
 * with a unique name and returns that relative path. Any missing file or failure while loading,
 * rendering or saving yields null.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ElroVio.Data;

namespace ElroVio.Services;

/// <summary>Ürün görsellerini kare boyutlandırma (aspect ratio korunarak, beyaz dolgu).</summary>
public static class ImageResizeHelper
{
    /// <summary>
    /// Görseli kare boyutlandırır (en-boy oranı korunur, kalan alan beyaz).
    /// product_images klasörüne kaydeder ve DataDir'e göre göreceli yol döndürür.
    /// </summary>
    public static string? EnsureSquareAndSave(string sourcePath)
    {
        if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
            return null;

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(sourcePath, UriKind.Absolute);
            // OnLoad reads the whole file during EndInit, so the source is not held open. Freeze
            // makes the bitmap immutable and usable across threads.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();

            int w = bitmap.PixelWidth;
            int h = bitmap.PixelHeight;
            // Example: an 800×600 image gives size 800, offX 0 and offY 100, so 100 white pixels
            // sit above and below it.
            int size = Math.Max(w, h);

            // Kare canvas, beyaz dolgu, görsel ortalanmış
            double offX = 0;
            double offY = 0;
            if (w >= h)
            {
                offX = 0;
                offY = (size - h) / 2.0;
            }
            else
            {
                offX = (size - w) / 2.0;
                offY = 0;
            }

            var drawingVisual = new DrawingVisual();
            using (var dc = drawingVisual.RenderOpen())
            {
                dc.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0, 0, size, size));
                dc.DrawImage(bitmap, new System.Windows.Rect(offX, offY, w, h));
            }

            // Renders at 96 DPI with premultiplied BGRA; the white rectangle fills the corners
            // that the image leaves empty.
            var rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(drawingVisual);

            string dataDir = DatabaseContext.DataDirectory;
            string dir = Path.Combine(dataDir, "product_images");
            // Creating the folder is a no-op when it already exists.
            Directory.CreateDirectory(dir);

            var ext = Path.GetExtension(sourcePath)?.ToLowerInvariant() ?? ".png";
            if (ext == ".bmp") ext = ".png"; // BMP yerine PNG olarak kaydet
            // The GUID in "N" format (32 hex digits) gives each saved file its own name, so
            // existing images are never overwritten.
            string fileName = $"img_{Guid.NewGuid():N}{ext}";
            string destPath = Path.Combine(dir, fileName);

            using var fs = File.Create(destPath);
            BitmapEncoder encoder;
            // JPEG is used only for .jpg and .jpeg; every other extension is written with the PNG
            // encoder.
            if (ext == ".jpg" || ext == ".jpeg")
                encoder = new JpegBitmapEncoder();
            else
                encoder = new PngBitmapEncoder();

            encoder.Frames.Add(BitmapFrame.Create(rtb));
            encoder.Save(fs);

            // The path is relative to DatabaseContext.DataDirectory; callers must combine the two
            // to open the file.
            return Path.Combine("product_images", fileName);
        }
        catch
        {
            return null;
        }
    }
}
