namespace CybeZa.WPF.Services;

/// <summary>Renk seçilebilen bölgelerin kimlikleri (şerit, sol ve sağ kenar).</summary>
public static class ZoneIds
{
    /// <summary>
    /// These ids drive the switches in ThemeService. GetZoneColor returns the fallback color for
    /// any other id, and SetZoneColor ignores it.
    /// </summary>
    public const string Toolbar = "toolbar";
    public const string LeftRail = "leftrail";
    public const string RightRail = "rightrail";
}

/// <summary>Bölge rengi seçilmemişken kullanılan yedek renkler.</summary>
public static class FallbackColors
{
    /// <summary>
    /// Same value as the first ZonePalette entry, "Pastel Mavi".
    /// </summary>
    public const string ToolbarColor = "#E6EDF9";
}

/// <summary>ThemeService'in yazdığı renk anahtarları: her anahtar için
/// <c>anahtar + Suffix</c> altında Color, <c>anahtar + Brush</c> altında fırça tutulur.</summary>
public static class ColorKeys
{
    /// <summary>
    /// SetColor writes two entries per key: EzpAccent becomes EzpAccentColor and EzpAccentBrush.
    /// </summary>
    public const string Primary = "EzpPrimary";
    public const string UnifiedTopBar = "EzpUnifiedTopBar";
    public const string Accent = "EzpAccent";
    public const string AccentHover = "EzpAccentHover";
    public const string AccentPressed = "EzpAccentPressed";
    public const string AccentFill = "EzpAccentFill";
    public const string AccentBorder = "EzpAccentBorder";
    public const string AccentLine = "EzpAccentLine";
    public const string TextOnAccent = "EzpTextAccent";
    public const string BackgroundBase = "EzpBackgroundBase";
    public const string BackgroundCanvas = "EzpBackgroundCanvas";
    public const string Background = "EzpBackground";
    public const string CardSurface = "EzpCardSurface";
    public const string ZoneLeft = "EzpZoneLeft";
    public const string ZoneRight = "EzpZoneRight";
    public const string ZoneToolbar = "EzpZoneToolbar";
    /// <summary>
    /// These four are also appended to zone keys. For example, EzpZoneToolbar + Foreground + Color
    /// gives EzpZoneToolbarForegroundColor. SecondaryText is also written on its own.
    /// </summary>
    public const string SecondaryText = "SecondaryText";
    public const string Foreground = "Foreground";
    public const string Border = "Border";
    public const string TextMuted = "TextMuted";
    // Tema sözlüklerinde doğrudan Color olarak duran anahtarlar
    public const string TextPrimary = "EzpTextPrimaryColor";
    /// <summary>
    /// These three already end in Color and are only read through TryFindResource, never passed to
    /// SetColor.
    /// </summary>
    public const string TextSecondary = "EzpTextSecondaryColor";
    public const string BorderBase = "EzpBorderBaseColor";
    public const string Suffix = "Color";
    public const string Brush = "Brush";
}

/// <summary>ThemeService'in vurgu rengine göre ürettiği hazır kaynakların anahtarları.</summary>
public static class EczaResourceKeys
{
    public const string UnifiedAccentGradientBrush = "EzpUnifiedAccentGradientBrush";
    public const string UnifiedAccentDropShadow = "EzpUnifiedAccentDropShadow";
}
