// Yerine geçen: WPF-UI'nin Wpf.Ui.Appearance ad alanı (ApplicationTheme, ApplicationThemeManager,
// ApplicationAccentColorManager); paket sunulmadığından yalnız programın çağırdığı üyeler.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public enum ApplicationTheme { Unknown, Dark, Light, HighContrast }

public static class ApplicationThemeManager
{
    private const string ThemeFolder = "pack://application:,,,/Wpf.Ui;component/Theme/";

    /// <summary>Uygulama kaynaklarındaki temel Light/Dark sözlüğünü istenen temayla değiştirir.</summary>
    public static void Apply(ApplicationTheme theme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica,
        bool updateAccent = true)
    {
        // updateAccent and backgroundEffect are ignored in this stub, so only the theme dictionary
        // is swapped. WPF-UI also reapplies the accent colours when updateAccent is true.
        var list = Application.Current.Resources.MergedDictionaries;
        var old = list.FirstOrDefault(d => d.Source?.OriginalString.StartsWith(ThemeFolder) == true);
        if (old != null) list.Remove(old);
        var name = theme == ApplicationTheme.Dark ? "Dark" : "Light";
        list.Insert(0, new ResourceDictionary { Source = new Uri(ThemeFolder + name + ".xaml", UriKind.Absolute) });
    }
}

public static class ApplicationAccentColorManager
{
    /// <summary>Vurgu rengini ve türevlerini uygulama kaynaklarına yazar.</summary>
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme, bool systemGlassColor,
        bool updateAccent)
    {
        var dark = applicationTheme == ApplicationTheme.Dark;
        var d = Application.Current.Resources;
        d["SystemAccentColor"] = systemAccent;
        d["SystemAccentColorPrimary"] = Shift(systemAccent, dark ? 0.15 : -0.1);
        d["SystemAccentColorSecondary"] = Shift(systemAccent, dark ? 0.3 : -0.2);
        d["SystemAccentColorTertiary"] = Shift(systemAccent, dark ? 0.45 : -0.3);
        d["SystemAccentBrush"] = Frozen(systemAccent);
        d["AccentFillColorDefaultBrush"] = Frozen((Color)d["SystemAccentColorPrimary"]);
        d["AccentTextFillColorPrimaryBrush"] = Frozen((Color)d["SystemAccentColorSecondary"]);
    }

    private static Color Shift(Color c, double f)
    {
        byte S(byte v) => (byte)Math.Clamp(f >= 0 ? v + (255 - v) * f : v * (1 + f), 0, 255);
        return Color.FromArgb(c.A, S(c.R), S(c.G), S(c.B));
    }

    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
