/*
 * A dialog that takes a payment. The amount is entered as a whole-number part and a two-digit
 * fractional part, alongside a payment type chosen from a combo box and a free-text note. The
 * constructor can prefill these fields for editing, and it can set an upper bound that is both
 * shown to the user and enforced. When the user saves, the input is parsed and checked. The
 * results are stored in the three Sonuc properties and DialogResult becomes true, so callers
 * should read those properties only after ShowDialog returns true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElroVio.Data;

namespace ElroVio.Views;

/// <summary>Cari / tahsilat ödeme ekranı (<c>CariOdemeAlWindow.xaml</c>).</summary>
public partial class CariOdemeAlWindow : Window
{
    /// <summary>
    /// Used only to format the upper bound with N2 in the hint text and the warning message.
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Null means no limit; when set, BtnKaydet_Click rejects amounts above it.
    /// </summary>
    private readonly double? _miktarUstSinir;
    private readonly string _paraBirimi;

    public double MiktarSonuc { get; private set; }
    public string OdemeTipiSonuc { get; private set; } = "";
    public string AciklamaSonuc { get; private set; } = "";

    /// <param name="baslangicMiktar">Düzenleme: mevcut toplam (tam + kuruş alanlarına yazılır).</param>
    public CariOdemeAlWindow(
        string altMetin,
        double? miktarUstSinir = null,
        string? paraBirimi = null,
        bool duzenle = false,
        double? baslangicMiktar = null,
        string? baslangicOdemeTipi = null,
        string? baslangicAciklama = null)
    {
        InitializeComponent();
        _miktarUstSinir = miktarUstSinir;
        // The normalized currency appears in messages and in the label, where a blank value shows
        // as a dash.
        _paraBirimi = SablonTemplateHelper.NormalizeParaBirimi(paraBirimi);
        if (duzenle)
        {
            Title = "Ödeme al — düzenle";
            TxtBaslik.Text = "Tahsilat kaydını düzenle";
        }

        var alt = altMetin;
        if (miktarUstSinir.HasValue)
            alt += $"\n\nBu satış satırı için en fazla {miktarUstSinir.Value.ToString("N2", Tr)} {_paraBirimi} tahsil edilebilir.";
        TxtAlt.Text = alt;
        TxtParaBirimiEtiket.Text = string.IsNullOrWhiteSpace(_paraBirimi) ? "—" : _paraBirimi;

        // Only a positive starting amount is written into the fields; null, zero or negative
        // leaves them empty.
        if (baslangicMiktar is > 0)
            DoldurMiktar(baslangicMiktar.Value);
        if (!string.IsNullOrWhiteSpace(baslangicAciklama))
            TxtAciklama.Text = baslangicAciklama;
        if (!string.IsNullOrWhiteSpace(baslangicOdemeTipi))
        {
            // Matches item Content case-insensitively against the trimmed type and selects the
            // first hit; if nothing matches, the selection defined in XAML stays.
            foreach (ComboBoxItem item in CmbOdeme.Items)
            {
                if (string.Equals(item.Content?.ToString(), baslangicOdemeTipi.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    item.IsSelected = true;
                    break;
                }
            }
        }

        // The watermark is refreshed once the window has loaded, so it reflects any prefilled
        // fractional text; focus then goes to the whole-number field.
        Loaded += (_, _) =>
        {
            GuncelleKurusWatermark();
            TxtMiktarTam.Focus();
        };
    }

    /// <summary>
    /// Splits an amount into the two text boxes, for example 12.5 gives "12" and "50", and 7 gives
    /// "7" and "00".
    /// </summary>
    private void DoldurMiktar(double miktar)
    {
        var d = Math.Round(miktar, 2);
        var tam = (long)Math.Floor(d);
        var kurus = (int)Math.Round((d - tam) * 100);
        // If rounding the fraction reaches 100, it rolls over into the whole part so the
        // fractional field never shows three digits.
        if (kurus >= 100)
        {
            tam++;
            kurus = 0;
        }

        TxtMiktarTam.Text = tam.ToString(CultureInfo.InvariantCulture);
        TxtMiktarKurus.Text = kurus.ToString("00", CultureInfo.InvariantCulture);
    }

    private void TxtMiktarKurus_TextChanged(object sender, TextChangedEventArgs e) => GuncelleKurusWatermark();

    private void GuncelleKurusWatermark()
    {
        if (TxtKurusWatermark == null)
            return;
        // Shown only while the fractional box is empty or whitespace.
        TxtKurusWatermark.Visibility = string.IsNullOrWhiteSpace(TxtMiktarKurus?.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Cancels the whole typed text if any character is not a digit; BtnKaydet_Click parses and
    /// checks the fields again anyway.
    /// </summary>
    private void TxtRakam_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        foreach (var ch in e.Text)
        {
            if (!char.IsDigit(ch))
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
        // Input that fails to parse is rejected, and so is a result of zero, which catches "0"
        // with an empty fraction.
        if (!TryParseTamVeKurus(TxtMiktarTam?.Text, TxtMiktarKurus?.Text, out var m) || m <= 0)
        {
            MessageBox.Show("Geçerli bir miktar girin (tam kısım ve gerekiyorsa kuruş).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The 0.0001 tolerance lets an amount equal to the limit pass despite floating-point
        // error; with a limit of 100, an entry of 100.00 passes and 100.01 fails.
        if (_miktarUstSinir.HasValue && m > _miktarUstSinir.Value + 0.0001)
        {
            MessageBox.Show($"Tahsilat tutarı bu satış için izin verilen maksimumdan fazla (en fazla {_miktarUstSinir.Value.ToString("N2", Tr)} {_paraBirimi}).", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MiktarSonuc = Math.Round(m, 2);
        var item = CmbOdeme.SelectedItem as ComboBoxItem;
        // Falls back to "Nakit" when nothing is selected or the Content is not a string; the check
        // below also covers a blank string.
        OdemeTipiSonuc = (item?.Content as string) ?? "Nakit";
        if (string.IsNullOrWhiteSpace(OdemeTipiSonuc))
            OdemeTipiSonuc = "Nakit";
        else
            OdemeTipiSonuc = OdemeTipiSonuc.Trim();
        AciklamaSonuc = TxtAciklama.Text?.Trim() ?? "";
        DialogResult = true;
        Close();
    }

    /// <summary>Tam sayı kısmı ve kuruş (0–2 hane) birleşiminden tutar üretir. Boş kuruş = 0 kabul edilir.</summary>
    private static bool TryParseTamVeKurus(string? tamRaw, string? kurusRaw, out double value)
    {
        value = 0;
        tamRaw = (tamRaw ?? "").Trim().Replace(" ", "");
        kurusRaw = (kurusRaw ?? "").Trim().Replace(" ", "");
        if (tamRaw.Length > 0)
        {
            foreach (var ch in tamRaw)
                if (!char.IsDigit(ch))
                    return false;
        }

        // More than two fractional digits is rejected outright rather than rounded.
        if (kurusRaw.Length > 2)
            return false;
        foreach (var ch in kurusRaw)
            if (!char.IsDigit(ch))
                return false;

        if (tamRaw.Length == 0 && kurusRaw.Length == 0)
            return false;

        var tam = tamRaw.Length == 0 ? 0L : long.Parse(tamRaw, CultureInfo.InvariantCulture);
        var kurus = 0;
        if (kurusRaw.Length > 0)
        {
            var k2 = kurusRaw.Length == 1 ? kurusRaw.PadLeft(2, '0') : kurusRaw;
            kurus = int.Parse(k2, CultureInfo.InvariantCulture);
        }

        value = tam + kurus / 100.0;
        return true;
    }
}
