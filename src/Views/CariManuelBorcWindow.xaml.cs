/*
 * Modal dialog that collects a manual amount and note to raise or lower a cari balance, either as
 * a new record or as an edit of an existing one. The amount is typed into two digit-only boxes, a
 * whole part and a kuruş part. TryParseTamVeKurus joins them on save. On a valid save the rounded
 * amount and trimmed note land in MiktarSonuc and AciklamaSonuc, and DialogResult becomes true.
 * Callers should read those properties only after ShowDialog returns true. In BorcAzalt mode an
 * optional upper limit rejects larger amounts.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElroVio.Data;

namespace ElroVio.Views
{
    public partial class CariManuelBorcWindow : Window
    {
        /// <summary>
        /// The mode selects the title and help texts and decides whether the upper limit applies.
        /// </summary>
        public enum BorcMod { BorcArtir, BorcAzalt }

        /// <summary>BorcAzalt modunda girilebilecek en yüksek ödeme tutarı.</summary>
        private readonly double? _borcOdeUstSinir;
        /// <summary>
        /// Normalized currency text, shown next to the amount box and inside limit messages.
        /// </summary>
        private readonly string _paraBirimi;

        private static readonly System.Globalization.CultureInfo Tr = System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

        /// <summary>
        /// Set only by a successful save. It stays 0 after cancel.
        /// </summary>
        public double MiktarSonuc { get; private set; }
        public string AciklamaSonuc { get; private set; } = "";

        public CariManuelBorcWindow(
            BorcMod mod,
            double? borcOdeUstSinir = null,
            string? paraBirimi = null,
            bool duzenle = false,
            double? baslangicMiktar = null,
            string? baslangicAciklama = null)
        {
            InitializeComponent();
            // A limit passed together with BorcArtir is discarded, so it never restricts that
            // mode.
            _borcOdeUstSinir = mod == BorcMod.BorcAzalt ? borcOdeUstSinir : null;
            _paraBirimi = SablonTemplateHelper.NormalizeParaBirimi(paraBirimi);

            if (mod == BorcMod.BorcArtir)
            {
                Title = duzenle ? "Borç ekle — düzenle" : "Borç ekle";
                TxtBaslik.Text = duzenle ? "Borç kaydını düzenle" : "Borç ekle";
                TxtAlt.Text = duzenle
                    ? "Seçili borç ekleme kaydının tutarını veya açıklamasını düzeltin."
                    : "Tedarikçi / cari tarafındaki borç veya alacak tutarını artıran manuel kayıt (ör. düzeltme, ekstre).";
            }
            else
            {
                Title = duzenle ? "Borç öde — düzenle" : "Borç öde (borç azalt)";
                TxtBaslik.Text = duzenle ? "Borç ödeme kaydını düzenle" : "Borç azalt";
                var baseAlt = duzenle
                    ? "Seçili borç ödeme kaydının tutarını veya açıklamasını düzeltin."
                    : "Borcu / alacağı azaltan manuel kayıt (ör. mahsup, ödeme bildirimi).";
                // The limit line is added to the help text only in BorcAzalt mode and only when a
                // limit exists.
                if (borcOdeUstSinir.HasValue)
                    baseAlt += $"\n\nÖdeme bir borç kaydına bağlanmaz. En fazla: {borcOdeUstSinir.Value.ToString("N2", Tr)} {_paraBirimi}.";
                TxtAlt.Text = baseAlt;
            }

            TxtParaBirimiEtiket.Text = string.IsNullOrWhiteSpace(_paraBirimi) ? "—" : _paraBirimi;

            // Only a positive starting amount prefills the boxes. Null, zero or a negative value
            // leaves them empty.
            if (baslangicMiktar is > 0)
                DoldurMiktar(baslangicMiktar.Value);
            if (!string.IsNullOrWhiteSpace(baslangicAciklama))
                TxtAciklama.Text = baslangicAciklama;

            // The watermark is refreshed after load so it matches the prefilled kuruş text. Focus
            // then goes to the whole-part box.
            Loaded += (_, _) =>
            {
                GuncelleKurusWatermark();
                TxtMiktarTam.Focus();
            };
        }

        /// <summary>
        /// Splits an amount into whole and two-digit kuruş text. Example: 7.05 gives "7" and "05",
        /// and 12.5 gives "12" and "50".
        /// </summary>
        private void DoldurMiktar(double miktar)
        {
            var v = Math.Round(miktar, 2);
            var tam = (long)Math.Floor(v);
            var kurus = (int)Math.Round((v - tam) * 100);
            // If floating rounding yields 100 kuruş, the extra is carried into the whole part so
            // the kuruş box never shows "100".
            if (kurus >= 100)
            {
                tam++;
                kurus = 0;
            }
            TxtMiktarTam.Text = tam.ToString(System.Globalization.CultureInfo.InvariantCulture);
            TxtMiktarKurus.Text = kurus.ToString("00", System.Globalization.CultureInfo.InvariantCulture);
        }

        private void TxtMiktarKurus_TextChanged(object sender, TextChangedEventArgs e)
        {
            GuncelleKurusWatermark();
        }

        /// <summary>
        /// The null checks let this run even before the named elements are assigned. The watermark
        /// shows only while the kuruş box is blank.
        /// </summary>
        private void GuncelleKurusWatermark()
        {
            if (TxtKurusWatermark == null) return;
            TxtKurusWatermark.Visibility = string.IsNullOrWhiteSpace(TxtMiktarKurus?.Text)
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Cancels any typed composition containing a non-digit character, so both amount boxes
        /// accept only digits from the keyboard.
        /// </summary>
        private void TxtRakam_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            foreach (char c in e.Text)
            {
                if (!char.IsDigit(c))
                {
                    e.Handled = true;
                    break;
                }
            }
        }

        private void BtnIptal_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void BtnKaydet_Click(object sender, RoutedEventArgs e)
        {
            // Unparsable input and amounts of zero or less are both rejected with the same
            // warning, and the dialog stays open.
            if (!TryParseTamVeKurus(TxtMiktarTam?.Text, TxtMiktarKurus?.Text, out var m) || m <= 0)
            {
                MessageBox.Show("Geçerli bir miktar girin (tam kısım ve gerekiyorsa kuruş).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The 0.0001 tolerance lets an amount equal to the limit pass despite floating error.
            // With a limit of 150.00, an entry of 150,00 is accepted and 150,01 is refused.
            if (_borcOdeUstSinir.HasValue && m > _borcOdeUstSinir.Value + 0.0001)
            {
                MessageBox.Show(
                    $"Ödeme tutarı kalan borçtan fazla (en fazla {_borcOdeUstSinir.Value.ToString("N2", Tr)} {_paraBirimi}).",
                    "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // Rounded to two decimals, so MiktarSonuc always has kuruş precision.
            MiktarSonuc = Math.Round(m, 2);
            AciklamaSonuc = TxtAciklama.Text?.Trim() ?? "";
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Spaces are removed and both parts must be digits only. Kuruş is capped at two digits,
        /// and a blank whole part counts as 0. Returns false when both parts are empty.
        /// </summary>
        private static bool TryParseTamVeKurus(string? tamRaw, string? kurusRaw, out double value)
        {
            value = 0;
            tamRaw = (tamRaw ?? "").Trim().Replace(" ", "");
            kurusRaw = (kurusRaw ?? "").Trim().Replace(" ", "");
            if (tamRaw.Length > 0)
            {
                foreach (char c in tamRaw)
                    if (!char.IsDigit(c)) return false;
            }
            if (kurusRaw.Length > 2) return false;
            foreach (char c in kurusRaw)
                if (!char.IsDigit(c)) return false;
            if (tamRaw.Length == 0 && kurusRaw.Length == 0) return false;
            var tam = tamRaw.Length == 0 ? 0L : long.Parse(tamRaw, System.Globalization.CultureInfo.InvariantCulture);
            var kurus = 0;
            if (kurusRaw.Length > 0)
            {
                // A single kuruş digit is left-padded, so "5" means 05. Thus "12" and "5" give
                // 12.05, not 12.50.
                var k = kurusRaw.Length == 1 ? kurusRaw.PadLeft(2, '0') : kurusRaw;
                kurus = int.Parse(k, System.Globalization.CultureInfo.InvariantCulture);
            }
            value = tam + kurus / 100.0;
            return true;
        }
    }
}
