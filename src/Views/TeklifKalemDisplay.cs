/*
 * Holds the preformatted display strings for one quote line plus a thumbnail about 48 pixels wide
 * that is loaded on first access. Gorsel calls GetThumbnail, which downloads the image from the
 * remote server in remote-client mode and otherwise resolves a local file path. That path falls
 * back to the product record's path when none was given. Every failure yields null, so a row
 * simply shows no image instead of throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Media.Imaging;
using ElroVio.Data;
using ElroVio.Services;

namespace ElroVio.Views
{
    /// <summary>
    /// Teklif kalemi UI gösterimi.
    /// </summary>
    public sealed class TeklifKalemDisplay
    {
        public int Sira { get; }
        public string Barkod { get; }
        public string UrunAdi { get; }
        public string Miktar { get; }
        public string BirimFiyat { get; }
        public string IndirimYuzde { get; }
        public string SatirToplam { get; }
        public long ProductId { get; }
        public string ImagePath { get; }
        public string SeriNoMetin { get; }
        public bool IsRemoved { get; }
        public bool IsAdded { get; }

        private BitmapImage _cachedImage;

        /// <summary>
        /// A null result is not cached, so each read of Gorsel retries the load, including the
        /// network request in remote mode.
        /// </summary>
        public BitmapImage Gorsel => _cachedImage ?? (_cachedImage = GetThumbnail());

        public TeklifKalemDisplay(int sira, string barkod, string urunAdi, string miktar, string birimFiyat,
            string indirimYuzde, string satirToplam, long productId, string imagePath, bool isRemoved = false, bool isAdded = false, string seriNoMetin = null)
        {
            Sira = sira;
            Barkod = barkod;
            UrunAdi = urunAdi;
            Miktar = miktar;
            BirimFiyat = birimFiyat;
            IndirimYuzde = indirimYuzde;
            SatirToplam = satirToplam;
            ProductId = productId;
            ImagePath = imagePath;
            // A blank serial-number text is shown as a dash so the cell is never empty.
            SeriNoMetin = string.IsNullOrWhiteSpace(seriNoMetin) ? "—" : seriNoMetin;
            IsRemoved = isRemoved;
            IsAdded = isAdded;
        }

        private BitmapImage GetThumbnail()
        {
            try
            {
                // Remote clients ignore ImagePath entirely, and a non-positive product id skips
                // the download and goes on to the local lookup.
                if (ElroVio.Services.AppState.IsRemoteClient && ProductId > 0)
                    return LoadImageFromApi(ProductId);

                var path = ImagePath;
                if (string.IsNullOrEmpty(path) && ProductId > 0)
                    path = ProductHelper.GetById(ProductId)?.ImagePath;
                if (string.IsNullOrEmpty(path)) return null;
                // The stored path is resolved here because the Uri below must be absolute.
                path = DatabaseContext.ResolveProductImagePath(path);
                if (path == null || !File.Exists(path)) return null;
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.UriSource = new Uri(path, UriKind.Absolute);
                bi.DecodePixelWidth = 48;
                // OnLoad reads the whole file during EndInit, so the file is not held open, and
                // Freeze lets the image be used from other threads.
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch { return null; }
        }

        private static BitmapImage LoadImageFromApi(long productId)
        {
            try
            {
                // Without a server URL the address becomes relative, the request throws, and the
                // catch returns null.
                var baseUrl = ElroVio.Services.AppState.RemoteServerUrl?.TrimEnd('/') ?? "";
                var url = $"{baseUrl}/api/products/{productId}/image";
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(10);
                var token = ElroVio.Services.AppState.RemoteToken;
                if (!string.IsNullOrEmpty(token))
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                // Blocks the calling thread for up to the 10-second timeout; a non-success status
                // throws and ends in null.
                var bytes = client.GetByteArrayAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
                if (bytes == null || bytes.Length == 0) return null;
                var bi = new BitmapImage();
                bi.BeginInit();
                bi.StreamSource = new MemoryStream(bytes);
                bi.DecodePixelWidth = 48;
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.EndInit();
                bi.Freeze();
                return bi;
            }
            catch { return null; }
        }
    }
}
