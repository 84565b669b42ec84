/*
 * Reads template settings for order, invoice and quote exports through SettingsHelper and turns
 * raw setting strings into defaulted, clamped values, so a missing or malformed setting yields a
 * fallback instead of an exception. Product table columns are stored in two forms. A JSON list
 * under sablon_sutun_ayarlari wins whenever it has entries. Otherwise a legacy separated width
 * list is used and padded to the configured column count. Currency helpers resolve the active
 * code, preferring the remote value in remote-client mode, and map codes to symbols, while the
 * save methods write the same keys the getters read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ElroVio.Data
{
    /// <summary>Sipariş / Fatura / Teklif gibi şablon dışa aktarımlarında ayarlardan okunacak bilgiler.</summary>
    public static class SablonTemplateHelper
    {
        /// <summary>
        /// Setting keys shared by the getters and their save methods; changing a value here leaves
        /// data already stored under the old key unread.
        /// </summary>
        private const string LogoYoluKey = "sablon_logo_yolu";
        private const string LogoGenislikKey = "sablon_logo_genislik";
        private const string LogoYukseklikKey = "sablon_logo_yukseklik";
        private const string TabloSutunSayisiKey = "sablon_tablo_sutun_sayisi";
        private const string SutunGenislikleriKey = "sablon_sutun_genislikleri";
        private const string SutunAyarlariKey = "sablon_sutun_ayarlari";
        private const string SatirMinYukseklikKey = "sablon_satir_min_yukseklik";
        private const string UrunGorselGenislikKey = "sablon_urun_gorsel_genislik";
        private const string UrunGorselYukseklikKey = "sablon_urun_gorsel_yukseklik";
        private const string MaddeKeyPrefix = "sablon_madde_";
        private const string FirmaTabloSutunSayisiKey = "sablon_firma_tablo_sutun_sayisi";
        private const string FirmaTabloSutunAyarlariKey = "sablon_firma_tablo_sutun_ayarlari";
        private const string FirmaTabloFontBoyutuKey = "sablon_firma_tablo_font_boyutu";
        private const string FirmaTabloKalinKey = "sablon_firma_tablo_kalin";

        /// <summary>
        /// True when a non-blank logo path is configured; whether the file exists is not checked.
        /// </summary>
        public static bool LogoKullaniliyor => !string.IsNullOrWhiteSpace(LogoYolu);

        public static string LogoYolu
        {
            get => (SettingsHelper.Get(LogoYoluKey) ?? "").Trim();
        }

        /// <summary>Logo genişliği (cm). 0.5 - 20 arası.</summary>
        public static double LogoGenislikCm
        {
            // Falls back to 4 cm when unset or unparseable, and out-of-range values are pulled to
            // the nearest limit.
            get => ParseDouble(SettingsHelper.Get(LogoGenislikKey), 4.0, 0.5, 20.0);
        }

        /// <summary>Logo yüksekliği (cm). 0.5 - 20 arası.</summary>
        public static double LogoYukseklikCm
        {
            get => ParseDouble(SettingsHelper.Get(LogoYukseklikKey), 2.0, 0.5, 20.0);
        }

        /// <summary>
        /// Blank input returns the default. Invariant culture is tried first, then tr-TR, so "2.5"
        /// and "2,5" both give 2.5; invariant parsing rejects the comma because NumberStyles.Float
        /// has no thousands flag. A parsed value is clamped, so "30" becomes max, and text neither
        /// culture accepts returns the default.
        /// </summary>
        private static double ParseDouble(string? s, double def, double min, double max)
        {
            if (string.IsNullOrWhiteSpace(s)) return def;
            if (double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val) ||
                double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.GetCultureInfo("tr-TR"), out val))
                return Math.Clamp(val, min, max);
            return def;
        }

        /// <summary>Ürün tablosu sütun sayısı (1-10).</summary>
        public static int TabloSutunSayisi
        {
            get
            {
                var s = SettingsHelper.Get(TabloSutunSayisiKey);
                // Empty or non-integer text gives one column; 0 becomes 1 and 15 becomes 10.
                if (string.IsNullOrEmpty(s) || !int.TryParse(s, out var v)) return 1;
                return Math.Clamp(v, 1, 10);
            }
        }

        /// <summary>Sütun genişlikleri (cm). Sayıya göre karışık seçilebilir (1=3cm, 2=5cm, 3=2.5cm ...)</summary>
        public static double[] SutunGenislikleriCm
        {
            get
            {
                // The JSON column settings take precedence: when they hold entries, the result has
                // one width per entry, regardless of TabloSutunSayisi.
                var ayarlar = SutunAyarlari;
                if (ayarlar.Length > 0)
                    return ayarlar.Select(a => a.GenislikCm).ToArray();
                var s = SettingsHelper.Get(SutunGenislikleriKey) ?? "";
                // A semicolon is preferred whenever one is present so Turkish decimal commas
                // survive. "3;5;2,5" splits into 3, 5 and 2,5, while "3,5" is read as two columns
                // of 3 and 5.
                var sep = s.Contains(';') ? ';' : ',';
                var parts = s.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                var n = TabloSutunSayisi;
                var result = new double[n];
                // The result always has TabloSutunSayisi entries, and missing or unparseable parts
                // become 3 cm; with 4 columns and "3;5;2,5" the result is [3, 5, 2.5, 3].
                for (var i = 0; i < n; i++)
                {
                    if (i < parts.Length)
                    {
                        var part = parts[i].Trim();
                        if (double.TryParse(part, NumberStyles.Float, CultureInfo.InvariantCulture, out var val) ||
                            double.TryParse(part, NumberStyles.Any, CultureInfo.GetCultureInfo("tr-TR"), out val))
                            result[i] = Math.Clamp(val, 0.5, 20.0);
                        else
                            result[i] = 3.0;
                    }
                    else
                        result[i] = 3.0;
                }
                return result;
            }
        }

        /// <summary>Sütun ayarları: genişlik (cm), başlık. Yeni format sutun_ayarlari, eski format sutun_genislikleri.</summary>
        public static SutunAyar[] SutunAyarlari
        {
            get
            {
                // Blank, malformed or empty JSON all yield an empty array, which makes
                // SutunGenislikleriCm fall back to the legacy width list.
                var json = SettingsHelper.Get(SutunAyarlariKey) ?? "";
                if (string.IsNullOrWhiteSpace(json))
                    return Array.Empty<SutunAyar>();
                try
                {
                    var list = System.Text.Json.JsonSerializer.Deserialize<List<SutunAyarJson>>(json);
                    if (list == null || list.Count == 0)
                        return Array.Empty<SutunAyar>();
                    // Widths are clamped to 0.5–20 cm, and missing header or binding text becomes
                    // an empty string so consumers never see null.
                    return list.Select(x => new SutunAyar(Math.Clamp(x.w, 0.5, 20.0), x.h ?? "", x.b ?? "")).ToArray();
                }
                catch
                {
                    return Array.Empty<SutunAyar>();
                }
            }
        }

        /// <summary>
        /// Replaces the whole column list; saving an empty array stores "[]", which reads back as
        /// empty and re-enables the legacy width setting.
        /// </summary>
        public static void SutunAyarlariniKaydet(SutunAyar[] ayarlar)
        {
            var list = ayarlar.Select(a => new SutunAyarJson(a.GenislikCm, a.Baslik, a.BaglantiTipi)).ToList();
            var json = System.Text.Json.JsonSerializer.Serialize(list);
            SettingsHelper.Set(SutunAyarlariKey, json);
        }

        /// <summary>Para birimi kodu (TRY/USD/EUR/GBP).</summary>
        public static string ParaBirimi
        {
            get
            {
                // In remote-client mode a non-blank remote currency overrides the local
                // para_birimi setting; otherwise the local value is used, or TRY when unset.
                if (ElroVio.Services.AppState.IsRemoteClient && !string.IsNullOrWhiteSpace(ElroVio.Services.AppState.RemoteParaBirimi))
                    return ElroVio.Services.AppState.RemoteParaBirimi.Trim();
                return (SettingsHelper.Get("para_birimi") ?? "TRY").Trim();
            }
        }

        /// <summary>Seçili para biriminin sembolü (₺, $, €, £).</summary>
        public static string ParaSembol => ParaSembolOf(ParaBirimi);

        /// <summary>Geçerli para birimi kodunu normalize eder (TL/TRY/USD/EUR/GBP). Boşsa seçili para birimi döner.</summary>
        public static string NormalizeParaBirimi(string? value)
        {
            // Trims and upper-cases, so " tl " becomes TRY. Unknown codes pass through, so "chf"
            // becomes "CHF", and blank input returns the active currency from ParaBirimi.
            var code = (value ?? "").Trim().ToUpperInvariant();
            return code switch
            {
                "TL" or "TRY" => "TRY",
                "USD" => "USD",
                "EUR" => "EUR",
                "GBP" => "GBP",
                "" => ParaBirimi,
                _ => code
            };
        }

        /// <summary>Verilen para birimi koduna göre sembol döner (TL→₺, USD→$ vb.).</summary>
        public static string ParaSembolOf(string paraBirimi)
        {
            var code = NormalizeParaBirimi(paraBirimi);
            // Codes without a known symbol come back as the code itself, so CHF stays CHF.
            return code switch
            {
                "TRY" => "₺",
                "USD" => "$",
                "EUR" => "€",
                "GBP" => "£",
                _ => code
            };
        }

        /// <summary>Cari tipine göre geçerli para birimi: Tedarikçi→cari.ParaBirimi, diğer→firma TL.</summary>
        public static string CariParaBirimi(string? cariTipi, string? cariParaBirimi)
        {
            // Only accounts whose type contains "Tedarik" in any case and that have a non-blank
            // currency use their own currency; every other account uses the firm currency.
            if ((cariTipi ?? "").Contains("Tedarik", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(cariParaBirimi))
                return NormalizeParaBirimi(cariParaBirimi);
            return ParaBirimi;
        }

        /// <summary>Ürün tablosu satır minimum yüksekliği (cm).</summary>
        public static double SatirMinYukseklikCm
        {
            get => ParseDouble(SettingsHelper.Get(SatirMinYukseklikKey), 0.8, 0.3, 10.0);
        }

        /// <summary>Ürün görseli genişliği (cm).</summary>
        public static double UrunGorselGenislikCm
        {
            get => ParseDouble(SettingsHelper.Get(UrunGorselGenislikKey), 2.0, 0.5, 10.0);
        }

        /// <summary>Ürün görseli yüksekliği (cm).</summary>
        public static double UrunGorselYukseklikCm
        {
            get => ParseDouble(SettingsHelper.Get(UrunGorselYukseklikKey), 2.0, 0.5, 10.0);
        }

        /// <summary>Teklif şablonları için kök klasör (boş = Şablonlar/Teklif).</summary>
        public static string TeklifKokKlasor
        {
            get => (SettingsHelper.Get("sablon_teklif_kok_klasor") ?? "").Trim();
        }

        /// <summary>Teklif numaralı maddeler (1-6).</summary>
        public static string[] Maddeler
        {
            get
            {
                var list = new List<string>();
                // Always returns six entries with index 0 holding item 1, and unset items are
                // empty strings so positions stay aligned with MaddeKaydet indexes.
                for (var i = 1; i <= 6; i++)
                {
                    var m = (SettingsHelper.Get($"{MaddeKeyPrefix}{i}") ?? "").Trim();
                    list.Add(m);
                }
                return list.ToArray();
            }
        }

        public static void MaddeKaydet(int index, string? metin)
        {
            // Indexes outside 1–6 are ignored silently, matching the six slots Maddeler reads.
            if (index < 1 || index > 6) return;
            SettingsHelper.Set($"{MaddeKeyPrefix}{index}", (metin ?? "").Trim());
        }

        /// <summary>Firma bilgisi tablo sütun sayısı (1-8). Her sütunda Ad + Değer.</summary>
        public static int FirmaBilgisiTabloSutunSayisi
        {
            get
            {
                var s = SettingsHelper.Get(FirmaTabloSutunSayisiKey);
                // Defaults to one column and limits to 1–8, the same range the save method
                // enforces when writing.
                if (string.IsNullOrEmpty(s) || !int.TryParse(s, out var v)) return 1;
                return Math.Clamp(v, 1, 8);
            }
        }

        /// <summary>Firma bilgisi sütun bağlantıları JSON array. Örn: ["FirmaAdi","YetkiliKisi"]</summary>
        public static string[] FirmaBilgisiTabloSutunAyarlari
        {
            get
            {
                var json = SettingsHelper.Get(FirmaTabloSutunAyarlariKey) ?? "";
                if (string.IsNullOrWhiteSpace(json)) return Array.Empty<string>();
                try
                {
                    // A JSON null document gives an empty array; invalid JSON is swallowed the
                    // same way.
                    return System.Text.Json.JsonSerializer.Deserialize<List<string>>(json)?.ToArray() ?? Array.Empty<string>();
                }
                catch { return Array.Empty<string>(); }
            }
        }

        /// <summary>Firma bilgisi tablo yazı boyutu (pt, 6-14).</summary>
        public static int FirmaBilgisiTabloFontBoyutu
        {
            get
            {
                var s = SettingsHelper.Get(FirmaTabloFontBoyutuKey);
                // Trimmed before parsing; unset or non-numeric text gives 9 pt, and other values
                // are held to 6–14, which FirmaBilgisiTabloFontBoyutHalfPt doubles (9 pt becomes
                // 18).
                if (string.IsNullOrEmpty(s) || !int.TryParse(s.Trim(), out var v)) return 9;
                return Math.Clamp(v, 6, 14);
            }
        }

        /// <summary>Firma bilgisi tablo yazı boyutu (HalfPt, 12-28 arası: 6-14pt * 2).</summary>
        public static int FirmaBilgisiTabloFontBoyutHalfPt => FirmaBilgisiTabloFontBoyutu * 2;

        /// <summary>Firma bilgisi tablo yazı kalın mı.</summary>
        public static bool FirmaBilgisiTabloKalin
        {
            get
            {
                var s = SettingsHelper.Get(FirmaTabloKalinKey);
                // Unset means bold. When set, only "1" or "true" in any case mean bold, so "0",
                // "yes" or "false" all give regular text.
                if (string.IsNullOrWhiteSpace(s)) return true;
                return s.Trim() == "1" || s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Tablo sütun sayısı kadar sütun için genişlik (cm), başlık ve bağlantı tipini API'ye uygun JSON olarak döner.
        /// </summary>
        public static string ExportCanonicalSutunAyarlariJsonForApi()
        {
            // Builds exactly TabloSutunSayisi entries. With 3 columns and JSON settings of widths
            // 4 and 6, the output widths are [4, 6, 3], with headers and bindings for the first
            // two and empty strings for the third. JSON entries beyond the column count are
            // dropped.
            var n = TabloSutunSayisi;
            if (n < 1) n = 1;
            var wArr = SutunGenislikleriCm;
            var cars = SutunAyarlari;
            var list = new List<SutunAyarJson>();
            for (var i = 0; i < n; i++)
            {
                double w = 3.0;
                if (i < wArr.Length) w = wArr[i];
                else if (i < cars.Length) w = cars[i].GenislikCm;
                w = Math.Clamp(w, 0.5, 20.0);
                var h = i < cars.Length ? cars[i].Baslik ?? "" : "";
                var b = i < cars.Length ? cars[i].BaglantiTipi ?? "" : "";
                list.Add(new SutunAyarJson(w, h, b));
            }
            return System.Text.Json.JsonSerializer.Serialize(list);
        }

        public static void FirmaBilgisiTabloSutunAyarlariniKaydet(int sutunSayisi, string[] baglantilar)
        {
            // Column count and bindings are stored independently, so the binding list may be
            // shorter or longer than the count. At most eight bindings are kept and null entries
            // become empty strings.
            SettingsHelper.Set(FirmaTabloSutunSayisiKey, Math.Clamp(sutunSayisi, 1, 8).ToString());
            var list = (baglantilar ?? Array.Empty<string>()).Take(8).Select(b => b ?? "").ToList();
            var json = System.Text.Json.JsonSerializer.Serialize(list);
            SettingsHelper.Set(FirmaTabloSutunAyarlariKey, json);
        }

        /// <summary>Firma bilgisi alan anahtarına göre ayarlardan değer döner.</summary>
        public static string GetFirmaDeger(string alanKey)
        {
            if (string.IsNullOrWhiteSpace(alanKey) || alanKey == "") return "";
            // Maps display field keys to setting keys; lookup is case-sensitive, and unknown keys
            // give an empty string instead of throwing.
            var map = new Dictionary<string, string>
            {
                ["FirmaAdi"] = "firma_adi",
                ["YetkiliKisi"] = "yetkili_kisi",
                ["Telefon"] = "telefon",
                ["Adres"] = "firma_adres",
                ["VergiDairesi"] = "firma_vergi_dairesi",
                ["VergiNo"] = "firma_vergi_no",
                ["Eposta"] = "firma_eposta",
                ["Web"] = "firma_web",
                ["Fax"] = "firma_fax",
                ["Il"] = "firma_il",
                ["Ilce"] = "firma_ilce",
                ["ParaBirimi"] = "para_birimi",
            };
            return map.TryGetValue(alanKey, out var key) ? (SettingsHelper.Get(key) ?? "").Trim() : "";
        }

        /// <summary>Sütun ayarı: genişlik cm, başlık adı, bağlantı tipi. Başlık ve bağlantı ayrı kullanılabilir. API / yerel dışa aktarım ile aynı anlam.</summary>
        private record SutunAyarJson(double w, string h, string b);
    }
}
