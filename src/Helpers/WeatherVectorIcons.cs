/*
 * Builds weather icons as WPF vector shapes on a 64×64 canvas, scaled into a 52×52 Viewbox, so one
 * drawing serves any size. Build picks a drawing routine from the weather code and whether it is
 * day, and every routine adds ellipses, lines, rectangles or paths to that shared canvas. The
 * caller supplies only two brushes: main for outlines, clouds and the moon, and accent for the
 * sun, precipitation and the lightning fill. Shapes added later draw on top of earlier ones, so
 * the order of Children.Add calls sets the layering.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace ElroVio.Helpers;

/// <summary>
/// <list type="bullet">
///   <item><description>WPF <see cref="System.Windows.Controls.Canvas"/> + vektör silüetler — 64×64 çerçeve ile hava odaklı simge</description></item>
///   <item><description>Üslup: dolgulu bulut kütleleri, konturlu güneş diski, yağmur/kar/sis, gök gürültüsü parlaması</description></item>
/// </list>
/// Renkler <c>main</c> / <c>accent</c> fırçalarıyla dışarıdan gelir.
/// </summary>
public static class WeatherVectorIcons
{
    /// <summary>
    /// Design size of the canvas; every coordinate in the draw routines is in this 64-unit space.
    /// </summary>
    private const double S = 64d;

    /// <summary>
    /// WMO hava kodu; <paramref name="isDayApi"/> yoksa gündüz/gece yerel saatten belirlenir.
    /// </summary>
    public static UIElement Build(int weatherCode, bool? isDayApi, Brush main, Brush accent)
    {
        // An explicit flag from the caller wins; only a null falls back to the local clock.
        var day = isDayApi ?? LocalDaySegment();
        // Uniform stretch scales the 64-unit canvas down to 52 device-independent units without
        // distortion.
        var viewbox = new Viewbox
        {
            Width = 52,
            Height = 52,
            Stretch = Stretch.Uniform
        };
        var canvas = new Canvas { Width = S, Height = S, SnapsToDevicePixels = true };

        // Codes are handled in groups, and any code not listed, including negatives, falls to the
        // partly cloudy drawing, so an icon is always produced.
        switch (weatherCode)
        {
            case 0:
                if (day) DrawClearDay(canvas, main, accent);
                else DrawClearNight(canvas, main, accent);
                break;
            case 1: case 2: case 3:
                DrawPartlyCloudy(canvas, main, accent, day);
                break;
            case 45: case 48:
                DrawFog(canvas, main);
                break;
            case 51: case 53: case 55:
                DrawDrizzle(canvas, main, accent);
                break;
            case 61: case 63: case 65: case 80: case 81: case 82:
                DrawRain(canvas, main, accent);
                break;
            case 71: case 73: case 75: case 77: case 85: case 86:
                DrawSnow(canvas, main, accent);
                break;
            case 95: case 96: case 99:
                DrawStorm(canvas, main, accent);
                break;
            default:
                DrawPartlyCloudy(canvas, main, accent, day);
                break;
        }

        viewbox.Child = canvas;
        return viewbox;
    }

    private static bool LocalDaySegment()
    {
        // Hours 6 through 19 count as day: 05:59 gives night, 06:00 day, 19:59 day, 20:00 night.
        var h = DateTime.Now.Hour;
        return h is >= 6 and < 20;
    }

    private static void DrawClearDay(Canvas c, Brush main, Brush accent)
    {
        // Diameter 22 at offset 21 centres the disk on (32,32), the middle of the canvas.
        var sun = new Ellipse { Width = 22, Height = 22, Fill = accent };
        Canvas.SetLeft(sun, 21);
        Canvas.SetTop(sun, 21);
        c.Children.Add(sun);
        // The disk radius is 11, so rays start 5 units clear of its edge and run 10 units outward.
        const double cx = 32, cy = 32, inR = 16, outR = 26;
        for (var i = 0; i < 8; i++)
        {
            // i * π/4 gives eight rays 45° apart, starting at angle 0, which points right.
            var a = i * Math.PI / 4;
            var ln = new Line
            {
                X1 = cx + inR * Math.Cos(a),
                Y1 = cy + inR * Math.Sin(a),
                X2 = cx + outR * Math.Cos(a),
                Y2 = cy + outR * Math.Sin(a),
                Stroke = main,
                StrokeThickness = 2.2,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            c.Children.Add(ln);
        }
        // güneş diskini gövde üzerinde keskinleştirmek için hafif kontur
        var h = new Ellipse { Width = 22, Height = 22, Stroke = main, StrokeThickness = 1.2, Fill = Brushes.Transparent };
        Canvas.SetLeft(h, 21);
        Canvas.SetTop(h, 21);
        c.Children.Add(h);
    }

    private static void DrawClearNight(Canvas c, Brush main, Brush accent)
    {
        // Faint halo: diameter 42 at offset 11, centred on (32,32) like the moon.
        var dm = new Ellipse { Width = 42, Height = 42, Fill = accent, Opacity = 0.22 };
        Canvas.SetLeft(dm, 11);
        Canvas.SetTop(dm, 11);
        c.Children.Add(dm);
        var moon = new Ellipse { Width = 28, Height = 28, Fill = main, Opacity = 0.96 };
        Canvas.SetLeft(moon, 18);
        Canvas.SetTop(moon, 18);
        c.Children.Add(moon);
        // Same size as the moon but shifted 8 right and 3 up; its translucent accent fill tints
        // part of the moon to suggest a crescent instead of cutting it away.
        var bite = new Ellipse { Width = 28, Height = 28, Fill = accent, Opacity = 0.35 };
        Canvas.SetLeft(bite, 24 + 2);
        Canvas.SetTop(bite, 15);
        c.Children.Add(bite);
        for (var i = 0; i < 5; i++)
        {
            var st = new Ellipse { Width = 1.5, Height = 1.5, Fill = main, Opacity = 0.9 };
            // Stars land at x = 10, 21, 32, 43, 54 and, through i % 3, at y = 8, 13, 18, 8, 13.
            Canvas.SetLeft(st, 10 + i * 11);
            Canvas.SetTop(st, 8 + (i % 3) * 5);
            c.Children.Add(st);
        }
    }

    private static void DrawPartlyCloudy(Canvas c, Brush main, Brush accent, bool day)
    {
        if (day)
        {
            var sumSmall = new Ellipse { Width = 16, Height = 16, Fill = accent };
            Canvas.SetLeft(sumSmall, 8);
            Canvas.SetTop(sumSmall, 10);
            c.Children.Add(sumSmall);
            var ring = new Ellipse { Width = 16, Height = 16, Stroke = main, StrokeThickness = 1, Fill = Brushes.Transparent };
            Canvas.SetLeft(ring, 8);
            Canvas.SetTop(ring, 10);
            c.Children.Add(ring);
        }
        else
        {
            var moon = new Ellipse { Width = 14, Height = 14, Fill = main, Opacity = 0.9 };
            Canvas.SetLeft(moon, 6);
            Canvas.SetTop(moon, 12);
            c.Children.Add(moon);
        }
        // The cloud is added last, so it overlaps the lower right of the small sun or moon.
        AddCloud(c, main, 18, 28, 1.0);
    }

    private static void DrawFog(Canvas c, Brush main)
    {
        for (var i = 0; i < 4; i++)
        {
            // Bars sit 9 apart at y = 22, 31, 40, 49; opacity rises 0.35, 0.5, 0.65, 0.8 toward
            // the bottom.
            var y = 22 + i * 9;
            var op = 0.35 + i * 0.15;
            // Width shrinks by 4 as left grows by 2, so every bar stays centred on x = 32.
            var r = new Rectangle { Width = 44 - i * 4, Height = 3.5, RadiusX = 2, RadiusY = 2, Fill = main, Opacity = op };
            Canvas.SetLeft(r, 10 + i * 2);
            Canvas.SetTop(r, y);
            c.Children.Add(r);
        }
    }

    private static void DrawDrizzle(Canvas c, Brush main, Brush accent)
    {
        AddCloud(c, main, 12, 24, 0.95);
        for (var i = 0; i < 5; i++)
        {
            var d = new Ellipse { Width = 3, Height = 5, Fill = accent, Opacity = 0.9 };
            Canvas.SetLeft(d, 16 + i * 9);
            // i % 2 staggers drops between y 44 and 47.
            Canvas.SetTop(d, 44 + (i % 2) * 3);
            c.Children.Add(d);
        }
    }

    private static void DrawRain(Canvas c, Brush main, Brush accent)
    {
        AddCloud(c, main, 10, 22, 1.0);
        for (var i = 0; i < 6; i++)
        {
            var ln = new Line
            {
                X1 = 14 + i * 8,
                Y1 = 46,
                X2 = 10 + i * 8,
                Y2 = 58,
                Stroke = accent,
                StrokeThickness = 2,
                Opacity = 0.85,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            c.Children.Add(ln);
        }
    }

    private static void DrawSnow(Canvas c, Brush main, Brush accent)
    {
        AddCloud(c, main, 10, 22, 1.0);
        for (var i = 0; i < 4; i++)
        {
            var fl = CreateSnowflake(main, accent);
            // Flakes are 10 wide and placed 11 apart, at x = 14, 25, 36, 47, leaving a 1-unit gap.
            Canvas.SetLeft(fl, 14 + i * 11);
            Canvas.SetTop(fl, 44);
            c.Children.Add(fl);
        }
    }

    private static UIElement CreateSnowflake(Brush main, Brush accent)
    {
        // Each flake is its own 10×10 canvas, so its lines use local coordinates and the caller
        // moves it as one unit.
        var g = new Canvas { Width = 10, Height = 10 };
        var v = new Line
        {
            X1 = 5,
            Y1 = 0,
            X2 = 5,
            Y2 = 10,
            Stroke = main,
            StrokeThickness = 1.6
        };
        var h = new Line
        {
            X1 = 0,
            Y1 = 5,
            X2 = 10,
            Y2 = 5,
            Stroke = main,
            StrokeThickness = 1.6
        };
        // The diagonals are thinner and drawn in accent, over the main-coloured cross.
        var d1 = new Line
        {
            X1 = 1,
            Y1 = 1,
            X2 = 9,
            Y2 = 9,
            Stroke = accent,
            StrokeThickness = 1.2,
            Opacity = 0.9
        };
        var d2 = new Line
        {
            X1 = 9,
            Y1 = 1,
            X2 = 1,
            Y2 = 9,
            Stroke = accent,
            StrokeThickness = 1.2,
            Opacity = 0.9
        };
        g.Children.Add(v);
        g.Children.Add(h);
        g.Children.Add(d1);
        g.Children.Add(d2);
        return g;
    }

    private static void DrawStorm(Canvas c, Brush main, Brush accent)
    {
        AddCloud(c, main, 8, 20, 1.0);
        // The bolt path uses canvas coordinates directly, running from (38,38) down to (30,62).
        var flash = new Path
        {
            Fill = accent,
            Data = Geometry.Parse("M38,38 L28,52 L34,52 L30,62 L44,44 L36,44 Z"),
            Opacity = 0.95
        };
        c.Children.Add(flash);
        // The same geometry again, drawn as a thin outline over the fill so the bolt stays
        // distinct from the cloud.
        var pk = new Path
        {
            Stroke = main,
            StrokeThickness = 0.8,
            Data = Geometry.Parse("M38,38 L28,52 L34,52 L30,62 L44,44 L36,44 Z"),
            Fill = Brushes.Transparent
        };
        c.Children.Add(pk);
    }

    /// <summary>Bulut silüeti: birbirine geçen ovaller.</summary>
    private static void AddCloud(Canvas c, Brush fill, double left, double top, double op = 1)
    {
        // Each blob gets the opacity separately, so where blobs overlap with op below 1 the area
        // shows through twice.
        void Blob(double w, double h, double x, double y)
        {
            var e = new Ellipse { Width = w, Height = h, Fill = fill, Opacity = op };
            Canvas.SetLeft(e, x);
            Canvas.SetTop(e, y);
            c.Children.Add(e);
        }
        // The widest blob (36×22) forms the base; the other two sit 6 and 4 units higher, so the
        // cloud reaches above the given top and about 50 units right of left.
        Blob(28 + 8, 22, left + 8, top);
        Blob(28, 24, left, top - 6);
        Blob(28, 24, left + 22, top - 4);
    }
}
