/*
 * Keeps the app's light/dark mode, accent colour and three zone colours in an in-memory settings
 * object, and turns them into colour and brush resources in the application's resource dictionary.
 * Initialize loads the saved settings and applies them without writing anything back. Each public
 * setter changes one field in memory, reapplies, and then persists only that field through Save.
 * Apply switches the WPF-UI base theme, swaps the app's icon and extension dictionaries, and then
 * runs ApplyColors. ApplyColors blends the accent into hover, fill, background, card, zone and
 * text colours and writes each one as both a Color and a frozen brush.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Wpf.Ui.Appearance;

namespace CybeZa.WPF.Services;

/// <summary>
/// Uygulamanın ana renk (primary) yönetimi ve açık/koyu tema geçişi.
/// </summary>
public static class ThemeService
{
    /// <summary>
    /// A display name paired with a hex colour string; the hex is what gets stored in settings and
    /// parsed when colours are applied.
    /// </summary>
    public record AccentPreset(string Name, string Hex);

    public static readonly IReadOnlyList<AccentPreset> AccentPresets = new[]
    {
        new AccentPreset("Mavi", "#2563EB"),
        new AccentPreset("Gündoğumu", "#F59E0B"),
        new AccentPreset("Gökyüzü", "#0EA5E9"),
        new AccentPreset("Turkuaz", "#14B8A6"),
        new AccentPreset("Zümrüt", "#10B981"),
        new AccentPreset("Gül", "#F43F5E"),
        new AccentPreset("Kiraz", "#EC4899"),
        new AccentPreset("Mor", "#8B5CF6"),
        new AccentPreset("Gökmavi", "#6366F1"),
        new AccentPreset("Turuncu", "#F97316"),
        new AccentPreset("Kehribar", "#D97706"),
    };

    /// <summary>Bölge (ribbon/sol/sağ) rengi seçeneklerinin seçilebilir paleti.</summary>
    public static readonly IReadOnlyList<AccentPreset> ZonePalette =
    [
        new AccentPreset("Pastel Mavi", "#E6EDF9"),
        .. AccentPresets
    ];

    /// <summary>
    /// Relative URIs for the paired light and dark dictionaries that SwapDictionary exchanges in
    /// the merged dictionaries; matching is by Source equality with these exact Uri values.
    /// </summary>
    private static readonly Uri LightIcons = new("Themes/LightIcons.xaml", UriKind.Relative);
    private static readonly Uri DarkIcons = new("Themes/DarkIcons.xaml", UriKind.Relative);
    private static readonly Uri LightExt = new("Themes/LightExt.xaml", UriKind.Relative);
    private static readonly Uri DarkExt = new("Themes/DarkExt.xaml", UriKind.Relative);

    /// <summary>
    /// Holds a default instance until Initialize replaces it with the loaded settings; every getter
    /// and ApplyColors read from this object.
    /// </summary>
    private static AppSettings _settings = new();

    /// <summary>
    /// Only the exact string "Dark" counts as dark; any other stored value, including null, means
    /// light.
    /// </summary>
    public static bool IsDark => _settings.ThemeMode == "Dark";
    public static string AccentHex => _settings.AccentColor;

    // Yardımcı sabit renkler (fluent token tutarlılığı için sabit değerlere sabitlenir)
    private static readonly Color LightTextPrimary  = (Color)ColorConverter.ConvertFromString("#0F172A");
    private static readonly Color LightBackground   = (Color)ColorConverter.ConvertFromString("#F1F5F9");
    private static readonly Color DarkBackground    = (Color)ColorConverter.ConvertFromString("#0B1220");
    private static readonly Color DarkSubtleFill    = (Color)ColorConverter.ConvertFromString("#1C2537");
    private static readonly Color LightCardSurface  = (Color)ColorConverter.ConvertFromString("#FFFFFF");
    private static readonly Color DarkCardSurface   = (Color)ColorConverter.ConvertFromString("#253044");

    /// <summary>Program açılışında bir kez: kayıtlı ayarı uygula.</summary>
    public static void Initialize()
    {
        // Settings are loaded before Apply so the first application of theme and colours uses the
        // saved values; persist is false because nothing changed yet.
        _settings = SettingsService.Load();
        Apply(persist: false);
    }

    public static void ToggleTheme() => SetTheme(!IsDark);

    public static void SetTheme(bool dark)
    {
        _settings.ThemeMode = dark ? "Dark" : "Light";
        Apply(persist: true);
    }

    public static void SetAccent(string hex)
    {
        // The in-memory value is updated first because ApplyColors reads the accent from
        // _settings, not from the argument.
        _settings.AccentColor = hex;
        ApplyColors();
        Save(s => s.AccentColor = hex);
    }

    /// <summary>Yalnız seçilen renk yazılır: taze okunan ayara uygulanır, açılıştan beri kaydedilenler korunur.</summary>
    private static void Save(Action<AppSettings> change)
    {
        var s = SettingsService.Load();
        change(s);
        SettingsService.Save(s);
    }

    /// <summary>
    /// An unrecognised zone id gets FallbackColors.ToolbarColor rather than any stored value.
    /// </summary>
    public static string GetZoneColor(string zoneId) => zoneId switch
    {
        ZoneIds.Toolbar         => _settings.ToolbarColor,
        ZoneIds.LeftRail        => _settings.LeftRailColor,
        ZoneIds.RightRail       => _settings.RightRailColor,
        _                       => FallbackColors.ToolbarColor,
    };

    public static void SetZoneColor(string zoneId, string hex)
    {
        // One delegate serves both the in-memory update and the persisted one, so the two writes
        // stay the same; an unknown zone id yields null and the method exits with nothing changed
        // or saved.
        Action<AppSettings>? set = zoneId switch
        {
            ZoneIds.Toolbar    => s => s.ToolbarColor = hex,
            ZoneIds.LeftRail   => s => s.LeftRailColor = hex,
            ZoneIds.RightRail  => s => s.RightRailColor = hex,
            _ => null,
        };
        if (set is null) return;
        set(_settings);
        ApplyColors();
        Save(set);
    }

    /// <summary>
    /// Order matters: ApplyColors runs after the dictionary swaps because SetZoneTokens reads
    /// TextPrimary and other theme resources through GetResourceColor, and those must already come
    /// from the new light or dark dictionaries.
    /// </summary>
    private static void Apply(bool persist)
    {
        // 1) Karanlık/aydınlık yüzey tabanı: WPF-UI kendi Light/Dark dictionary'lerini swap eder.
        ApplicationThemeManager.Apply(
            IsDark ? ApplicationTheme.Dark : ApplicationTheme.Light,
            Wpf.Ui.Controls.WindowBackdropType.None,
            false);

        // 2) Uygulamaya özel ikon/palet dictionary'leri
        SwapDictionary(LightIcons, DarkIcons, IsDark);
        SwapDictionary(LightExt, DarkExt, IsDark);
        // 3) Renkleri (accent + tüm tokenlar) uygula — EN SON
        ApplyColors();

        // Only ThemeMode is written back, taken from memory, so other values saved to disk since
        // startup are not overwritten.
        if (persist)
            Save(s => s.ThemeMode = _settings.ThemeMode);
    }

    private static void ApplyColors()
    {
        var accent = (Color)ColorConverter.ConvertFromString(_settings.AccentColor);
        // Blend weights are the share of the accent: 0.82 keeps 82% accent and mixes in 18% of the
        // dark text colour, so pressed at 0.65 comes out darker than hover.
        var accentHover = Blend(accent, LightTextPrimary, 0.82);
        var accentPressed = Blend(accent, LightTextPrimary, 0.65);
        var subtleFill = IsDark ? Blend(accent, DarkSubtleFill, 0.14) : Blend(accent, Colors.White, 0.08);
        var textOnAccent = IsDark ? Blend(accent, Colors.White, 0.7) : Blend(accent, LightTextPrimary, 0.85);

        var d = Application.Current.Resources;

        // Primary / UnifiedTopBar rengi = accent (tüm ana renk tuşları tek renk)
        SetColor(d, ColorKeys.Primary, accent);
        SetColor(d, ColorKeys.UnifiedTopBar, accent);
        SetColor(d, ColorKeys.Accent, accent);
        SetColor(d, ColorKeys.AccentHover, accentHover);
        SetColor(d, ColorKeys.AccentPressed, accentPressed);
        SetColor(d, ColorKeys.AccentFill,  subtleFill);
        // Fill, border and line tokens all receive the same subtle fill colour.
        SetColor(d, ColorKeys.AccentBorder, subtleFill);
        SetColor(d, ColorKeys.AccentLine, subtleFill);
        SetColor(d, ColorKeys.TextOnAccent, textOnAccent);

        // Nötr yüzey tokenleri
        var isChroma = Math.Max(accent.R, Math.Max(accent.G, accent.B)) -
                       Math.Min(accent.R, Math.Min(accent.G, accent.B)) >= 36;

        var neutralBg = IsDark ? DarkBackground : LightBackground;
        // A chromatic accent tints the neutral background by 5% in dark mode and 3% in light mode.
        var neutralBgTint = isChroma ? Blend(accent, neutralBg, IsDark ? 0.05 : 0.03) : neutralBg;
        SetColor(d, ColorKeys.BackgroundBase, neutralBgTint);
        SetColor(d, ColorKeys.BackgroundCanvas, neutralBgTint);
        SetColor(d, ColorKeys.Background, neutralBgTint);

        // Card yüzey tokenleri
        var cardSurface = IsDark ? DarkCardSurface : LightCardSurface;
        var cardTinted = isChroma ? Blend(accent, cardSurface, 0.1) : cardSurface;
        SetColor(d, ColorKeys.CardSurface, cardTinted);

        // Toolbar rengi seçili değilse kullanılacak yedek renk
        var toolbarFallback = IsDark ? Blend(accent, DarkBackground, 0.72) : Blend(accent, LightTextPrimary, 0.88);

        // Bölge tokenleri
        SetToolbarTokens(d, toolbarFallback);
        // The left and right rails fall back to the tinted neutral background, not to the toolbar
        // fallback.
        SetZoneTokens(d, ColorKeys.ZoneLeft, _settings.LeftRailColor, neutralBgTint, accent);
        SetZoneTokens(d, ColorKeys.ZoneRight, _settings.RightRailColor, neutralBgTint, accent);

        // Secondary text tokenleri
        var tertiaryText = Blend(accent, Colors.White, 0.7);
        SetColor(d, ColorKeys.SecondaryText, tertiaryText);

        // Accent gradient brush
        var gradient = new LinearGradientBrush(
            new GradientStopCollection
            {
                new GradientStop(accent, 0.0),
                new GradientStop(accentPressed, 1.0)
            },
            new Point(0, 0),
            new Point(1, 1));
        // Frozen objects cannot be modified afterwards and can be shared; replacing the dictionary
        // entry on each call is what refreshes consumers.
        gradient.Freeze();
        d[EczaResourceKeys.UnifiedAccentGradientBrush] = gradient;

        // Drop shadow efekti
        var dropShadow = new DropShadowEffect
        {
            Color = accent,
            Opacity = 0.4,
            BlurRadius = 18,
            ShadowDepth = 4,
            Direction = 270,
            RenderingBias = RenderingBias.Performance
        };
        dropShadow.Freeze();
        d[EczaResourceKeys.UnifiedAccentDropShadow] = dropShadow;

        // WPF-UI native accent (Button.Primary, ToggleButton, Switch vb.)
        ApplicationAccentColorManager.Apply(accent, IsDark ? ApplicationTheme.Dark : ApplicationTheme.Light,
            false, false);
    }

    private static void SetToolbarTokens(ResourceDictionary d, Color fallback)
    {
        // The stored toolbar hex goes through ResolveZoneColor, so an empty or unparsable value
        // silently becomes the fallback.
        var zColor = ResolveZoneColor(_settings.ToolbarColor, fallback);
        // Metin rengi, zeminin parlaklığına (eşik 0.55) göre koyu ya da beyaz seçilir.
        var isLight = Luminance(zColor) > 0.55;
        var zText = isLight ? LightTextPrimary : Colors.White;

        SetColor(d, ColorKeys.ZoneToolbar, zColor);
        SetColor(d, ColorKeys.ZoneToolbar + ColorKeys.Foreground,  zText);
        // The secondary text is 86% of the text colour mixed with 14% of the toolbar colour, which
        // keeps it readable against the same background.
        SetColor(d, ColorKeys.ZoneToolbar + ColorKeys.SecondaryText,  Blend(zText, zColor, 0.86));
        // Borders and muted text are translucent black on a light background and translucent white
        // on a dark one.
        SetColor(d, ColorKeys.ZoneToolbar + ColorKeys.Border, isLight
            ? Color.FromArgb(0x1A, 0x00, 0x00, 0x00)
            : Color.FromArgb(0x1F, 0xFF, 0xFF, 0xFF));
        SetColor(d, ColorKeys.ZoneToolbar + ColorKeys.TextMuted, isLight
            ? Color.FromArgb(0x2E, 0x00, 0x00, 0x00)
            : Color.FromArgb(0x36, 0xFF, 0xFF, 0xFF));
    }

    private static void SetZoneTokens(ResourceDictionary d, string zoneKey, string zoneHex, Color neutralBg, Color accent)
    {
        // With no zone colour chosen, the zone uses the neutral background and the theme's own
        // text and border colours; muted text becomes the accent.
        if (string.IsNullOrEmpty(zoneHex))
        {
            // Bölge rengi seçili değilse nötr zemin ve temanın metin/çizgi renkleri kullanılır
            SetColor(d, zoneKey, neutralBg);
            // The hex strings are used only when the resource lookup does not return a Color.
            SetColor(d, zoneKey + ColorKeys.Foreground, GetResourceColor(ColorKeys.TextPrimary, IsDark ? "#E5E7EB" : "#0F172A"));
            SetColor(d, zoneKey + ColorKeys.SecondaryText, GetResourceColor(ColorKeys.TextSecondary, IsDark ? "#9CA3B0" : "#475569"));
            SetColor(d, zoneKey + ColorKeys.Border, GetResourceColor(ColorKeys.BorderBase, IsDark ? "#253044" : "#E2E8F0"));
            SetColor(d, zoneKey + ColorKeys.TextMuted, accent);
            return;
        }
        
        var zColor = ResolveZoneColor(zoneHex, neutralBg);
        var isLight = Luminance(zColor) > 0.55;
        var zText = isLight ? LightTextPrimary : Colors.White;

        SetColor(d, zoneKey, zColor);
        SetColor(d, zoneKey + ColorKeys.Foreground, zText);
        SetColor(d, zoneKey + ColorKeys.SecondaryText, Blend(zText, zColor, 0.72));
        SetColor(d, zoneKey + ColorKeys.Border,
            isLight ? Color.FromArgb(0x17, 0x00, 0x00, 0x00) : Color.FromArgb(0x21, 0xFF, 0xFF, 0xFF));
        // With a custom zone colour, muted text uses the same colour as the foreground, not the
        // accent.
        SetColor(d, zoneKey + ColorKeys.TextMuted, zText);
    }

    /// <summary>
    /// Channels are weighted and divided by 255, so the result runs from 0 for black to 1.0 for
    /// white (0.2126 + 0.7152 + 0.0722 = 1).
    /// </summary>
    private static double Luminance(Color c) =>
        (0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255.0;

    private static Color ResolveZoneColor(string hex, Color fallback)
    {
        if (string.IsNullOrEmpty(hex)) return fallback;
        // Any parse failure is caught and mapped to the fallback, so bad stored hex never throws
        // here.
        try { return (Color)ColorConverter.ConvertFromString(hex); }
        catch { return fallback; }
    }

    private static Color GetResourceColor(string key, string fallbackHex)
    {
        // TryFindResource searches the application resources including merged dictionaries; a
        // missing key or a non-Color value falls through to the parsed hex.
        if (Application.Current.TryFindResource(key) is Color c) return c;
        return (Color)ColorConverter.ConvertFromString(fallbackHex);
    }

    /// <summary>
    /// Each token produces two entries, key+Suffix holding the Color and key+Brush holding a frozen
    /// SolidColorBrush, so XAML can bind to either.
    /// </summary>
    private static void SetColor(ResourceDictionary d, string key, Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        d[key + ColorKeys.Suffix] = color;
        d[key + ColorKeys.Brush] = brush;
    }

    /// <summary>
    /// Each channel is mixed linearly and rounded: a.R=200, b.R=100, aWeight=0.8 gives 200*0.8 +
    /// 100*0.2 = 180; alpha is not blended, so the result is fully opaque.
    /// </summary>
    private static Color Blend(Color a, Color b, double aWeight)
    {
        var bw = 1 - aWeight;
        return Color.FromRgb(
            (byte)Math.Round(a.R * aWeight + b.R * bw),
            (byte)Math.Round(a.G * aWeight + b.G * bw),
            (byte)Math.Round(a.B * aWeight + b.B * bw));
    }

    /// <summary>
    /// Removes the first merged dictionary whose Source is either variant and appends the target
    /// variant at the end, so repeated calls never leave both variants loaded; dictionaries without
    /// a Source are skipped.
    /// </summary>
    private static void SwapDictionary(Uri light, Uri dark, bool toDark)
    {
        var list = Application.Current.Resources.MergedDictionaries;
        var from = toDark ? light : dark;
        var to = toDark ? dark : light;

        ResourceDictionary? existing = null;
        foreach (var rd in list)
        {
            if (rd.Source == null) continue;
            if (rd.Source == from || rd.Source == to) { existing = rd; break; }
        }
        if (existing != null) list.Remove(existing);
        // A new dictionary is created even when the target was already loaded, and appending it at
        // the end lets its keys take precedence over earlier merged dictionaries.
        list.Add(new ResourceDictionary { Source = to });
    }
}
