/*
 * Loads the stored settings into bindable properties once, at construction, and lets the settings
 * screen edit them. Save writes most fields back in one pass; the backup-folder commands and the
 * backup result write their own fields straight away. Each write reloads the settings, changes
 * only its own fields and saves, so stored values that this screen does not show are carried over
 * unchanged. The work mode and local-database state read at startup stay fixed for the life of the
 * instance. Role, LAN status and lock notes are judged against that startup mode, not the one
 * being edited, so a mode change takes effect only after a restart. The internal delegate fields
 * replace dialogs, probes and system calls when set; each falls back to the real call when it is
 * null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Backup;
using CybeZa.WPF.Services.Cluster;
using CybeZa.WPF.Services.Data;
using CybeZa.WPF.Services.Fleet;
using CybeZa.WPF.Services.Mobile;
using CybeZa.WPF.Services.Printing;
using CybeZa.WPF.Views.Settings;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace CybeZa.WPF.ViewModels;

public partial class SettingsViewModel : BaseViewModel
{
    /// <summary>Yerel veritabanı sunucusunun portu.</summary>
    internal const int PgPort = 5433;

    // ── Update ───────────────────────────────────────────────────────────
    /// <summary>Kendi kendine güncelleme durumu ve eylemleri.</summary>
    public UpdateCoordinator Updates { get; }

    /// <summary>
    /// Read from the static on every access; nothing raises change notifications for it.
    /// </summary>
    public string CurrentVersion => CybeZa.WPF.Services.UpdateService.CurrentVersion;

    // ── Mağaza Bilgileri ────────────────────────────────────────────────
    [ObservableProperty] private string _storeName = "";
    [ObservableProperty] private string _storeAddress = "";
    [ObservableProperty] private string _sector = "";

    /// <summary>
    /// Built once per instance from Sectors.Hepsi, keeping each entry's Key and Etiket; the list
    /// does not change while the screen is open.
    /// </summary>
    public IReadOnlyList<SektorSecenek> SektorSecenekleri { get; } =
        Sectors.Hepsi.Select(s => new SektorSecenek(s.Key, s.Etiket)).ToList();

    [ObservableProperty] private string _receiptFooter = "";

    /// <summary>
    /// The listed dependents are computed from WorkMode, so they must be notified here. IsLanOpen
    /// and the role checks use the startup mode instead and do not move with this field. The
    /// default is overwritten in the constructor.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClientMode))]
    [NotifyPropertyChangedFor(nameof(ShowBackupPanel))]
    [NotifyPropertyChangedFor(nameof(CanRestore))]
    [NotifyPropertyChangedFor(nameof(ShowPgServicePanel))]
    private string _workMode = "Standalone";

    /// <summary>Yetki sınırı: çalışma modu/ana kasa adresi değiştirme yalnız yönetici (patron).</summary>
    public bool CanEditWorkMode => Session.IsPatron;

    /// <summary>İstemci moduna geçişe WorkModeGuard karar verir (açılıştaki mod + yerel veritabanı durumu).</summary>
    public bool CanSelectClientMode => WorkModeGuard.CanSwitchToClient(_initialWorkMode, _pgDataInitialized);

    /// <summary>Bu bilgisayarın rolü (açılıştaki mod + yerel veritabanı durumu) Terminal ise true.</summary>
    public bool IsTerminalRole =>
        WorkModeGuard.CurrentRole(_initialWorkMode, _pgDataInitialized) == WorkModeGuard.Role.Terminal;

    /// <summary>
    /// An empty string means a patron is signed in and no lock text is shown.
    /// </summary>
    public string ClientConnectionLockNote =>
        CanEditWorkMode ? "" : "Ana kasa bağlantı ayarlarını yalnız yönetici (patron) değiştirebilir.";

    /// <summary>
    /// The checks run in a fixed order, and the first match wins. A non-patron always gets the
    /// permission note. A patron on a Terminal role gets the Terminal note even when
    /// CanSelectClientMode would be true. Only a patron whose role allows the switch gets an empty
    /// note.
    /// </summary>
    public string WorkModeLockNote
    {
        get
        {
            if (!CanEditWorkMode)
                return "Çalışma modunu yalnız yönetici (patron) değiştirebilir.";
            if (IsTerminalRole)
                return "Bu bilgisayar Terminal. Ana Kasa'ya çevrilemez — rol değişimi destek işlemidir.";
            return CanSelectClientMode
                ? ""
                : "Bu bilgisayar Ana Kasa. İstemciye çevrilemez — Ana Kasa taşıma işlemi destek tarafından yapılır.";
        }
    }

    [ObservableProperty] private string _printerName = "";

    /// <summary>İade fişi yazdırma ayarı.</summary>
    [ObservableProperty] private bool _printReturnReceipt;

    /// <summary>Tahsilat makbuzu yazdırma ayarı.</summary>
    [ObservableProperty] private bool _printCollectionVoucher;

    /// <summary>
    /// General status line, set by Save and TestPrint.
    /// </summary>
    [ObservableProperty] private string _info = "";

    /// <summary>Reklam/pazarlama onayı; değiştiğinde kayıtta "soruldu" olarak işaretlenir.</summary>
    [ObservableProperty] private bool _adConsent;

    /// <summary>Araç havuzu özelliği; kapatılınca bekleyen havuz durumu da sıfırlanır.</summary>
    [ObservableProperty] private bool _fleetEnabled;

    // ── Updater ─────────────────────────────────────────────────────────
    [ObservableProperty] private string _updateUrl = "";
    /// <summary>
    /// Busy flags and result text for the update check and the update-source test; each command
    /// clears its flag in a finally block.
    /// </summary>
    [ObservableProperty] private bool _isCheckingUpdate;
    [ObservableProperty] private bool _isTestingUpdateUrl;
    [ObservableProperty] private string _updateUrlTestInfo = "";

    /// <summary>Test için enjekte edilebilir kaynak yoklayıcı. Varsayılan: gerçek <see cref="UpdateSourceTester.ProbeAsync"/>.</summary>
    internal Func<string, Task<(bool Ok, string? Version, string? Error)>>? UpdateSourceProbe;

    // ── Mobil Senkron ───────────────────────────────────────────────────
    [ObservableProperty] private bool _mobileSyncEnabled;
    /// <summary>
    /// Stored only when Save sees it change, and then MobileDetailAsked is set as well.
    /// </summary>
    [ObservableProperty] private bool _mobileDetailConsent;
    /// <summary>
    /// SendMobileNowAsync uses this unsaved value directly, while the other mobile commands read
    /// the URL from the saved settings.
    /// </summary>
    [ObservableProperty] private string _mobileSyncUrl = "";
    [ObservableProperty] private string _mobileEmail = "";
    [ObservableProperty] private string _mobileInfo = "";
    [ObservableProperty] private bool _isSendingMobile;

    /// <summary>
    /// Filled only by RefreshMobileDevicesAsync, and cleared only when the device list has been
    /// fetched successfully.
    /// </summary>
    public ObservableCollection<MobileDeviceDto> MobileDevices { get; } = [];

    // ── Pazaryeri (Pazaryeri ekranı buraya yollar) ─────────────────────
    [ObservableProperty] private string _marketUrl = "";
    [ObservableProperty] private string _marketApiKey = "";

    // ── Ağ (LAN çok-terminal modu) ──────────────────────────────────────
    [ObservableProperty] private string _clientHostAddress = "";
    /// <summary>
    /// Loaded in the constructor only when the stored mode is Client. Save writes it only for a
    /// patron, in Client mode, and only when it is not blank, so an empty field never overwrites
    /// the stored password.
    /// </summary>
    [ObservableProperty] private string _clientDbPassword = "";
    [ObservableProperty] private string _workModeInfo = "";
    [ObservableProperty] private bool _isTestingClientConnection;

    /// <summary>Test için enjekte edilebilir bağlantı yoklayıcı (varsayılan: gerçek PostgreSQL bağlantısı).</summary>
    internal Func<string, Task>? ClientConnectionProbe;

    /// <summary>Çalışma modu değişti ve kaydedildi; geçerli olması için yeniden başlatma gerekir.</summary>
    [ObservableProperty] private bool _requiresRestart;

    // Veritabanı Parolası kanalı — varsayılan GİZLİ, Göster/Kopyala mağaza sahibi (patron) onayı ister
    [ObservableProperty] private bool _hostPasswordVisible;
    /// <summary>
    /// Stays empty until EnsureHostPasswordAccess grants access for the first time and loads it
    /// from the credential store.
    /// </summary>
    private string _hostPasswordActual = "";
    /// <summary>
    /// Captured once in the constructor. Every role and LAN decision compares against this startup
    /// value, not the edited WorkMode.
    /// </summary>
    private readonly string _initialWorkMode = "";
    private readonly bool _pgDataInitialized;

    /// <summary>Oturumda Göster/Kopyala ile AÇILMIŞ parola kanalı — bir kez doğrulanınca oturum sonuna kadar onaysız.</summary>
    private bool _hostPasswordUnlocked;

    /// <summary>Test için enjekte edilebilir patron onayı (varsayılan: PatronPinWindow.Confirm).</summary>
    internal Func<bool>? HostPasswordConfirm;

    /// <summary>Test için enjekte edilebilir pano (varsayılan: gerçek pano).</summary>
    internal Action<string>? ClipboardSetText;

    /// <summary>
    /// Resolved again on every read. The fallback text starts with "(", and CopyHostAddress relies
    /// on that to tell it apart from a real address.
    /// </summary>
    public string HostAddress =>
        NetworkAddressResolver.PrimaryLanAddress() ?? "(algılanamadı — ağ bağlantısını kontrol edin)";

    public string HostAddressApipaNote =>
        NetworkAddressResolver.IsApipaAddress(HostAddress)
            ? "Bu, doğrudan kablo bağlantısı adresidir (ağda router/modem yok) — istemci kasaya bu adres girilir."
            : "";

    /// <summary>
    /// Joins the other LAN addresses with ", ". An empty result hides the hint when no other
    /// address is found.
    /// </summary>
    public string HostAddressAlternativesText
    {
        get
        {
            var others = NetworkAddressResolver.OtherLanAddresses();
            return others.Count > 0 ? "Bağlanamazsanız alternatif: " + string.Join(", ", others) : "";
        }
    }

    /// <summary>
    /// When hidden, the display is always 20 bullets, whatever the real password length.
    /// </summary>
    public string HostPasswordDisplay => HostPasswordVisible ? _hostPasswordActual : new string('•', 20);

    /// <summary>
    /// Reflects the mode the program started in, so the label shows "açık" only while the running
    /// instance was started as Host.
    /// </summary>
    public bool IsLanOpen => _initialWorkMode == "Host";
    public string LanStatusLabel => IsLanOpen ? "açık" : "kapalı";

    /// <summary>
    /// Asks the firewall each time the property is read; nothing caches the result.
    /// </summary>
    public bool IsFirewallDefined => PgServerManager.FirewallRuleExists();
    public string FirewallStatusLabel => IsFirewallDefined ? "tanımlı" : "yok";

    // ── Veritabanı servisi ──────────────────────────────────────────────
    [ObservableProperty] private bool _isPgServiceBusy;
    [ObservableProperty] private string _pgServiceStatusText = "";
    [ObservableProperty] private string _pgServiceInfo = "";
    /// <summary>
    /// Left at its default in Client mode, because RefreshPgServiceState returns early there.
    /// </summary>
    private ServiceState _pgServiceState;

    /// <summary>Test için enjekte edilebilir servis kurma/kaldırma (varsayılan: PgServerManager).</summary>
    internal Func<string, int, bool>? PgServiceAdopt;
    /// <summary>
    /// Both delegates take the data directory and port and return success; a null delegate means
    /// the PgServerManager method is used.
    /// </summary>
    internal Func<string, int, bool>? PgServiceAbandon;

    /// <summary>
    /// Hidden whenever the edited mode is Client; raised through WorkMode's change notifications.
    /// </summary>
    public bool ShowPgServicePanel => !IsClientMode;

    public bool CanManagePgService => Session.IsPatron;

    public string PgServiceLockNote =>
        CanManagePgService ? "" : "Veritabanı servisini yalnız yönetici (patron) kurabilir/kaldırabilir.";

    /// <summary>
    /// Exactly one of the install and remove buttons is visible. Any registered state, including an
    /// unknown one, shows Remove.
    /// </summary>
    public bool ShowInstallPgService => _pgServiceState == ServiceState.NotRegistered;

    public bool ShowRemovePgService => _pgServiceState != ServiceState.NotRegistered;

    /// <summary>
    /// The discard arm covers any ServiceState value not listed, which is shown as an unknown
    /// state.
    /// </summary>
    internal static string DescribeServiceState(ServiceState state) => state switch
    {
        ServiceState.NotRegistered => "Kurulu değil — veritabanı programla birlikte başlatılıyor",
        ServiceState.Running => "Kurulu · Çalışıyor",
        ServiceState.Stopped => "Kurulu · Durmuş",
        ServiceState.StartPending => "Kurulu · Başlatılıyor",
        ServiceState.StopPending => "Kurulu · Durduruluyor",
        _ => "Kurulu · Durum belirsiz",
    };

    /// <summary>
    /// Queries the real service state and raises change notifications for both button visibilities,
    /// since they are computed from the private field. It does nothing in Client mode.
    /// </summary>
    private void RefreshPgServiceState()
    {
        if (IsClientMode) return;
        _pgServiceState = PgServiceManager.QueryState();
        PgServiceStatusText = DescribeServiceState(_pgServiceState);
        OnPropertyChanged(nameof(ShowInstallPgService));
        OnPropertyChanged(nameof(ShowRemovePgService));
    }

    /// <summary>
    /// Ignored for non-patrons and while another service operation is running. The busy flag blocks
    /// a second click during the await.
    /// </summary>
    [RelayCommand]
    private async Task InstallPgServiceAsync()
    {
        if (!CanManagePgService || IsPgServiceBusy) return;
        IsPgServiceBusy = true;
        PgServiceInfo = "Servis kuruluyor — Yönetici onayı penceresi çıkabilir…";
        try
        {
            // The same pgdata path that ApplyLanModeChange uses for LAN access.
            var dataDir = Path.Combine(DbConfig.AppDataDir, "pgdata");
            // Runs on the thread pool so the window stays responsive while the call waits, for
            // example on the administrator prompt.
            bool ok = await Task.Run(() => (PgServiceAdopt ?? PgServerManager.TryAdoptService)(dataDir, PgPort));
            PgServiceInfo = ok
                ? "✓ Servis kuruldu — veritabanı artık Windows ile birlikte başlar."
                : "✗ Servis kurulamadı (yönetici onayı reddedilmiş olabilir) — program eskisi gibi çalışmaya devam eder.";
        }
        finally
        {
            // Always clears the busy flag and re-queries the real state, even when the call failed
            // or threw, so the buttons match the service.
            IsPgServiceBusy = false;
            RefreshPgServiceState();
        }
    }

    /// <summary>
    /// Mirror of InstallPgServiceAsync, using the removal delegate; it has the same guards and the
    /// same finally refresh.
    /// </summary>
    [RelayCommand]
    private async Task RemovePgServiceAsync()
    {
        if (!CanManagePgService || IsPgServiceBusy) return;
        IsPgServiceBusy = true;
        PgServiceInfo = "Servis kaldırılıyor — Yönetici onayı penceresi çıkabilir…";
        try
        {
            var dataDir = Path.Combine(DbConfig.AppDataDir, "pgdata");
            bool ok = await Task.Run(() => (PgServiceAbandon ?? PgServerManager.TryAbandonService)(dataDir, PgPort));
            PgServiceInfo = ok
                ? "✓ Servis kaldırıldı — veritabanı bundan sonra programla birlikte (süreç modunda) başlatılır."
                : "✗ Servis kaldırılamadı (yönetici onayı reddedilmiş olabilir) — servis olduğu gibi duruyor.";
        }
        finally
        {
            IsPgServiceBusy = false;
            RefreshPgServiceState();
        }
    }

    // ── Yedekleme ───────────────────────────────────────────────────────
    [ObservableProperty] private string _backupFolder = "";
    [ObservableProperty] private string _secondaryBackupFolder = "";
    /// <summary>
    /// Status text shared by all backup, restore and folder commands; null shows nothing.
    /// </summary>
    [ObservableProperty] private string? _backupInfo;

    /// <summary>
    /// Both flags refresh CanExecute for backup and restore, so while either operation runs both
    /// commands are disabled.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackupNowCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    private bool _isBackingUp;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(BackupNowCommand))]
    [NotifyCanExecuteChangedFor(nameof(RestoreCommand))]
    private bool _isRestoring;

    /// <summary>
    /// Holds a file name only; RestoreAsync combines it with the resolved backup folder.
    /// </summary>
    [ObservableProperty] private string? _selectedBackupFile;

    /// <summary>
    /// Raw stored strings. The date is expected as yyyy-MM-dd, the format BackupNowAsync writes.
    /// </summary>
    private string _lastBackupDateRaw = "";
    private string _lastBackupErrorRaw = "";

    /// <summary>Test için enjekte edilebilir onay, geri yükleme, yedekleme ve bekleme penceresi.</summary>
    internal Func<bool>? RestoreConfirmPrompt;
    /// <summary>
    /// These three delegates default to DefaultRestoreCore, DefaultBackupCore and
    /// RestoreProgressWindow.ShowWhile.
    /// </summary>
    internal Func<string, Task<BackupResult>>? RestoreCore;
    internal Func<string, Task<BackupResult>>? BackupCore;
    internal Action<Task>? RestoreWaitDialog;

    public ObservableCollection<string> BackupFiles { get; } = [];
    /// <summary>
    /// The constructor adds an empty first entry, so an empty PrinterName still matches an item in
    /// the list.
    /// </summary>
    public ObservableCollection<string> Printers { get; } = [];

    /// <summary>
    /// CanExecute for both backup commands. It is not notified itself; the flag attributes refresh
    /// the commands instead.
    /// </summary>
    public bool IsBackupIdle => !IsBackingUp && !IsRestoring;

    /// <summary>
    /// A stored yyyy-MM-dd value is shown as dd.MM.yyyy. An empty or malformed value gives the "no
    /// backup yet" text.
    /// </summary>
    public string LastBackupDisplay =>
        DateTime.TryParseExact(_lastBackupDateRaw, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? $"Son yedek: {date:dd.MM.yyyy}"
            : "Henüz yedek alınmadı";

    public string? BackupHealthMessage
    {
        get
        {
            // Judged from the stored date, the last error and the current time against
            // BackupHealth.StaleAfterDays.
            var status = BackupHealth.Evaluate(_lastBackupDateRaw, _lastBackupErrorRaw, DateTime.Now, BackupHealth.StaleAfterDays);
            // A null status or a default Level both mean no warning, so the banner is hidden.
            if (status is null || status.Level == default) return null;
            return status.Message;
        }
    }

    public bool HasBackupHealthWarning => BackupHealthMessage != null;

    public bool IsClientMode => WorkMode == "Client";
    public bool ShowBackupPanel => !IsClientMode;
    public bool CanRestore => !IsClientMode && Session.IsPatron;

    /// <summary>
    /// Property setters run before the view binds, so the change notifications raised here have no
    /// listeners yet.
    /// </summary>
    public SettingsViewModel()
    {
        var s = SettingsService.Load();
        StoreName = s.StoreName;
        StoreAddress = s.StoreAddress;
        ReceiptFooter = s.ReceiptFooter;
        PrinterName = s.PrinterName;
        PrintReturnReceipt = s.PrintReturnReceipt;
        PrintCollectionVoucher = s.PrintCollectionVoucher;
        Sector = s.Sector;
        AdConsent = s.AdConsent;
        FleetEnabled = s.FleetEnabled;
        UpdateUrl = s.UpdateUrl;
        // Reuses the shared coordinator when one exists. Otherwise a new one is created with the
        // feed URL resolved from the stored settings.
        Updates = UpdateCoordinator.Current ?? new UpdateCoordinator(UpdateDefaults.ResolveFeedUrl(s));
        MobileSyncEnabled = s.MobileSyncEnabled;
        MobileDetailConsent = s.MobileDetailConsent;
        MobileSyncUrl = s.MobileSyncUrl;
        MobileEmail = s.MobileEmail;
        MarketUrl = s.MarketUrl;
        MarketApiKey = s.MarketApiKey;
        MobileInfo = MobileSyncService.Current?.LastResultText ?? "";
        WorkMode = s.WorkMode;
        // Both startup values must be set in the constructor, because the fields are readonly.
        _initialWorkMode = s.WorkMode;
        _pgDataInitialized = WorkModeGuard.PgDataInitialized(DbConfig.AppDataDir);
        ClientHostAddress = s.ClientHostAddress;
        // Loaded straight into the backing field through the out parameter, bypassing the property
        // setter.
        if (WorkMode == "Client")
            PgCredentialStore.TryLoadClientPassword(DbConfig.AppDataDir, out _clientDbPassword);

        Printers.Add("");
        foreach (string printer in PrinterSettings.InstalledPrinters)
            Printers.Add(printer);

        // The stored folder is passed through ResolveFolder before use, both here and in every
        // backup call.
        BackupFolder = BackupPaths.ResolveFolder(s.BackupFolder);
        SecondaryBackupFolder = s.SecondaryBackupFolder;
        _lastBackupDateRaw = s.LastBackupDate;
        _lastBackupErrorRaw = s.LastBackupError;
        // These two are computed from the raw fields set just above and are not observable fields,
        // so they are raised by hand.
        OnPropertyChanged(nameof(BackupHealthMessage));
        OnPropertyChanged(nameof(HasBackupHealthWarning));
        // Fills the backup list and the service status once, so the screen opens with current
        // data.
        RefreshBackups();
        RefreshPgServiceState();
    }

    /// <summary>
    /// Reloads the stored settings first, so fields not edited here, such as the backup date,
    /// FleetHold or the consent-asked flags, keep their stored values.
    /// </summary>
    [RelayCommand]
    private void Save()
    {
        WorkModeInfo = "";
        var s = SettingsService.Load();
        s.StoreName = StoreName;
        s.StoreAddress = StoreAddress;
        s.ReceiptFooter = ReceiptFooter;
        s.PrinterName = PrinterName;
        s.PrintReturnReceipt = PrintReturnReceipt;
        s.PrintCollectionVoucher = PrintCollectionVoucher;
        s.Sector = Sector;
        // The consent-asked flag is set only when the value actually changed. Saving with the same
        // value leaves it as it was.
        if (s.AdConsent != AdConsent)
        {
            s.AdConsent = AdConsent;
            s.AdConsentAsked = true;
        }
        // Turning the fleet feature off also clears FleetHold. Turning it on leaves FleetHold as
        // stored.
        if (s.FleetEnabled && !FleetEnabled)
            s.FleetHold = false;
        s.FleetEnabled = FleetEnabled;

        UpdateUrlTestInfo = "";
        // A valid URL is stored in its cleaned form and pushed to the update coordinator. An
        // invalid one shows the error, puts the stored URL back into the field and leaves the
        // stored value unchanged.
        if (UpdateUrlSanitizer.TrySanitize(UpdateUrl, out var sanitized, out var urlError))
        {
            UpdateUrl = sanitized;
            s.UpdateUrl = sanitized;
            Updates.SetUpdateUrl(UpdateDefaults.ResolveFeedUrl(sanitized));
        }
        else
        {
            UpdateUrlTestInfo = "✗ " + urlError;
            UpdateUrl = s.UpdateUrl;
        }

        s.MobileSyncEnabled = MobileSyncEnabled;
        if (s.MobileDetailConsent != MobileDetailConsent)
        {
            s.MobileDetailConsent = MobileDetailConsent;
            s.MobileDetailAsked = true;
        }
        s.MobileSyncUrl = MobileSyncUrl;
        s.MobileEmail = MobileEmail;
        // Marketplace values are trimmed before storing, while the fields themselves keep any
        // spaces that were typed.
        s.MarketUrl = MarketUrl.Trim();
        s.MarketApiKey = MarketApiKey.Trim();

        // The comparison is against the stored mode, not the startup one, so it is the mode this
        // save would replace.
        var previousMode = s.WorkMode;
        // A rejected change reverts both the field and the stored value. Its message can later be
        // replaced by the host-address message below.
        var modeError = WorkModeGuard.ValidateModeChange(previousMode, WorkMode, _pgDataInitialized, Session.IsPatron);
        if (modeError != null)
        {
            WorkModeInfo = "✗ " + modeError;
            WorkMode = previousMode;
            s.WorkMode = previousMode;
        }
        else
        {
            s.WorkMode = WorkMode;
        }

        // Only a patron writes the host address and the client password. For a non-patron, an
        // edited address is reverted and reported, and the stored one is kept.
        if (Session.IsPatron)
        {
            s.ClientHostAddress = ClientHostAddress;
            if (WorkMode == "Client" && !string.IsNullOrWhiteSpace(ClientDbPassword))
                PgCredentialStore.SaveClientPassword(DbConfig.AppDataDir, ClientDbPassword);
        }
        else if (ClientHostAddress != s.ClientHostAddress)
        {
            WorkModeInfo = "✗ Ana kasa bağlantı ayarlarını yalnız yönetici (patron) değiştirebilir.";
            ClientHostAddress = s.ClientHostAddress;
        }

        // Everything above goes to disk in one save. On failure the method stops before any LAN
        // change or restart flag, so the network setup is not changed.
        SettingsService.Save(s);
        var saveError = SettingsService.LastSaveError;
        if (saveError != null)
        {
            Info = "✗ Ayarlar KAYDEDİLEMEDİ: " + saveError;
            return;
        }

        // Counted as a change only when validation passed and the mode really differs, for example
        // Standalone to Host. A rejected change leaves WorkMode equal to previousMode.
        bool modeChanged = modeError == null && previousMode != WorkMode;
        if (modeChanged)
            ApplyLanModeChange(previousMode);
        Info = modeChanged
            ? "✓ Kaydedildi — değişikliklerin geçerli olması için programı yeniden başlatın"
            : "✓ Ayarlar kaydedildi";
        RequiresRestart = modeChanged;
    }

    /// <summary>
    /// Switching to Host opens LAN access and then adds the firewall rule. Leaving Host closes LAN
    /// access. Any other transition, such as Standalone to Client, changes nothing. A firewall
    /// failure is caught on its own, so LAN access stays open and the message names the firewall.
    /// </summary>
    private void ApplyLanModeChange(string previousMode)
    {
        var pgData = Path.Combine(DbConfig.AppDataDir, "pgdata");
        try
        {
            if (WorkMode == "Host")
            {
                PgServerManager.EnableLanAccess(pgData);
                try
                {
                    PgServerManager.EnsureFirewallRule(PgPort);
                }
                catch (Exception ex)
                {
                    WorkModeInfo = "LAN açıldı ama güvenlik duvarı kuralı eklenemedi: " + ex.Message;
                }
            }
            else if (previousMode == "Host")
            {
                PgServerManager.DisableLanAccess(pgData);
            }
        }
        catch (Exception ex)
        {
            WorkModeInfo = "Ağ ayarı uygulanırken hata: " + ex.Message;
        }
    }

    /// <summary>
    /// Opens a real connection and runs SELECT 1 on the thread pool. Any failure surfaces as the
    /// task's exception and is caught by the caller.
    /// </summary>
    private static Task DefaultClientConnectionProbe(string connStr) => Task.Run(() =>
    {
        using var conn = new NpgsqlConnection(connStr);
        conn.Open();
        using var cmd = new NpgsqlCommand("SELECT 1", conn);
        cmd.ExecuteScalar();
    });

    /// <summary>
    /// Tests the unsaved address and password currently entered. Success stores nothing, and the
    /// message asks the user to press Save.
    /// </summary>
    [RelayCommand]
    private async Task TestClientConnectionAsync()
    {
        if (string.IsNullOrWhiteSpace(ClientHostAddress))
        {
            WorkModeInfo = "Önce ana kasa adresini girin.";
            return;
        }
        IsTestingClientConnection = true;
        WorkModeInfo = "";
        try
        {
            // Uses the fixed user and database names with PgPort and the typed password.
            var connStr = PgServerManager.BuildConnectionString(ClientHostAddress, PgPort, "sytato", ClientDbPassword, "pelmedex");
            await (ClientConnectionProbe ?? DefaultClientConnectionProbe)(connStr);
            WorkModeInfo = "✓ Ana kasaya bağlanıldı — kalıcı olması için Kaydet'e basın";
        }
        catch (Exception ex) { WorkModeInfo = "✗ Bağlanamadı: " + ex.Message; }
        finally { IsTestingClientConnection = false; }
    }

    /// <summary>Patron ise, parola daha önce açıldıysa ya da patron onayı alınırsa erişim verilir.</summary>
    internal static bool ShouldGrantHostPasswordAccess(bool isPatron, bool alreadyUnlocked, Func<bool> patronConfirm)
        => isPatron || alreadyUnlocked || patronConfirm();

    /// <summary>Göster/Kopyala öncesi erişimi doğrular; gerekirse patron onayı ister ve parolayı yükler.</summary>
    private bool EnsureHostPasswordAccess()
    {
        // Short-circuit order: the PIN dialog appears only when the user is neither a patron nor
        // already unlocked.
        bool ok = ShouldGrantHostPasswordAccess(
            Session.IsPatron, _hostPasswordUnlocked,
            HostPasswordConfirm ?? (() => Views.Users.PatronPinWindow.Confirm(
                "Veritabanı parolası (Göster/Kopyala)")));
        if (!ok)
        {
            WorkModeInfo = "✗ Veritabanı parolası için Patron onayı alınamadı.";
            return false;
        }
        // Once granted, access stays open for the rest of this instance, and later Show or Copy
        // calls skip the dialog.
        _hostPasswordUnlocked = true;
        // Loads the password only on the first grant; later grants reuse the value already held.
        if (_hostPasswordActual.Length == 0)
            PgCredentialStore.TryLoad(DbConfig.AppDataDir, out _hostPasswordActual);
        return true;
    }

    [RelayCommand]
    private void ToggleHostPasswordVisible()
    {
        // Only revealing the password needs access; hiding it always works.
        if (!HostPasswordVisible && !EnsureHostPasswordAccess()) return;   // patron onayı: gizliyi aç
        HostPasswordVisible = !HostPasswordVisible;
        // HostPasswordDisplay is computed from the flag and the private field, so it is raised by
        // hand.
        OnPropertyChanged(nameof(HostPasswordDisplay));
    }

    [RelayCommand]
    private void CopyHostPassword()
    {
        // Checks access on every copy; after the first grant this returns immediately. An empty
        // password copies nothing.
        if (!EnsureHostPasswordAccess()) return;   // patron onayı
        if (!string.IsNullOrEmpty(_hostPasswordActual))
            (ClipboardSetText ?? Clipboard.SetText)(_hostPasswordActual);
    }

    [RelayCommand]
    private void CopyHostAddress()
    {
        // Skips the parenthesised fallback text, so only a detected address reaches the clipboard.
        var addr = HostAddress;
        if (!string.IsNullOrEmpty(addr) && !addr.StartsWith("("))
            Clipboard.SetText(addr);
    }

    /// <summary>Uygulamayı kaydedilmiş ayarlarla yeniden başlatır.</summary>
    [RelayCommand]
    private void RestartApp()
    {
        // Releases the single-instance hold, starts a new copy from the current executable path,
        // and then shuts this one down, in that order.
        Program.ReleaseSingleInstance();
        Process.Start(Environment.ProcessPath!);
        Application.Current.Shutdown();
    }

    [RelayCommand]
    private void PickBackupFolder()
    {
        // Opens at the current folder when it exists, otherwise at BackupPaths.DefaultFolder.
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Yedek klasörü seç",
            InitialDirectory = Directory.Exists(BackupFolder) ? BackupFolder : BackupPaths.DefaultFolder,
        };
        // Cancelling leaves both the field and the stored settings unchanged.
        if (dlg.ShowDialog() != true) return;
        BackupFolder = dlg.FolderName;
        // Stored immediately rather than on Save, using the same reload-change-save pattern.
        var s = SettingsService.Load();
        s.BackupFolder = BackupFolder;
        SettingsService.Save(s);
        BackupInfo = SettingsService.LastSaveError is { } saveError
            ? "✗ Yedek klasörü KAYDEDİLEMEDİ: " + saveError : "✓ Yedek klasörü güncellendi";
        // The list is read from the primary folder, so it must be reloaded after that folder
        // changes.
        RefreshBackups();
    }

    [RelayCommand]
    private void PickSecondaryBackupFolder()
    {
        // Falls back to the primary backup folder when the secondary one is unset or missing. The
        // list is not refreshed here because it shows only the primary folder.
        var dlg = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "İkincil (harici disk/NAS) yedek klasörü seç",
            InitialDirectory = Directory.Exists(SecondaryBackupFolder) ? SecondaryBackupFolder : BackupFolder,
        };
        if (dlg.ShowDialog() != true) return;
        SecondaryBackupFolder = dlg.FolderName;
        var s = SettingsService.Load();
        s.SecondaryBackupFolder = SecondaryBackupFolder;
        SettingsService.Save(s);
        BackupInfo = SettingsService.LastSaveError is { } saveError
            ? "✗ İkincil yedek klasörü KAYDEDİLEMEDİ: " + saveError : "✓ İkincil (harici) yedek klasörü ayarlandı";
    }

    [RelayCommand]
    private void ClearSecondaryBackupFolder()
    {
        // An empty string is the stored value that turns the secondary target off.
        SecondaryBackupFolder = "";
        var s = SettingsService.Load();
        s.SecondaryBackupFolder = "";
        SettingsService.Save(s);
        BackupInfo = SettingsService.LastSaveError is { } saveError
            ? "✗ İkincil yedek ayarı KAYDEDİLEMEDİ: " + saveError : "İkincil (harici) yedek hedefi kapatıldı";
    }

    [RelayCommand(CanExecute = nameof(IsBackupIdle))]
    private async Task BackupNowAsync()
    {
        // Repeats the CanExecute check, so a direct call during a running operation also does
        // nothing.
        if (!IsBackupIdle) return;
        IsBackingUp = true;
        BackupInfo = "Yedek alınıyor...";
        try
        {
            // Resolves the folder on each run, so a changed or missing stored folder is handled
            // the same way as at startup.
            var result = await (BackupCore ?? DefaultBackupCore)(BackupPaths.ResolveFolder(BackupFolder));
            if (result.Ok)
            {
                var s = SettingsService.Load();
                // Written as yyyy-MM-dd, the format LastBackupDisplay parses. A success also
                // clears the stored error.
                s.LastBackupDate = DateTime.Now.ToString("yyyy-MM-dd");
                s.LastBackupError = "";
                SettingsService.Save(s);
                _lastBackupDateRaw = s.LastBackupDate;
                _lastBackupErrorRaw = "";
                BackupInfo = "✓ Yedek alındı: " + Path.GetFileName(result.Path);
                // A successful backup can still carry a warning, which is added on a second line.
                if (!string.IsNullOrEmpty(result.Warning)) BackupInfo += "\n⚠ " + result.Warning;
                RefreshBackups();
            }
            else
            {
                var s = SettingsService.Load();
                // Only the error is updated, and the last successful date stays, so the health
                // check sees both.
                s.LastBackupError = result.Error ?? "Bilinmeyen yedekleme hatası.";
                SettingsService.Save(s);
                _lastBackupErrorRaw = s.LastBackupError;
                BackupInfo = "✗ " + result.Error;
            }

            // These are computed from the private raw fields, so they are raised by hand after
            // either outcome.
            OnPropertyChanged(nameof(LastBackupDisplay));
            OnPropertyChanged(nameof(BackupHealthMessage));
            OnPropertyChanged(nameof(HasBackupHealthWarning));
        }
        finally { IsBackingUp = false; }
    }

    [RelayCommand]
    private void RefreshBackups()
    {
        // Cleared first, so a missing folder or a read error leaves an empty list rather than
        // stale names.
        BackupFiles.Clear();
        try
        {
            var folder = BackupPaths.ResolveFolder(BackupFolder);
            // A folder that does not exist gives an empty list without a message.
            if (!Directory.Exists(folder)) return;
            // Yedekler dosya adındaki zaman damgasına göre yeniden eskiye sıralanır; damgası çözülemeyenler en sona.
            foreach (var name in Directory
                         .GetFiles(folder, "sytato-yedek-*.zip")
                         .Select(Path.GetFileName)
                         .Where(n => n != null)
                         .OrderByDescending(n => BackupService.TryParseStamp(n!, out var t) ? t : DateTime.MinValue)
                         .ThenByDescending(n => n, StringComparer.Ordinal))
                BackupFiles.Add(name!);
        }
        catch
        {
            // Any failure while listing lands here; the list stays empty and only this message
            // explains why.
            BackupInfo = "⚠ Yedek klasörüne erişilemedi (ağ/USB bağlantısı kopmuş olabilir) — liste okunamadı; yedekleriniz silinmiş " +
                           "olmayabilir, bağlantıyı kontrol edip 'Listeyi Yenile'ye basın.";
        }
    }

    /// <summary>
    /// Default delegates used when BackupCore or RestoreCore are not set.
    /// </summary>
    private static Task<BackupResult> DefaultBackupCore(string folder) => BackupService.CreateBackupAsync(folder, 15);
    private static Task<BackupResult> DefaultRestoreCore(string zipPath) => BackupService.RestoreBackupAsync(zipPath);

    /// <summary>Geri yükleme için iki aşamalı onay; Ana Kasa'da istemcilerin de etkileneceği ayrıca belirtilir.</summary>
    private bool DefaultRestoreConfirm()
    {
        var extra = WorkMode == "Host"
            ? "\n\nBu Ana Kasa — geri yükleme tüm istemcileri etkiler, istemciler yeniden bağlanmalı."
            : "";
        if (MessageBox.Show(
            $"Bu işlem GERİ ALINAMAZ — mevcut tüm veri seçtiğiniz yedekle ('{SelectedBackupFile}') değişecek.{extra}\n\nDevam edilsin mi?",
            "Yedekten Geri Yükle (1/2)", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return false;
        return MessageBox.Show(
            "SON ONAY: mevcut ürün, satış ve cari verileriniz seçtiğiniz yedekle değiştirilecek ve bu işlem " +
            "GERİ ALINAMAZ.\n\nGeri yüklemeyi başlat?",
            "Yedekten Geri Yükle (2/2) — Kesin Onay", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.Yes;
    }

    [RelayCommand(CanExecute = nameof(IsBackupIdle))]
    private async Task RestoreAsync()
    {
        // Order of guards: permission, then idle state, then a selected file, then confirmation.
        // Only after all four pass are the busy flag and the status text set.
        if (!CanRestore) return;   // İstemci'de onay penceresi bile açılmaz; buton zaten gizli
        if (!IsBackupIdle) return;
        if (string.IsNullOrEmpty(SelectedBackupFile))
        {
            BackupInfo = "Önce listeden bir yedek dosyası seçin.";
            return;
        }

        if (!(RestoreConfirmPrompt ?? DefaultRestoreConfirm)()) return;

        IsRestoring = true;
        BackupInfo = "Geri yükleniyor — bu birkaç dakika sürebilir, lütfen bekleyin...";
        try
        {
            var zipPath = Path.Combine(BackupPaths.ResolveFolder(BackupFolder), SelectedBackupFile!);
            // The restore task starts before the wait dialog opens, so the dialog is handed a task
            // that is already running. The result is awaited afterwards.
            var restoreTask = (RestoreCore ?? DefaultRestoreCore)(zipPath);
            (RestoreWaitDialog ?? RestoreProgressWindow.ShowWhile)(restoreTask);
            var result = await restoreTask;
            if (result.Ok)
            {
                if (!string.IsNullOrEmpty(result.Warning))
                    MessageBox.Show(result.Warning, "Geri Yükleme — Uyarı", MessageBoxButton.OK, MessageBoxImage.Warning);
                BackupInfo = "✓ Geri yüklendi — uygulama yeniden başlatılıyor";
                // On success any warning is shown first and then the app restarts. The finally
                // block still clears IsRestoring before this instance shuts down.
                RestartApp();
            }
            else
            {
                BackupInfo = "✗ Geri yükleme başarısız: " + result.Error;
            }
        }
        finally
        {
            IsRestoring = false;
        }
    }

    /// <summary>
    /// Uses the URL currently entered, not the saved one, and builds a new sync service for each
    /// send. Credentials come from the credential store and settings from SettingsService.Load.
    /// </summary>
    [RelayCommand]
    private async Task SendMobileNowAsync()
    {
        if (string.IsNullOrWhiteSpace(MobileSyncUrl))
        {
            MobileInfo = "Önce sunucu adresini girin.";
            return;
        }
        IsSendingMobile = true;
        MobileInfo = "";
        try
        {
            var url = MobileSyncUrl;
            var syncService = new MobileSyncService(
                () => new EczaDbContext(),
                () =>
                {
                    MobileCredentialStore.TryLoad(DbConfig.AppDataDir, out var e, out var p);
                    return new MobileApiClient(url, e, p);
                },
                SettingsService.Load, DbConfig.AppDataDir);
            var sonuc = await syncService.PushAsync();
            // Client mode returns a skip status rather than an error. Any other failure uses the
            // service's error text, or a generic one when it has none.
            MobileInfo = sonuc.Status switch
            {
                MobileSyncStatus.Ok => $"✓ {sonuc.PushedDays} günün özeti gönderildi",
                MobileSyncStatus.SkippedClientMode => "Client modunda gönderim ana kasadan yapılır",
                _ => "✗ " + (sonuc.Error ?? "Gönderilemedi"),
            };
        }
        catch (Exception ex) { MobileInfo = "✗ " + ex.Message; }
        finally { IsSendingMobile = false; }
    }

    /// <summary>
    /// Needs an email typed in the field and a client built from saved settings, so an unsaved sync
    /// URL leads to the "enable and save" message.
    /// </summary>
    [RelayCommand]
    private async Task CreateMobileAccountAsync()
    {
        if (string.IsNullOrWhiteSpace(MobileEmail)) { MobileInfo = "Önce e-posta adresini girin."; return; }
        var client = BuildMobileClient();
        if (client == null) { MobileInfo = "Önce senkronu etkinleştirip kaydedin."; return; }
        MobileInfo = "";
        try
        {
            var (ok, err) = await client.CreateMobileAccountAsync(MobileEmail.Trim());
            MobileInfo = ok ? "✓ Giriş bilgileri e-postanıza gönderildi" : "✗ " + err;
        }
        catch (Exception ex) { MobileInfo = "✗ " + ex.Message; }
    }

    [RelayCommand]
    private async Task ResetMobilePasswordAsync()
    {
        var client = BuildMobileClient();
        if (client == null) { MobileInfo = "Önce bulut bağlantısı kurulmalı."; return; }
        try
        {
            var (ok, err) = await client.ResetMobilePasswordAsync();
            MobileInfo = ok ? "✓ Yeni şifre e-postanıza gönderildi" : "✗ " + err;
        }
        catch (Exception ex) { MobileInfo = "✗ " + ex.Message; }
    }

    /// <summary>
    /// Returns null when the saved sync URL is blank or no stored credentials can be loaded;
    /// callers show their own message for that case.
    /// </summary>
    private MobileApiClient? BuildMobileClient()
    {
        var s = SettingsService.Load();
        if (string.IsNullOrWhiteSpace(s.MobileSyncUrl)) return null;
        if (!MobileCredentialStore.TryLoad(DbConfig.AppDataDir, out var email, out var pass)) return null;
        return new MobileApiClient(s.MobileSyncUrl, email, pass);
    }

    /// <summary>
    /// On failure the existing list is kept. It is cleared and refilled only after a successful
    /// fetch.
    /// </summary>
    [RelayCommand]
    private async Task RefreshMobileDevicesAsync()
    {
        var client = BuildMobileClient();
        if (client == null) { MobileInfo = "Önce bulut bağlantısı kurulmalı ('Şimdi Gönder')."; return; }
        var (ok, list, err) = await client.GetDevicesAsync();
        if (!ok) { MobileInfo = "✗ " + err; return; }
        MobileDevices.Clear();
        foreach (var d in list) MobileDevices.Add(d);
        MobileInfo = list.Count == 0 ? "Henüz eşleşmiş telefon yok." : "";
    }

    [RelayCommand]
    private async Task RevokeMobileDeviceAsync(MobileDeviceDto device)
    {
        // Asks before doing anything. A missing client after confirmation returns without a
        // message, and a successful revoke reloads the device list.
        if (MessageBox.Show($"'{device.Name}' cihazının erişimi iptal edilsin mi?", "MELSAVIA Mobil",
            MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        var client = BuildMobileClient();
        if (client == null) return;
        var (ok, err) = await client.DeleteDeviceAsync(device.Id);
        MobileInfo = ok ? "✓ Cihaz erişimi iptal edildi" : "✗ " + err;
        if (ok) await RefreshMobileDevicesAsync();
    }

    /// <summary>
    /// Uses the cleaned URL when it is valid, otherwise the trimmed raw text, and points the
    /// coordinator at it without saving it to settings.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        IsCheckingUpdate = true;
        try
        {
            var clean = UpdateUrlSanitizer.TrySanitize(UpdateUrl, out var sanitized, out _) ? sanitized
                : UpdateUrl.Trim();
            Updates.SetUpdateUrl(UpdateDefaults.ResolveFeedUrl(clean));
            await Updates.CheckNowAsync();
        }
        finally { IsCheckingUpdate = false; }
    }

    /// <summary>
    /// Probes the feed resolved from the raw field, without cleaning it. A new tester is created
    /// for each call when no probe is set.
    /// </summary>
    [RelayCommand]
    private async Task TestUpdateUrlAsync()
    {
        IsTestingUpdateUrl = true;
        UpdateUrlTestInfo = "";
        try
        {
            var (ok, version, error) = await (UpdateSourceProbe ?? new UpdateSourceTester().ProbeAsync)(
                UpdateDefaults.ResolveFeedUrl(UpdateUrl));
            UpdateUrlTestInfo = ok
                ? "✓ Sunucuya ulaşıldı — son sürüm: " + version
                : "✗ Ulaşılamadı: " + error;
        }
        finally { IsTestingUpdateUrl = false; }
    }

    [RelayCommand]
    private void ApplyUpdate() => Updates.ApplyNow();

    /// <summary>
    /// Builds a fixed sample receipt from the current, possibly unsaved, store name, address,
    /// footer and printer, so the layout can be checked before saving.
    /// </summary>
    [RelayCommand]
    private void TestPrint()
    {
        var lines = new List<ReceiptLine> { new("Test Ürünü", 1, 10.00m, 10.00m) };
        var vatLines = new List<VatLine> { new(20, 10.00m, 1.67m) };

        var data = new ReceiptData(
            StoreName, StoreAddress, "TEST-0000", DateTime.Now.ToString("dd.MM.yyyy HH:mm"),
            lines, vatLines, 10.00m, "Nakit", 10.00m, 0m, ReceiptFooter);

        // The printer result decides which status text is shown.
        Info = ReceiptRouter.Print(data, PrinterName, true, "Test Fişi")
            ? "✓ Test fişi gönderildi"
            : "✗ Yazdırma başarısız — yazıcıyı kontrol edin";
    }

    // ── Pencere denetimi ────────────────────────────────────────────────
    public event Action? RequestClose;
    /// <summary>
    /// Raises RequestClose; with no subscriber nothing happens.
    /// </summary>
    [RelayCommand]
    private void Close() => RequestClose?.Invoke();
}
