/*
 * Shows a product's brand and model line, its description and a thumbnail, and asks the user for a
 * positive quantity. The thumbnail loads after the window appears, from the server API in
 * remote-client mode or from a resolved local file otherwise. Any failure while loading shows the
 * no-image text instead. Confirming parses the quantity into Miktar and closes with DialogResult
 * true; cancelling leaves Miktar null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using ElroVio.Data;
using ElroVio.Services;

namespace ElroVio.Views;

public partial class SatisUrunEkleWindow
{
    /// <summary>
    /// Set to a parsed value only when the user confirms a valid positive number; null after cancel
    /// or if the window is closed another way.
    /// </summary>
    public double? Miktar { get; private set; }

    public SatisUrunEkleWindow(ProductInfo product)
    {
        InitializeComponent();

        // Joins only the non-blank Marka and Model with a space, e.g. Marka "X" with a null Model
        // gives "X"; when both are blank it falls back to Barkod, or "—" if Barkod is null.
        var markaModel = string.Join(" ", new[] { product.Marka, product.Model }.Where(s => !string.IsNullOrWhiteSpace(s))).Trim();
        if (string.IsNullOrEmpty(markaModel)) markaModel = product.Barkod ?? "—";
        TxtMarkaModel.Text = markaModel;
        TxtAciklama.Text = (product.Aciklama ?? "").Trim();
        // The description block is collapsed when empty so it leaves no blank line.
        if (string.IsNullOrWhiteSpace(TxtAciklama.Text)) TxtAciklama.Visibility = Visibility.Collapsed;

        // Pre-fills 1 and selects it, so typing a number replaces it instead of appending.
        TxtMiktar.Text = "1";
        TxtMiktar.SelectAll();
        TxtMiktar.Focus();

        // Image loading waits until the window is shown rather than running in the constructor.
        Loaded += (_, _) => YükleGorsel(product);
    }

    private void YükleGorsel(ProductInfo product)
    {
        try
        {
            BitmapImage? bmp = null;

            // Remote client: fetch image from server API
            if (AppState.IsRemoteClient && product.Id > 0)
            {
                // Only used for products with a positive Id; other products, even in remote mode,
                // go to the local-path branch.
                bmp = LoadImageFromApi(product.Id);
            }
            else
            {
                // Local mode: load from file path
                if (!string.IsNullOrWhiteSpace(product.ImagePath))
                {
                    var resolved = DatabaseContext.ResolveProductImagePath(product.ImagePath);
                    // The resolved path is used only if it is non-null and the file exists;
                    // otherwise bmp stays null and the placeholder is shown.
                    if (resolved != null && System.IO.File.Exists(resolved))
                    {
                        bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(resolved, UriKind.Absolute);
                        // Decodes at a 96-pixel thumbnail width; OnLoad reads the whole image at
                        // EndInit, and Freeze makes the bitmap immutable.
                        bmp.DecodePixelWidth = 96;
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.EndInit();
                        bmp.Freeze();
                    }
                }
            }

            if (bmp != null)
            {
                ImgUrun.Source = bmp;
                TxtGorselYok.Visibility = Visibility.Collapsed;
            }
            else
            {
                ImgUrun.Visibility = Visibility.Collapsed;
                TxtGorselYok.Visibility = Visibility.Visible;
            }
        }
        catch
        {
            // Any exception during loading falls back to the same placeholder state as a missing
            // image.
            ImgUrun.Visibility = Visibility.Collapsed;
            TxtGorselYok.Visibility = Visibility.Visible;
        }
    }

    private static BitmapImage? LoadImageFromApi(long productId)
    {
        try
        {
            // Trailing slashes are trimmed so a base ending in "/" with Id 7 gives
            // "{base}/api/products/7/image" without a double slash.
            var baseUrl = AppState.RemoteServerUrl?.TrimEnd('/') ?? "";
            var url = $"{baseUrl}/api/products/{productId}/image";
            // A new client is created and disposed per call, with a 10-second limit on the
            // request.
            using var client = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var token = AppState.RemoteToken;
            // The bearer header is added only when a token is present.
            if (!string.IsNullOrEmpty(token))
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            // Waits synchronously for the download; a failed request throws and is turned into
            // null below.
            var bytes = client.GetByteArrayAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
            if (bytes == null || bytes.Length == 0) return null;

            var bmp = new BitmapImage();
            bmp.BeginInit();
            // The bytes are wrapped in a memory stream, and OnLoad decodes them fully at EndInit.
            bmp.StreamSource = new System.IO.MemoryStream(bytes);
            bmp.DecodePixelWidth = 96;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            // Every failure maps to null, so the caller shows the no-image text.
            return null;
        }
    }

    private void BtnIptal_Click(object sender, RoutedEventArgs e)
    {
        Miktar = null;
        DialogResult = false;
        Close();
    }

    private void BtnEkle_Click(object sender, RoutedEventArgs e)
    {
        // A comma is turned into a dot so that "2,5" parses as 2.5 under the invariant culture.
        var raw = TxtMiktar.Text?.Trim().Replace(",", ".");
        if (string.IsNullOrWhiteSpace(raw))
        {
            MessageBox.Show("Miktar giriniz.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Unparseable input and values of zero or below are rejected, and the dialog stays open.
        if (!double.TryParse(raw, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var val) || val <= 0)
        {
            MessageBox.Show("Geçerli bir miktar giriniz.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Miktar = val;
        DialogResult = true;
        Close();
    }
}
