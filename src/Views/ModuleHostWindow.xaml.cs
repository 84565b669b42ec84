/*
 * Generic window that hosts a module's UserControl and shows a title chosen from its ModuleKey.
 * The design minimum size is passed to WindowChromeFit.ClampMinSizeToPrimaryWorkArea on load and
 * on DPI changes. On closing, hosted settings content with unsaved changes lets the user save,
 * discard or cancel the close.
 */
using System.ComponentModel;
using System.Windows;
using ElroVio.License;
using ElroVio.Helpers;
using ElroVio.Views.Pages;

namespace ElroVio.Views;

public partial class ModuleHostWindow : Window
{
    /// <summary>Tüm modül pencerelerinin tasarım WPF minimum genişliği.</summary>
    private const double DesignMinWidth = 960;

    /// <summary>Tüm modül pencerelerinin tasarım WPF minimum yüksekliği.</summary>
    private const double DesignMinHeight = 620;

    public ModuleHostWindow(ModuleKey moduleKey, System.Windows.Controls.UserControl content)
    {
        InitializeComponent();
        // The same call runs on Loaded and on every DpiChanged, so the minimums are recomputed
        // whenever the window's DPI changes.
        DpiChanged += (_, _) => WindowChromeFit.ClampMinSizeToPrimaryWorkArea(this, DesignMinWidth, DesignMinHeight);
        Loaded += (_, _) => WindowChromeFit.ClampMinSizeToPrimaryWorkArea(this, DesignMinWidth, DesignMinHeight);
        var title = GetModuleTitle(moduleKey);
        TxtModuleTitle.Text = title;
        Title = "M-Storage — " + title;
        ModuleContentHost.Content = content;
        Closing += ModuleHostWindow_Closing;
    }

    private static string GetModuleTitle(ModuleKey key)
    {
        // Any key not listed falls back to the generic "Modül" title.
        return key switch
        {
            ModuleKey.Anasayfa => "Anasayfa",
            ModuleKey.Kullanici => "Kullanıcılar",
            ModuleKey.Stok => "Stok",
            ModuleKey.Depo => "Depo",
            ModuleKey.Ariza => "Arıza",
            ModuleKey.Hatirlatici => "Hatırlatıcı",
            ModuleKey.Cari => "Cari",
            ModuleKey.Teklif => "Teklif",
            ModuleKey.Satis => "Satış",
            ModuleKey.Rapor => "Rapor",
            ModuleKey.Logs => "Loglar",
            ModuleKey.Ayarlar => "Ayarlar",
            _ => "Modül"
        };
    }

    private void ModuleHostWindow_Closing(object? sender, CancelEventArgs e)
    {
        // Only AyarlarPage is checked; any other content closes without a prompt.
        if (ModuleContentHost.Content is AyarlarPage ayarlarPage && ayarlarPage.IsDirty)
        {
            var result = MessageBox.Show(
                "Kaydedilmemiş değişiklikler var. Kaydetmek ister misiniz?",
                "M-Storage",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);
            if (result == MessageBoxResult.Cancel)
            {
                // Cancel keeps the window open; No closes without saving; Yes saves first, then
                // lets the close continue.
                e.Cancel = true;
                return;
            }
            if (result == MessageBoxResult.Yes)
                ayarlarPage.SaveSettings();
        }
    }
}
