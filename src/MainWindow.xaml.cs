/*
 * Code-behind for the main shell window, driven by a ShellViewModel in DataContext. Loaded and
 * SizeChanged position the underline beneath the active menu item and size the title bar. Seven
 * ContentRendered handlers each run once on the first render and remove themselves. Each loads
 * settings and decides whether to open a follow-up window: welcome, setup, database service offer,
 * mobile consent, ad consent or startup ad. Most defer the open through Dispatcher.InvokeAsync so
 * the rest of the chain finishes first. The remaining handlers turn keys, wheel input and button
 * clicks into view model calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Diagnostics;
using CybeZa.WPF.Services.Fleet;
using CybeZa.WPF.Services.Mobile;
using CybeZa.WPF.ViewModels;
using CybeZa.WPF.Views.Settings;
using CybeZa.WPF.Views.Shell;

namespace CybeZa.WPF;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>
    /// Any DataContext other than a ShellViewModel makes this cast throw, so it is used only from
    /// event handlers that run after construction.
    /// </summary>
    private ShellViewModel Vm => (ShellViewModel)DataContext;

    public MainWindow()
    {
        InitializeComponent();

        // Hooked in Loaded so the ink line and header width are measured against a laid-out
        // window.
        Loaded += (_, _) =>
        {
            Vm.ActiveMenuChanged += () => MoveInkLine(true);
            MoveInkLine(animate: false);
            SetTitleHeaderWidth();

            Vm.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ShellViewModel.ActiveTab))
                {
                    ScrollActiveTabIntoView();
                }
            };
        };

        SizeChanged += (_, _) => { MoveInkLine(animate: false); SetTitleHeaderWidth(); };
        // These handlers run in subscription order on the first render; the InvokeAsync calls
        // queue their windows in that same order.
        ContentRendered += OnFirstContentRendered;
        ContentRendered += OnSetupContentRendered;
        ContentRendered += OnStartupTimerContentRendered;
        ContentRendered += OnServiceOfferContentRendered;
        ContentRendered += OnMobileConsentContentRendered;
        ContentRendered += OnAdConsentContentRendered;
        ContentRendered += OnAdShowContentRendered;
    }

    /// <summary>İçerik ilk çizildiğinde (kullanıcı artık ekranı görebiliyor)
    /// ayarlarda açıksa Hoş Geldin sayfası açılır.</summary>
    private void OnFirstContentRendered(object? sender, EventArgs e)
    {
        // Removing itself keeps this to one run even if ContentRendered is raised again.
        ContentRendered -= OnFirstContentRendered;
        if (SettingsService.Load().ShowWelcomeScreen)
            WelcomeWindow.Open();
    }

    /// <summary>Kurulum sihirbazı teklifi: yalnız henüz kimlik bilgileri
    /// girilmemiş kurulumlarda sorulur.</summary>
    private void OnSetupContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnSetupContentRendered;
        var settings = SettingsService.Load();
        if (SetupOffer.ShouldAsk(settings.WorkMode, settings.StoreName, settings.Sector))
        {
            // Deferred so the remaining ContentRendered handlers run before the setup window
            // opens.
            Dispatcher.InvokeAsync(SetupWindow.Open);
        }
    }

    /// <summary>Ana ekran çizildiğinde açılış ölçümü kapanır.</summary>
    private void OnStartupTimerContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnStartupTimerContentRendered;
        App.StartupClock.Mark("anaekran");
        // The returned task is not awaited; the render handler returns at once.
        App.StartupClock.FinishAsync();
    }

    /// <summary>Veritabanı hizmeti teklifi yalnız hizmet hâlâ kurulu değilse
    /// sorulur; denetim arka planda yapılır, hata açılışı etkilemez.</summary>
    private void OnServiceOfferContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnServiceOfferContentRendered;
        // The registration check runs off the UI thread; only the window open is marshalled back,
        // because WPF windows must be created on the dispatcher thread.
        _ = Task.Run(() =>
        {
            try
            {
                var settings = SettingsService.Load();
                if (!PgServiceInstallOffer.ShouldOffer(settings.WorkMode,
                        PgServiceManager.IsRegistered(), settings.PgServiceOfferDismissed))
                {
                    return;
                }
                // The catch below covers only the check. Errors inside the window itself occur
                // later on the UI thread, outside this try.
                Dispatcher.InvokeAsync(PgServiceOfferWindow.Open);
            }
            catch (Exception ex)
            {
                CrashReporter.LogNote("Veritabanı servisi teklifi kontrolü başarısız (yok sayıldı): " + ex.Message);
            }
        });
    }

    private void OnMobileConsentContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnMobileConsentContentRendered;
        var settings = SettingsService.Load();
        if (MobileConsentOffer.ShouldAsk(settings.WorkMode, settings.MobileSyncEnabled,
                settings.MobileDetailAsked, settings.MobileDetailConsent))
        {
            Dispatcher.InvokeAsync(MobileConsentWindow.Open);
        }
    }

    private void OnAdConsentContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnAdConsentContentRendered;
        var settings = SettingsService.Load();
        if (AdConsentOffer.ShouldAsk(settings.WorkMode, settings.AdsEnabled,
                settings.AdConsentAsked, settings.AdConsent))
        {
            Dispatcher.InvokeAsync(AdConsentWindow.Open);
        }
    }

    /// <summary>Açılış reklamı: onay ve reklam izni varsa, "acilis" yerleşimli ve
    /// gösterim sınırını aşmamış ilk reklam yerel dosyası hazırsa gösterilir.</summary>
    private void OnAdShowContentRendered(object? sender, EventArgs e)
    {
        ContentRendered -= OnAdShowContentRendered;
        // The whole ad flow runs on the dispatcher inside one try, so any failure is only logged
        // and the window stays usable.
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var settings = SettingsService.Load();
                if (!settings.AdConsent || !settings.AdsEnabled)
                {
                    return;
                }

                // No cached fleet response, or one without ads, means no ad.
                List<FleetAd>? ads = FleetResponseCache.Current?.Last?.Ads;
                if (ads == null || ads.Count == 0)
                {
                    return;
                }

                var today = DateOnly.FromDateTime(DateTime.Today);
                var adCache = new AdCache(Path.Combine(DbConfig.AppDataDir, "ads"), null);
                // Ads are tried in list order. One without a local file is skipped, and break
                // ensures at most one ad window opens.
                foreach (var ad in ads)
                {
                    if (ad.Placement != "acilis")
                        continue;
                    // Skipped when the stored impression counts for this ad and today exceed its
                    // frequency or daily cap.
                    if (!AdCounter.GosterebilirMi(settings.AdImpressionsJson, ad.Id, today,
                            ad.Frequency, ad.DailyCap))
                        continue;

                    string? localPath = adCache.YerelYol(ad);
                    if (localPath != null)
                    {
                        AdWindow.Open(ad, localPath);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                CrashReporter.LogNote("Açılış reklamı gösterilemedi (yok sayıldı): " + ex.Message);
            }
        });
    }

    private void ScrollActiveTabIntoView()
    {
        // Sekmeler satırı taştığında aktif sekme görünüme getirilir
        Dispatcher.InvokeAsync(() =>
        {
            // While the tab's container hasn't been generated yet, nothing is scrolled.
            if (Vm.ActiveTab is TabViewModel tab &&
                TabItemsControl.ItemContainerGenerator.ContainerFromItem(tab) is FrameworkElement container)
            {
                container.BringIntoView();
            }
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Fare tekeri sekme şeridini yatay kaydırır</summary>
    private void TabStripScroll_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer sv && sv.ScrollableWidth > 0)
        {
            // Delta is positive when the wheel rolls away from the user, which moves left: offset
            // 300 with delta -120 gives 420. Handled stops the parent from also scrolling
            // vertically, and with nothing to scroll the event passes on.
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - e.Delta);
            e.Handled = true;
        }
    }

    /// <summary>Başlık şeridi pencereyi doldursun: sağdaki sabit düğme alanı
    /// çıkarılır, kalan genişlik başlık alanına verilir.</summary>
    private void SetTitleHeaderWidth()
    {
        // Example: a 1200-wide window gives 1028. Below 172 the previous width is kept, because a
        // negative Width would throw.
        const double reservedRight = 172;
        var w = ActualWidth - reservedRight;
        if (w > 0) TitleHeaderGrid.Width = w;
    }

    /// <summary>Ctrl+K → genel arama paleti, odak nerede olursa olsun.</summary>
    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Preview catches the key before a focused text box handles it. Modifiers must be exactly
        // Control, so Ctrl+Shift+K does not open the palette.
        if (e.Key == Key.K && Keyboard.Modifiers == ModifierKeys.Control)
        {
            Vm.Palette.OpenCommand.Execute(null);
            e.Handled = true;
            return;
        }
        base.OnPreviewKeyDown(e);
    }

    /// <summary>Palet açılınca odak arama kutusuna verilir.</summary>
    private void PalettePopup_Opened(object? sender, EventArgs e)
    {
        // Input priority waits until the popup content can take focus; Focus sets logical focus
        // and Keyboard.Focus sets keyboard focus.
        Dispatcher.InvokeAsync(() =>
        {
            PaletteSearchBox.Focus();
            Keyboard.Focus(PaletteSearchBox);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>Favoriler açılır penceresi kapanınca (Escape, dışarı tıklama)
    /// durum modele yansıtılır.</summary>
    private void FavoritesPopup_Closed(object? sender, EventArgs e)
    {
        Vm.IsFavoritesOpen = false;
    }

    private void FavCard_Click(object sender, RoutedEventArgs e)
    {
        // Clicks on buttons whose DataContext is not a ProductRow are ignored.
        if (((Button)sender).DataContext is ProductRow row)
            Vm.AddFavoriteToCartCommand.Execute(row);
    }

    private void UpdateApplyNow_Click(object sender, RoutedEventArgs e)
    {
        Vm.Updates.ApplyNow();
    }

    private void UpdateCloseOnExit_Click(object sender, RoutedEventArgs e)
    {
        Vm.CloseUpdatePanelCommand.Execute(null);
    }

    private void UpdateRetry_Click(object sender, RoutedEventArgs e)
    {
        _ = Vm.Updates.CheckNowAsync();
    }

    private void UpdateStartupFailed_Click(object sender, RoutedEventArgs e)
    {
        SettingsWindow.Open("Güncelleme");
    }

    private void PaletteSearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys not listed here reach the text box unhandled, so typing still works.
        switch (e.Key)
        {
            case Key.Down:
                Vm.Palette.MoveSelection(1);
                e.Handled = true;
                break;
            case Key.Up:
                Vm.Palette.MoveSelection(-1);
                e.Handled = true;
                break;
            case Key.Enter:
                Vm.Palette.ChooseSelected();
                e.Handled = true;
                break;
            case Key.Escape:
                Vm.Palette.Close();
                e.Handled = true;
                break;
        }
    }

    // Aktif menü öğesinin altındaki çizgi: ilk çizimde ve animasyonsuz
    // çağrılarda doğrudan yerleşir, aksi hâlde yeni konuma kayar.
    private void MoveInkLine(bool animate)
    {
        Dispatcher.InvokeAsync(() =>
        {
            var active = Vm.MenuItems.FirstOrDefault(m => m.IsActive);
            if (active is null)
            {
                return;
            }

            // A zero width means the item is not laid out yet; the line stays hidden until a later
            // call.
            if (MenuItemsControl.ItemContainerGenerator.ContainerFromItem(active)
                is not ContentPresenter container || container.ActualWidth == 0)
            {
                return;
            }

            // Example: a container at x 100 and width 80 gives left 111 and width 58; a 20-wide
            // item gives -2, raised to 8.
            const double inset = 11;
            var target = container.TranslatePoint(new Point(0, 0), InkCanvas).X + inset;
            var targetWidth = Math.Max(8, container.ActualWidth - inset * 2);

            // A line that is not yet Visible has never been placed, so it must not slide in from
            // its default position.
            var firstDraw = InkLine.Visibility != Visibility.Visible;
            InkLine.Visibility = Visibility.Visible;

            if (!animate || firstDraw)
            {
                // Clearing animations first is required, because a held animated value takes
                // precedence over the local values set below.
                InkLine.BeginAnimation(Canvas.LeftProperty, null);
                InkLine.BeginAnimation(FrameworkElement.WidthProperty, null);
                Canvas.SetLeft(InkLine, target);
                InkLine.Width = targetWidth;
                return;
            }

            // Both animations start from the current values and end together after 220 ms of
            // ease-out.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var duration = TimeSpan.FromMilliseconds(220);
            InkLine.BeginAnimation(Canvas.LeftProperty,
                new DoubleAnimation(target, duration)
                {
                    EasingFunction = ease
                });
            InkLine.BeginAnimation(FrameworkElement.WidthProperty,
                new DoubleAnimation(targetWidth, duration)
                {
                    EasingFunction = ease
                });
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }
}
