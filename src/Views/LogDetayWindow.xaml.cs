/*
 * Shows a read-only detail view of one activity log entry, filling its controls from the entry
 * once the window raises Loaded. The OldValues and NewValues JSON payloads are read with
 * System.Text.Json. JsonToItems flattens a payload into "label: value" lines using FieldLabels,
 * ParseSatirlarFromJson turns its "satirlar" array into TeklifKalemDisplay rows, and
 * ApplyKalemStatus flags quote rows by barcode. JSON errors are caught in every parser, so a
 * malformed payload falls back to raw text, a null result or a hidden section rather than an
 * exception. For quotes, the resolved quote id travels in a button's Tag to a click handler that
 * opens TeklifDetayWindow as a modal child.
 */
using ElroVio.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ElroVio.Views
{
    public partial class LogDetayWindow : Window
    {
        /// <summary>
        /// The entry being shown. It is set once in the constructor and read only by Doldur.
        /// </summary>
        private ActivityLogInfo _log;

        /// <summary>
        /// Keys are lowercase because JsonToItems lowercases each property name before the lookup,
        /// so "Barkod" and "barkod" both find a label. Keys not listed here are shown under their
        /// raw JSON name, and "name" and "ad" share the same label.
        /// </summary>
        private static readonly Dictionary<string, string> FieldLabels = new Dictionary<string, string>
        {
            ["barkod"] = "Barkod",
            ["marka"] = "Marka",
            ["model"] = "Model",
            ["aciklama"] = "Açıklama",
            ["kategori_id"] = "Kategori ID",
            ["birim_id"] = "Birim ID",
            ["tedarikci_id"] = "Tedarikçi ID",
            ["kategori"] = "Kategori",
            ["birim"] = "Birim",
            ["tedarikci"] = "Tedarikçi (Cari)",
            ["vergi_orani"] = "Vergi Oranı",
            ["miktar"] = "Miktar",
            ["min_stok_seviyesi"] = "Min. Stok",
            ["alis_fiyati"] = "Alış Fiyatı",
            ["satis_fiyati"] = "Satış Fiyatı",
            ["vergi_orani_id"] = "Vergi Oranı ID",
            ["image_path"] = "Görsel",
            ["seri_numara_sayisi"] = "Seri No Sayısı",
            ["seri_numaralari"] = "Seri Numaraları",
            ["satir_sayisi"] = "Kalem Sayısı",
            ["satirlar"] = "Teklif Kalemleri",
            ["musteri_adi"] = "Müşteri Adı",
            ["cari_id"] = "Cari ID",
            ["genel_indirim_tutar"] = "Genel İndirim Tutar",
            ["genel_indirim_yuzde"] = "Genel İndirim %",
            ["kdv_dahil"] = "KDV Dahil",
            ["durum"] = "Durum",
            ["username"] = "Kullanıcı Adı",
            ["role"] = "Rol",
            ["ad"] = "Ad",
            ["soyad"] = "Soyad",
            ["telefon"] = "Telefon",
            ["name"] = "Ad",
            ["symbol"] = "Sembol",
            ["rate"] = "Oran",
            ["ara_toplam"] = "Ara Toplam",
            ["kdv_tutari"] = "KDV Tutarı",
            ["genel_toplam"] = "Genel Toplam",
            ["odeme_turu"] = "Ödeme Türü",
            ["indirim_miktari"] = "İndirim Miktarı",
            ["indirimli_toplam"] = "İndirimli Toplam"
        };

        public LogDetayWindow(ActivityLogInfo log)
        {
            InitializeComponent();
            _log = log;
            // All filling is deferred to the Loaded event. InitializeComponent must run first
            // because Doldur writes to the named controls it creates.
            Loaded += (_, _) => Doldur();
        }

        /// <summary>
        /// Fills each section from _log. Block order matters: the sale/refund block near the end
        /// overwrites the heading and DgYeniKalemler set by the quote block. A section whose branch
        /// is skipped keeps whatever visibility it already had.
        /// </summary>
        private void Doldur()
        {
            TxtTarih.Text = _log.CreatedAt.ToString("dd.MM.yyyy HH:mm:ss");
            TxtKullanici.Text = $"{_log.Username} (ID: {_log.UserId})";
            TxtIslem.Text = _log.ActionType;
            TxtIslem.Foreground = Brushes.White;
            // IslemRengi matches the action exactly, so unknown or differently cased actions get
            // the fallback gray.
            BadgeIslem.Background = new SolidColorBrush(IslemRengi(_log.ActionType));

            // A missing EntityId is shown as 0, while a blank EntityName replaces the whole line
            // with a dash.
            TxtVarlik.Text = !string.IsNullOrWhiteSpace(_log.EntityName)
                ? $"{_log.EntityName} (ID: {_log.EntityId ?? 0})"
                : "—";

            if (!string.IsNullOrWhiteSpace(_log.ChangesSummary))
            {
                BordeDegisiklikler.Visibility = Visibility.Visible;
                var summaryStr = _log.ChangesSummary!;
                var liste = summaryStr.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();
                // A one-line summary is split again on ", ", so "a: 1, b: 2" becomes two entries.
                // A multi-line summary keeps its lines whole, even when they contain commas.
                if (liste.Count == 1 && summaryStr.Contains(", "))
                    liste = summaryStr.Split(new[] { ", " }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(l => l.Trim()).Where(l => !string.IsNullOrEmpty(l)).ToList();
                IcDegisiklikler.ItemsSource = liste;
            }

            var hasOld = !string.IsNullOrWhiteSpace(_log.OldValues);
            var hasNew = !string.IsNullOrWhiteSpace(_log.NewValues);

            // EntityType is compared case-insensitively here, while ActionType is compared with
            // exact case further down.
            var isQuote = _log.EntityType.Equals("QUOTE", StringComparison.OrdinalIgnoreCase);
            var isSale = _log.EntityType.Equals("SALE", StringComparison.OrdinalIgnoreCase);
            var isRefund = _log.EntityType.Equals("REFUND", StringComparison.OrdinalIgnoreCase);
            // For these entity types the "satirlar" array gets its own table, so JsonToItems is
            // told to leave it out of the value lists.
            var hasSatirlarSection = isQuote || isSale || isRefund;

            string? odemeTuru = null;
            // The payment type is read only from NewValues and only for sales and refunds. A parse
            // error or a non-string value leaves it null, which collapses the line below.
            if ((isSale || isRefund) && hasNew)
            {
                try
                {
                    using var doc = JsonDocument.Parse(_log.NewValues!);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("odeme_turu", out var ot) && ot.ValueKind == JsonValueKind.String)
                        odemeTuru = ot.GetString();
                }
                catch { }
            }
            if (!string.IsNullOrWhiteSpace(odemeTuru))
            {
                TxtOdemeTuru.Visibility = Visibility.Visible;
                TxtOdemeTuru.Text = "Ödeme türü: " + odemeTuru;
            }
            else
                TxtOdemeTuru.Visibility = Visibility.Collapsed;

            // The quote id comes from a positive EntityId first and falls back to the payloads. It
            // is stored in Tag as a long so that the click handler's "is long" test matches.
            if (isQuote)
            {
                long teklifId = 0;
                if (_log.EntityId is { } eid && eid > 0)
                    teklifId = eid;

                if (teklifId <= 0)
                    teklifId = TryParseTeklifIdFromLogPayloads(_log.OldValues, _log.NewValues);

                if (teklifId > 0)
                {
                    BorderTeklifDetayBtn.Visibility = Visibility.Visible;
                    BtnTeklifDetaydanAc.Tag = teklifId;
                }
                else
                    BorderTeklifDetayBtn.Visibility = Visibility.Collapsed;
            }
            else
                BorderTeklifDetayBtn.Visibility = Visibility.Collapsed;

            // The value grid has an old panel, a separator column and a new panel. Each branch
            // below either hides one panel and stretches the other across all three columns, or
            // restores the two-column layout.
            if (hasOld || hasNew)
            {
                GridDegerler.Visibility = Visibility.Visible;
                // Only PRODUCT entries drop their "aciklama" field from the value lists.
                var isPayloadStyleEntity = _log.EntityType.Equals("PRODUCT", StringComparison.OrdinalIgnoreCase);
                // Sales and refunds always show only the new panel, even when OldValues exists.
                // The old items are still bound below, but their panel stays hidden.
                if (isSale || isRefund)
                {
                    BorderEskiDegerler.Visibility = Visibility.Collapsed;
                    TxtDegerlerAyirici.Visibility = Visibility.Collapsed;
                    ColEskiDegerler.Width = new GridLength(0);
                    ColDegerlerAyirici.Width = new GridLength(0);
                    Grid.SetColumn(BorderYeniDegerler, 0);
                    Grid.SetColumnSpan(BorderYeniDegerler, 3);
                }
                else if (!hasOld && hasNew)
                {
                    // Sadece Yeni Değerler göster, Eski Değerler bölümü gösterilmesin
                    BorderEskiDegerler.Visibility = Visibility.Collapsed;
                    TxtDegerlerAyirici.Visibility = Visibility.Collapsed;
                    ColEskiDegerler.Width = new GridLength(0);
                    ColDegerlerAyirici.Width = new GridLength(0);
                    Grid.SetColumn(BorderYeniDegerler, 0);
                    Grid.SetColumnSpan(BorderYeniDegerler, 3);
                }
                else if (hasOld && !hasNew)
                {
                    BorderYeniDegerler.Visibility = Visibility.Collapsed;
                    TxtDegerlerAyirici.Visibility = Visibility.Collapsed;
                    ColDegerlerAyirici.Width = new GridLength(0);
                    Grid.SetColumn(BorderEskiDegerler, 0);
                    Grid.SetColumnSpan(BorderEskiDegerler, 3);
                }
                else
                {
                    BorderEskiDegerler.Visibility = hasOld ? Visibility.Visible : Visibility.Collapsed;
                    TxtDegerlerAyirici.Visibility = Visibility.Visible;
                    // Widths are set explicitly here (one star and a 32-pixel separator) because
                    // other branches set them to zero.
                    ColEskiDegerler.Width = new GridLength(1, GridUnitType.Star);
                    ColDegerlerAyirici.Width = new GridLength(32);
                    Grid.SetColumn(BorderYeniDegerler, 2);
                    Grid.SetColumnSpan(BorderYeniDegerler, 1);
                }

                if (hasOld)
                {
                    // Either payload may be plain text. JsonToItems then returns a single
                    // truncated raw line instead of failing.
                    var eskiItems = JsonToItems(_log.OldValues!, skipSatirlar: hasSatirlarSection, truncateAciklama: isPayloadStyleEntity);
                    IcEskiDegerler.ItemsSource = eskiItems;
                }
                if (hasNew)
                {
                    var yeniItems = JsonToItems(_log.NewValues!, skipSatirlar: hasSatirlarSection, truncateAciklama: isPayloadStyleEntity);
                    IcYeniDegerler.ItemsSource = yeniItems;
                }
            }

            // ParseSatirlarFromJson returns null for a missing or empty array, so the table
            // appears when at least one side yields a row. The missing side is passed as an empty
            // list.
            if (isQuote)
            {
                var eskiSatirlar = hasOld ? ParseSatirlarFromJson(_log.OldValues!) : null;
                var yeniSatirlar = hasNew ? ParseSatirlarFromJson(_log.NewValues!) : null;
                if (eskiSatirlar != null || yeniSatirlar != null)
                {
                    var (eskiKalemler, yeniKalemler) = ApplyKalemStatus(
                        eskiSatirlar ?? new List<TeklifKalemDisplay>(),
                        yeniSatirlar ?? new List<TeklifKalemDisplay>(),
                        _log.ActionType ?? "");

                    BordeKalemler.Visibility = Visibility.Visible;
                    TxtKalemlerAnaBaslik.Text = "Teklif Kalemleri";
                    // Each half of the table is hidden when its list is empty. For example, a
                    // CREATE entry with no old payload shows only the new half.
                    BorderEskiKalemler.Visibility = eskiKalemler.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    BorderYeniKalemler.Visibility = yeniKalemler.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                    // These heading checks use the exact ActionType case, while ApplyKalemStatus
                    // compares an uppercased copy.
                    TxtEskiKalemlerBaslik.Text = _log.ActionType == "DELETE" ? "Silinen Kalemler" : "Önceki Kalemler";
                    TxtYeniKalemlerBaslik.Text = _log.ActionType == "CREATE" ? "Teklif Kalemleri" : "Güncel Kalemler";
                    DgEskiKalemler.ItemsSource = eskiKalemler;
                    DgYeniKalemler.ItemsSource = yeniKalemler;
                }
            }

            // SALE/REFUND: new_values içindeki satırlardan Satış Detayı / İade Detayı tablosu gösterilir
            if ((isSale || isRefund) && hasNew)
            {
                // Sale and refund rows bypass ApplyKalemStatus, so both of their flags stay false.
                // This block runs after the quote block and replaces any table set there.
                var sillerSatirlar = ParseSatirlarFromJson(_log.NewValues!);
                if (sillerSatirlar != null && sillerSatirlar.Count > 0)
                {
                    BordeKalemler.Visibility = Visibility.Visible;
                    TxtKalemlerAnaBaslik.Text = isRefund ? "İade Detayı" : "Satış Detayı";
                    BorderEskiKalemler.Visibility = Visibility.Collapsed;
                    BorderYeniKalemler.Visibility = Visibility.Visible;
                    TxtYeniKalemlerBaslik.Text = isRefund ? "İade Alınan Ürünler" : "Satılan Ürünler";
                    DgYeniKalemler.ItemsSource = sillerSatirlar;
                }
            }

            if (!string.IsNullOrWhiteSpace(_log.IpAddress) || !string.IsNullOrWhiteSpace(_log.UserAgent))
            {
                BordeMeta.Visibility = Visibility.Visible;
                TxtIp.Text = !string.IsNullOrWhiteSpace(_log.IpAddress) ? "IP: " + _log.IpAddress : "";
                TxtUserAgent.Text = _log.UserAgent ?? "";
                // Without an IP line the user-agent text has its margin cleared, so no gap is left
                // above it.
                if (string.IsNullOrWhiteSpace(_log.IpAddress))
                    TxtUserAgent.Margin = new Thickness(0);
            }
        }

        /// <summary>
        /// Eski ve yeni kalemleri barkod eşleştirmesiyle işaretler: yalnızca eskide olanlar ve yalnızca yenide olanlar.
        /// Her iki listede barkod yoksa DELETE/CREATE işlemine göre işaretlenir.
        /// </summary>
        private static (List<TeklifKalemDisplay> eski, List<TeklifKalemDisplay> yeni) ApplyKalemStatus(
            List<TeklifKalemDisplay> oldList, List<TeklifKalemDisplay> newList, string actionType)
        {
            // Barcodes are compared after trimming and uppercasing, and blank barcodes are left
            // out, so " ab " matches "AB".
            var oldBarkodlar = oldList.Where(o => !string.IsNullOrWhiteSpace(o.Barkod))
                .Select(o => o.Barkod!.Trim().ToUpperInvariant()).ToList();
            var newBarkodlar = newList.Where(n => !string.IsNullOrWhiteSpace(n.Barkod))
                .Select(n => n.Barkod!.Trim().ToUpperInvariant()).ToList();

            // Barcode matching is used only when both sides have at least one barcode. Otherwise
            // each side falls back to a rule based on the action type and on which side lacks
            // barcodes.
            var hasBoth = oldBarkodlar.Count > 0 && newBarkodlar.Count > 0;
            var at = actionType?.ToUpperInvariant() ?? "";

            // Old rows get the first flag. Example: old barcodes A and B with new barcodes "b "
            // and C flags A but not B. When matching is on, an old row with a blank barcode is
            // also flagged, because IsInNew rejects blanks.
            var eskiResult = oldList.Select(o => new TeklifKalemDisplay(
                o.Sira, o.Barkod, o.UrunAdi, o.Miktar, o.BirimFiyat, o.IndirimYuzde, o.SatirToplam,
                o.ProductId, o.ImagePath,
                hasBoth ? !IsInNew(o.Barkod) : (at == "DELETE" || newBarkodlar.Count == 0),
                false,
                o.SeriNoMetin
            )).ToList();

            // New rows get the second flag. With the example above, C is flagged and B is not. In
            // the fallback, new rows are flagged for a CREATE or when the old side has no
            // barcodes.
            var yeniResult = newList.Select(n => new TeklifKalemDisplay(
                n.Sira, n.Barkod, n.UrunAdi, n.Miktar, n.BirimFiyat, n.IndirimYuzde, n.SatirToplam,
                n.ProductId, n.ImagePath,
                false,
                hasBoth ? !IsInOld(n.Barkod) : (at == "CREATE" || oldBarkodlar.Count == 0),
                n.SeriNoMetin
            )).ToList();

            return (eskiResult, yeniResult);

            // These local functions capture the two normalized lists and normalize the candidate
            // the same way before testing membership.
            bool IsInNew(string? barkod) => !string.IsNullOrWhiteSpace(barkod)
                && newBarkodlar.Contains(barkod.Trim().ToUpperInvariant());
            bool IsInOld(string? barkod) => !string.IsNullOrWhiteSpace(barkod)
                && oldBarkodlar.Contains(barkod.Trim().ToUpperInvariant());
        }

        private static Color IslemRengi(string action)
        {
            // The match is case-sensitive, and LOGOUT shares the fallback gray.
            return action switch
            {
                "CREATE" => Color.FromRgb(16, 185, 129),
                "UPDATE" => Color.FromRgb(59, 130, 246),
                "DELETE" => Color.FromRgb(239, 68, 68),
                "LOGIN" => Color.FromRgb(249, 115, 22),
                "LOGOUT" => Color.FromRgb(107, 114, 128),
                _ => Color.FromRgb(107, 114, 128)
            };
        }

        /// <summary>
        /// JSON içindeki "satirlar" dizisini parse eder. Teklif/Satış/İade için TeklifKalemDisplay listesi döner.
        /// Eski ve yeni log formatlarını destekler. Parse edilemezse veya satirlar yoksa null döner.
        /// </summary>
        private static List<TeklifKalemDisplay>? ParseSatirlarFromJson(string json)
        {
            // Any parse error, including GetString on a non-string value, returns null for the
            // whole array instead of a partial list.
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                if (!root.TryGetProperty("satirlar", out var satArr) || satArr.ValueKind != JsonValueKind.Array)
                    return null;
                var list = new List<TeklifKalemDisplay>();
                // The row number counts only object elements and starts at 1, so non-object
                // entries leave no gaps.
                var sira = 0;
                foreach (var el in satArr.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    sira++;
                    string barkod = "", urunAdi = "";
                    double miktar = 0, birimFiyat = 0, indirimYuzde = 0, satirToplam = 0;
                    long productId = 0;
                    string? imagePath = null;
                    var seriList = new List<string>();
                    foreach (var p in el.EnumerateObject())
                    {
                        // Keys are matched case-insensitively, and both snake_case and compact
                        // spellings are accepted for the product id and image path.
                        var name = p.Name.ToLowerInvariant();
                        switch (name)
                        {
                            case "barkod": barkod = p.Value.GetString() ?? ""; break;
                            case "urun_adi": urunAdi = p.Value.GetString() ?? ""; break;
                            case "product_id": case "productid":
                                productId = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetInt64() : 0;
                                // If no name has been seen yet, a placeholder built from the
                                // product id is used. A later "urun_adi" key overwrites it, while
                                // an earlier one is kept.
                                if (string.IsNullOrEmpty(urunAdi)) urunAdi = $"Ürün #{productId}"; break;
                            case "image_path": case "imagepath": imagePath = p.Value.GetString(); break;
                            case "miktar": miktar = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDouble() : 0; break;
                            case "birim_fiyat": birimFiyat = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDouble() : 0; break;
                            case "indirim_yuzde": indirimYuzde = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDouble() : 0; break;
                            case "satir_toplam": satirToplam = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetDouble() : 0; break;
                            case "seri_numaralari":
                                if (p.Value.ValueKind == JsonValueKind.Array)
                                    foreach (var sr in p.Value.EnumerateArray())
                                        if (sr.ValueKind == JsonValueKind.String) seriList.Add(sr.GetString() ?? "");
                                break;
                        }
                    }
                    // Serial numbers are kept only if they are strings and are joined with ", ".
                    // With none, the text is null.
                    var seriMetin = seriList.Count > 0 ? string.Join(", ", seriList) : null;
                    // Numbers are formatted with the current culture. For example, 1234.5 with
                    // "N2" gives "1,234.50" under en-US, and a discount of 12.5 gives "12.5%".
                    list.Add(new TeklifKalemDisplay(
                        sira,
                        barkod ?? "",
                        urunAdi ?? "—",
                        miktar.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                        birimFiyat.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                        indirimYuzde.ToString("N1", System.Globalization.CultureInfo.CurrentCulture) + "%",
                        satirToplam.ToString("N2", System.Globalization.CultureInfo.CurrentCulture),
                        productId, imagePath, false, false, seriMetin));
                }
                // An array with no object rows counts as absent, so callers treat it the same as a
                // missing "satirlar" key.
                return list.Count > 0 ? list : null;
            }
            catch { return null; }
        }

        /// <param name="skipSatirlar">True ise "satirlar" alanı eski/yeni değerler listesinde gösterilmez (kalemler ayrı tabloda gösterilir)</param>
        /// <param name="truncateAciklama">True ise "aciklama" alanı eski/yeni değerler listesinde gösterilmez</param>
        private static List<string> JsonToItems(string json, bool skipSatirlar = false, bool truncateAciklama = false)
        {
            // Only top-level properties become lines. A non-object root makes EnumerateObject
            // throw, which leads to the raw-text fallback.
            var items = new List<string>();
            try
            {
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                foreach (var p in root.EnumerateObject())
                {
                    // "cari_id" and "is_iade" are always hidden, whatever the flags are.
                    if (p.Name.Equals("cari_id", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (p.Name.Equals("is_iade", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (skipSatirlar && p.Name.Equals("satirlar", StringComparison.OrdinalIgnoreCase))
                        continue; // Teklif kalemlerini ayrı tabloda gösterirken tekrar etme
                    if (truncateAciklama && p.Name.Equals("aciklama", StringComparison.OrdinalIgnoreCase))
                        continue;

                    var key = FieldLabels.TryGetValue(p.Name.ToLowerInvariant(), out var lbl) ? lbl : p.Name;
                    if (p.Value.ValueKind == JsonValueKind.Array)
                    {
                        var arrList = p.Value.EnumerateArray().ToList();
                        // An empty array shows a dash. An array of objects becomes either a
                        // "satirlar" count line or one line per element. Any other array is joined
                        // as strings.
                        if (arrList.Count == 0)
                            items.Add($"{key}: —");
                        else if (arrList[0].ValueKind == JsonValueKind.Object)
                        {
                            if (p.Name.Equals("satirlar", StringComparison.OrdinalIgnoreCase))
                                items.Add($"{key}: {arrList.Count} kalem (aşağıda tabloda)");
                            else
                            {
                                // Each object becomes a numbered, indented line below a bare label
                                // line.
                                items.Add($"{key}:");
                                for (var i = 0; i < arrList.Count; i++)
                                {
                                    var obj = arrList[i];
                                    var parts = new List<string>();
                                    foreach (var prop in obj.EnumerateObject())
                                    {
                                        // Strings are read as text and every other kind uses its
                                        // JSON text, so numbers and booleans show as written.
                                        var v = prop.Value.ValueKind == JsonValueKind.String ? prop.Value.GetString() ?? "" : prop.Value.ValueKind == JsonValueKind.Number ? prop.Value.ToString() : prop.Value.ToString();
                                        var n = prop.Name.ToLowerInvariant();
                                        // Barcode and product name are each inserted at the front.
                                        // {"barkod":"X","urun_adi":"Y","miktar":2} gives "1. Y | X
                                        // | miktar: 2", and keys not listed are dropped.
                                        if (n == "barkod" || n == "urun_adi")
                                            parts.Insert(0, v);
                                        else if (n == "miktar" || n == "birim_fiyat" || n == "indirim_yuzde" || n == "satir_toplam")
                                            parts.Add($"{prop.Name}: {v}");
                                    }
                                    items.Add($"  {i + 1}. {string.Join(" | ", parts)}");
                                }
                            }
                        }
                        else
                            items.Add($"{key}: {string.Join(", ", arrList.Select(e => e.GetString() ?? "—"))}");
                    }
                    else
                    {
                        // Scalars are turned into text by kind. Booleans become the fixed strings
                        // Evet and Hayır, and JSON null becomes a dash.
                        var val = p.Value.ValueKind switch
                        {
                            JsonValueKind.Number => p.Value.ToString(),
                            JsonValueKind.String => p.Value.GetString() ?? "—",
                            JsonValueKind.True => "Evet",
                            JsonValueKind.False => "Hayır",
                            JsonValueKind.Null => "—",
                            _ => p.Value.ToString()
                        };
                        items.Add($"{key}: {val}");
                    }
                }
            }
            catch { items.Add(json.Length > 300 ? json[..300] + "..." : json); }
            // After a failure the list holds the lines already built plus at most the first 300
            // characters of the raw JSON, followed by "...".
            return items;
        }

        /// <summary>EntityId boşken (eski log / ayrıştırma) parse edilmiş JSON alanı ile teklifId çıkarır.</summary>
        private static long TryParseTeklifIdFromLogPayloads(string? oldJson, string? newJson)
        {
            // NewValues is checked before OldValues, so an id in the new payload wins. Only
            // numeric "teklif_id" or "TeklifId" properties are accepted, with exact key case.
            foreach (var raw in new[] { newJson, oldJson })
            {
                if (string.IsNullOrWhiteSpace(raw))
                    continue;
                try
                {
                    using var doc = JsonDocument.Parse(raw);
                    var root = doc.RootElement;
                    if (root.TryGetProperty("teklif_id", out var v) && v.ValueKind == JsonValueKind.Number)
                        return v.GetInt64();
                    if (root.TryGetProperty("TeklifId", out var v2) && v2.ValueKind == JsonValueKind.Number)
                        return v2.GetInt64();
                }
                catch
                {
                    // ignore
                }
            }
            // Zero means no id was found, and Doldur then hides the quote button.
            return 0;
        }

        private void BtnTeklifDetaydanAc_Click(object sender, RoutedEventArgs e)
        {
            long tid = 0;
            // Doldur stores a long in Tag, but an int is accepted too. Any other value leaves tid
            // at 0, and the click is ignored.
            if (BtnTeklifDetaydanAc.Tag is long l)
                tid = l;
            else if (BtnTeklifDetaydanAc.Tag is int i)
                tid = i;
            if (tid <= 0) return;
            // Setting Owner keeps the child window tied to this one, and ShowDialog blocks here
            // until it closes.
            var w = new TeklifDetayWindow(tid) { Owner = this };
            w.ShowDialog();
        }
    }
}
