/*
 * Maps a chart series index or the axis label to a SkiaSharp color from the current WPF
 * application's resources, cycling series through six keys and using gray when no Color resource
 * is found.
 */
using System.Windows;
using System.Windows.Media;
using SkiaSharp;

namespace CybeZa.WPF.Services;

public static class ChartPalette
{
    private static readonly string[] Keys =
    {
        Tm.CK_Series1(),
        Tm.CK_Series2(),
        Tm.CK_Series3(),
        Tm.CK_Series4(),
        Tm.CK_Series5(),
        Tm.CK_Series6(),
    };

    // Tema kaynağı çözümlenemezse kullanılan nötr gri.
    private static readonly SKColor Fallback = new(139, 135, 127);

    public static SKColor Series(int i)
    {
        int idx = i % Keys.Length;
        // The C# remainder keeps the sign, so i = -1 gives -1, which is shifted to 5, the last
        // key.
        if (idx < 0) idx += Keys.Length;
        return Resolve(Keys[idx]);
    }

    public static SKColor AxisLabel() => Resolve(Tm.CK_AxisLabel());

    private static SKColor Resolve(string key)
    {
        if (Application.Current?.Resources[key] is Color c)
            return new SKColor(c.R, c.G, c.B);
        return Fallback;
    }
}
