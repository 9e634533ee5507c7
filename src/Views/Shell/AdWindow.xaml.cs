/*
 * Shows a downloaded ad image in a non-modal window, at most once per ad id while the process
 * runs. Open checks the ad and its local file and decodes the image. It then claims the id in a
 * static set guarded by a lock. Only after a successful claim does it size the window, fill in the
 * optional title and button, record an impression in the settings JSON and show the window.
 * Clicking the ad records a click in the same JSON and hands the click URL to AdBrowser.
 */
using System.IO;
using System.Windows;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Fleet;

namespace CybeZa.WPF.Views.Shell;

/// <summary>
/// Ticari ilet pencereleri. Ayni oturumda ayni reklam tekrar acilmaz.
/// </summary>
public partial class AdWindow : Window
{
    /// <summary>
    /// MarkShown and the OturumdaGosterilen getter both take this lock.
    /// </summary>
    private static readonly object _oturumGate = new();
    private static readonly HashSet<long> _oturumdaGosterilen = new();

    internal static IReadOnlySet<long> OturumdaGosterilen
    {
        // Returns a copy made under the lock, so callers can enumerate it freely and do not see
        // later additions.
        get { lock (_oturumGate) return _oturumdaGosterilen.ToHashSet(); }
    }

    private readonly long _adId;
    private readonly string? _clickUrl;

    private AdWindow(long adId, string? clickUrl)
    {
        InitializeComponent();
        _adId = adId;
        _clickUrl = clickUrl;
    }

    internal static void Open(FleetAd? ad, string? localImagePath)
    {
        // A null ad, a blank path or a missing file returns without marking the ad, so a later
        // call with a valid file can still show it.
        if (ad == null || string.IsNullOrWhiteSpace(localImagePath) || !File.Exists(localImagePath)) return;

        System.Windows.Media.Imaging.BitmapImage bitmap;
        try
        {
            bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes the whole file inside EndInit, so a bad image fails inside this try
            // and the file is not held open. Freeze makes the bitmap read-only.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(localImagePath, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
        }
        catch { return; }

        // The ad is marked only after the image has loaded, so a failed load does not use up its
        // one showing. A false result means the ad was already shown in this process.
        if (!MarkShown(ad.Id)) return;

        var win = new AdWindow(ad.Id, ad.ClickUrl);
        win.AdImage.Source = bitmap;

        // AdBoyut.Tavan returns the image limits from the ad size and the screen work area. The
        // card may be 48 units wider than the image's maximum width.
        var (maxW, maxH) = AdBoyut.Tavan(ad.Size, SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        win.AdImage.MaxWidth = maxW;
        win.AdImage.MaxHeight = maxH;
        win.CardBorder.MaxWidth = maxW + 48.0;

        if (!string.IsNullOrWhiteSpace(ad.Title))
        {
            win.AdTitleText.Text = ad.Title;
            win.AdTitleText.Visibility = Visibility.Visible;
        }
        // The call-to-action button needs both button text and a click URL; if either is missing,
        // the button is left untouched.
        if (!string.IsNullOrWhiteSpace(ad.ButtonText) && !string.IsNullOrWhiteSpace(ad.ClickUrl))
        {
            win.CtaButton.Content = ad.ButtonText;
            win.CtaButton.Visibility = Visibility.Visible;
        }

        var main = Application.Current?.MainWindow;
        if (main != null && main.IsLoaded)
            win.Owner = main;

        // The impression is written before Show, because Show returns at once for a non-modal
        // window.
        RecordImpression(ad.Id);
        win.Show();
    }

    private static bool MarkShown(long adId)
    {
        lock (_oturumGate)
            return _oturumdaGosterilen.Add(adId);
    }

    private void Ad_Click(object sender, RoutedEventArgs e)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var s = SettingsService.Load();
        // Settings are reloaded just before the click is added, so the save keeps values written
        // since the window opened. Clicks are keyed by ad id and today's local date.
        s.AdImpressionsJson = AdCounter.TiklamaEkle(s.AdImpressionsJson, _adId, today);
        SettingsService.Save(s);

        AdBrowser.TryOpen(_clickUrl);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private static void RecordImpression(long adId)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        var s = SettingsService.Load();
        s.AdImpressionsJson = AdCounter.GosterimEkle(s.AdImpressionsJson, adId, today);
        SettingsService.Save(s);
    }
}
