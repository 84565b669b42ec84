/*
 * Shows a splash window sized to half the pixel size of splash.png in the application folder, when
 * that file exists. Once loaded, it zooms its root element from 30% to full size over one second
 * with an ease-out curve. AnimateOutAndClose plays no exit animation and does not close the
 * window; it only runs the callback.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace ElroVio.Views;

/// <summary>Açılış splash — ekrana gelirken büyütme efektiyle.</summary>
public partial class SplashWindow : Window
{
    private static readonly TimeSpan ZoomInDuration = TimeSpan.FromSeconds(1.0);
    private const double ZoomStart = 0.3;
    private const double ZoomEnd = 1.0;

    public SplashWindow()
    {
        InitializeComponent();
        // A centred origin makes the zoom grow outward from the middle.
        Root.RenderTransformOrigin = new Point(0.5, 0.5);
        string splashPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "splash.png");
        if (File.Exists(splashPath))
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(splashPath, UriKind.Absolute);
            // OnLoad reads the whole image into memory when EndInit runs.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            ImgIcon.Source = bmp;
            // An 800×600 image gives a 400×300 window.
            Width = bmp.PixelWidth / 2.0;
            Height = bmp.PixelHeight / 2.0;
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The cast requires the XAML to set a ScaleTransform as the root's RenderTransform, and
        // throws otherwise.
        var st = (ScaleTransform)Root.RenderTransform;
        var scaleUp = new DoubleAnimation(ZoomStart, ZoomEnd, ZoomInDuration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
        st.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, scaleUp);
    }

    /// <summary>Çıkış animasyonu yok; yalnızca onComplete çağrılır.</summary>
    public void AnimateOutAndClose(Action onComplete)
    {
        // A null callback does nothing, and the window stays open.
        onComplete?.Invoke();
    }
}
