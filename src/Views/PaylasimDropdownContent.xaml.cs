/*
 * Dropdown panel that mirrors the shared ShareService instance. It shows the first local URL and,
 * when a tunnel is up, the tunnel link and share code, each with a copy button. While loaded it
 * listens to OnStateChanged and redraws through RefreshShareUi, which also runs right after each
 * toggle click. Only the toggle changes the service, via StopTunnel or BeginOpenTunnel; everything
 * else just reads its state.
 */
using System.Windows;
using System.Windows.Controls;
using ElroVio.Services;

namespace ElroVio.Views;

public partial class PaylasimDropdownContent : UserControl
{
    private readonly ShareService _share = ShareService.Instance;

    public PaylasimDropdownContent()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded stops the long-lived service from
        // holding this control once it leaves the tree; reopening subscribes again.
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _share.OnStateChanged += RefreshShareUi;
        RefreshShareUi();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _share.OnStateChanged -= RefreshShareUi;
    }

    private void RefreshShareUi()
    {
        // State changes may be raised off the UI thread, so the refresh is re-posted to this
        // control's dispatcher before any element is touched.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(RefreshShareUi));
            return;
        }

        var urls = _share.LocalUrls;
        var localPreview = urls.Count > 0 ? urls[0] : "—";
        TxtLocalUrl.Text = localPreview;
        TxtLocalUrl.ToolTip = localPreview;

        // The states are checked in priority order: cloudflared busy, then tunnel active, then
        // closed. While busy the toggle is disabled, so it cannot interrupt the download.
        if (_share.IsCloudflaredBusy)
        {
            TxtTunnelUrl.Text = _share.CloudflaredStatus ?? "cloudflared indiriliyor...";
            TxtTunnelUrl.ToolTip = "Paylaşım penceresini kapatsan da indirme sürer.";
            TxtShareCode.Text = "—";
            BtnTunnelToggle.Content = "İndiriliyor...";
            BtnTunnelToggle.IsEnabled = false;
            BtnCopyTunnel.Visibility = Visibility.Collapsed;
            BtnCopyCode.IsEnabled = false;
        }
        else if (_share.IsTunnelActive)
        {
            // An active tunnel without a URL yet shows a starting message and hides the tunnel
            // copy button until a later state change supplies the URL.
            if (_share.TunnelUrl is { } tunnelUrl)
            {
                TxtTunnelUrl.Text = tunnelUrl;
                TxtTunnelUrl.ToolTip = tunnelUrl;
                TxtShareCode.Text = _share.ShareCode ?? "—";
                BtnCopyTunnel.Visibility = Visibility.Visible;
                BtnCopyTunnel.IsEnabled = true;
                BtnCopyCode.IsEnabled = !string.IsNullOrEmpty(_share.ShareCode);
            }
            else
            {
                TxtTunnelUrl.Text = "Tünel başlatılıyor...";
                TxtTunnelUrl.ToolTip = null;
                TxtShareCode.Text = "—";
                BtnCopyTunnel.Visibility = Visibility.Collapsed;
                BtnCopyCode.IsEnabled = false;
            }

            BtnTunnelToggle.Content = "Tüneli kapat";
            BtnTunnelToggle.IsEnabled = true;
        }
        else
        {
            // In the closed state the last cloudflared status is shown if there is one; otherwise
            // it reads "Tünel kapalı".
            TxtTunnelUrl.Text = string.IsNullOrEmpty(_share.CloudflaredStatus)
                ? "Tünel kapalı"
                : _share.CloudflaredStatus;
            TxtTunnelUrl.ToolTip = null;
            TxtShareCode.Text = "—";
            BtnTunnelToggle.Content = "Tüneli aç";
            BtnTunnelToggle.IsEnabled = true;
            BtnCopyTunnel.Visibility = Visibility.Collapsed;
            BtnCopyCode.IsEnabled = false;
        }

        // The local copy button depends only on whether any local URL exists, in all three states.
        BtnCopyLocal.IsEnabled = urls.Count > 0;
    }

    private void BtnCopyLocal_Click(object sender, RoutedEventArgs e)
    {
        // Reads the service rather than the text box, which may be showing the "—" placeholder.
        var url = _share.LocalUrls.FirstOrDefault();
        if (!string.IsNullOrEmpty(url))
        {
            Clipboard.SetText(url);
            MessageBox.Show("Link panoya kopyalandı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnTunnelToggle_Click(object sender, RoutedEventArgs e)
    {
        if (_share.IsTunnelActive)
        {
            _share.StopTunnel();
            RefreshShareUi();
            return;
        }

        // The click is ignored while cloudflared is busy, matching the disabled button.
        if (_share.IsCloudflaredBusy)
            return;

        _share.BeginOpenTunnel();
        // This refresh shows whatever the service reports right after the call; later progress
        // arrives through OnStateChanged.
        RefreshShareUi();
    }

    private void BtnCopyTunnel_Click(object sender, RoutedEventArgs e)
    {
        var url = _share.TunnelUrl;
        if (!string.IsNullOrEmpty(url))
        {
            Clipboard.SetText(url);
            MessageBox.Show("Link panoya kopyalandı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void BtnCopyCode_Click(object sender, RoutedEventArgs e)
    {
        var code = _share.ShareCode;
        if (!string.IsNullOrEmpty(code))
        {
            Clipboard.SetText(code);
            MessageBox.Show("Paylaşım kodu panoya kopyalandı.", "M-Storage", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
}
