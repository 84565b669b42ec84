/*
 * Dialog where the user builds an ordered list of backup ZIPs, optionally adds a snapshot of the
 * current PostgreSQL database, and saves the merged result to a chosen file. The order set with
 * the up and down buttons is exactly the order passed to BackupMergeRunner.Run. That call runs on
 * a thread-pool task while the merge button is disabled and a wait cursor is shown. DialogResult
 * becomes true only after a successful merge.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using ElroVio.Data;

namespace ElroVio.Views;

public partial class MergeBackupsWindow : Window
{
    /// <summary>
    /// The list box is bound to this collection in the constructor, so every add, remove and move
    /// shows at once. It holds full paths with no case-insensitive duplicates.
    /// </summary>
    private readonly ObservableCollection<string> _zipPaths = new();

    public MergeBackupsWindow()
    {
        InitializeComponent();
        LstZips.ItemsSource = _zipPaths;
        Loaded += MergeBackupsWindow_Loaded;
    }

    private void MergeBackupsWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The snapshot option is offered only when PostgreSQL is the active database; otherwise it
        // is disabled and forced unchecked.
        ChkPostgres.IsEnabled = DatabaseContext.IsPostgreSQL;
        if (!DatabaseContext.IsPostgreSQL)
        {
            ChkPostgres.IsChecked = false;
            ChkPostgres.ToolTip = "Bu bilgisayarda veritabanı olarak PostgreSQL seçili değil.";
        }
    }

    private void BtnIptal_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void BtnZipEkle_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Filter = "ZIP arşivi|*.zip|Tüm dosyalar|*.*",
            Multiselect = true,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dlg.ShowDialog() != true)
            return;
        foreach (var f in dlg.FileNames)
        {
            // Paths are normalised to full form before the case-insensitive check, so one file
            // picked twice is listed once.
            var full = Path.GetFullPath(f);
            if (!_zipPaths.Contains(full, StringComparer.OrdinalIgnoreCase))
                _zipPaths.Add(full);
        }
    }

    private void BtnZipKaldir_Click(object sender, RoutedEventArgs e)
    {
        if (LstZips.SelectedItem is string s)
            _zipPaths.Remove(s);
    }

    private void BtnYukari_Click(object sender, RoutedEventArgs e)
    {
        // Index 0 is already at the top and -1 means the item is not in the list; both leave the
        // list unchanged.
        if (LstZips.SelectedItem is not string s || _zipPaths.IndexOf(s) <= 0)
            return;
        var i = _zipPaths.IndexOf(s);
        _zipPaths.Move(i, i - 1);
    }

    private void BtnAsagi_Click(object sender, RoutedEventArgs e)
    {
        if (LstZips.SelectedItem is not string s)
            return;
        var i = _zipPaths.IndexOf(s);
        // Nothing moves when the item is last or not found.
        if (i < 0 || i >= _zipPaths.Count - 1)
            return;
        _zipPaths.Move(i, i + 1);
    }

    private bool TryValidate(out bool includePg)
    {
        // A checked box counts only while PostgreSQL is active. With the snapshot, one ZIP or even
        // none passes; without it, at least two ZIPs are required.
        includePg = ChkPostgres.IsChecked == true && DatabaseContext.IsPostgreSQL;
        var count = _zipPaths.Count;
        if (!includePg && count < 2)
        {
            MessageBox.Show(
                "Birleştirmek için en az iki yedek ZIP ekleyin.",
                "M-Storage",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return false;
        }

        return true;
    }

    private async void BtnBirlestirKaydet_Click(object sender, RoutedEventArgs e)
    {
        if (!TryValidate(out var includePg))
            return;

        var save = new SaveFileDialog
        {
            Filter = "ZIP arşivi|*.zip|Tüm dosyalar|*.*",
            DefaultExt = "zip",
            FileName = $"M-Storage_Yedek_birlesik_{DateTime.Now:yyyyMMdd_HHmmss}.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (save.ShowDialog() != true)
            return;

        BtnBirlestirKaydet.IsEnabled = false;
        Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
        try
        {
            // The list and path are copied on the UI thread, so the background run works on a
            // fixed snapshot even if the list changes meanwhile.
            var zips = _zipPaths.ToList();
            var outPath = save.FileName;
            // ConfigureAwait(true) resumes on the UI thread, which the message boxes and control
            // updates after the await need.
            await Task.Run(() => BackupMergeRunner.Run(zips, includePg, outPath)).ConfigureAwait(true);
            MessageBox.Show(
                "Birleştirilmiş yedek oluşturuldu.\n\n" + outPath + "\n\n" +
                "Bu ZIP dosyasını «Yedek yükle» ile istediğiniz ortama yükleyebilirsiniz.",
                "M-Storage",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            // Any failure, such as a ZIP without a database, is reported and the window stays open
            // so the list can be adjusted and retried.
            MessageBox.Show("Birleştirme başarısız: " + ex.Message, "M-Storage", MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            // The cursor and button are restored after success, failure or an early return from
            // the try block.
            Mouse.OverrideCursor = null;
            BtnBirlestirKaydet.IsEnabled = true;
        }
    }
}
