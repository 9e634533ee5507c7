namespace CybeZa.WPF.Services.Fleet;

// Sunucunun reklam boyutu anahtari (kucuk/orta/buyuk) → gorsel kutusu; calisma alaninin %80'i tavandir.
internal static class AdBoyut
{
    public static (double MaxW, double MaxH) Tavan(string? size, double workAreaWidth, double workAreaHeight)
    {
        // A null or unknown key falls back to the medium 640×480 box.
        var (w, h) = size?.Trim().ToLowerInvariant() switch
        {
            "kucuk" => (400.0, 300.0),
            "buyuk" => (960.0, 720.0),
            _ => (640.0, 480.0),
        };
        // Example: a 1000-px-wide work area caps "buyuk" width at 800 instead of 960.
        return (Math.Min(w, workAreaWidth * 0.8), Math.Min(h, workAreaHeight * 0.8));
    }
}
