/*
 * Runs the login window: it decides whether this machine acts as the host, running a local
 * PostgreSQL on port 5433, or as a terminal reaching a host by address. It then opens the database
 * through TryConnect and checks the typed user before raising RequestClose. The appDataDir
 * constructor reads settings and stored credentials and lets WorkModeGuard fix the role. It then
 * connects a terminal at once, or hands host startup to BeginWarmUp on a background task. Login
 * connects lazily when no UserService exists, and switching mode drops the service so the next
 * attempt reconnects under the new mode.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Auth;
using CybeZa.WPF.Services.Cluster;
using CybeZa.WPF.Services.Data;
using Npgsql;

namespace CybeZa.WPF.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly string _appDataDir;
    private CybeZa.WPF.Services.Data.UserService? _svc;
    /// <summary>
    /// True once both a host address and a client database password are saved; it hides the
    /// terminal setup fields unless a connection error is showing.
    /// </summary>
    private bool _hasStoredTerminalCredentials;

    private readonly bool _pgDataInitialized;

    private readonly string _establishedWorkMode = "";

    [ObservableProperty]
    private bool _isTerminalMode;

    public bool IsHostMode
    {
        get => !IsTerminalMode;
        set => IsTerminalMode = !value;
    }

    /// <summary>
    /// The fields appear in terminal mode when credentials are missing or the last attempt left a
    /// message, so the user can correct the address or password.
    /// </summary>
    public bool ShowTerminalSetupFields =>
        IsTerminalMode && (!_hasStoredTerminalCredentials || HasConnectionError);

    public bool IsRoleLocked => WorkModeGuard.IsRoleEstablished(_establishedWorkMode, _pgDataInitialized);

    public bool CanSelectTerminal => WorkModeGuard.CanSelectTerminalAtLogin(_establishedWorkMode, _pgDataInitialized);

    public bool CanSelectAnaBilgisayar => WorkModeGuard.CanSelectAnaBilgisayarAtLogin(_establishedWorkMode, _pgDataInitialized);

    public string RoleLockNote => !IsRoleLocked ? "" : "Bu bilgisayarın rolü belirlenmiş. Rolü değiştirmek destek işlemidir.";

    public string VersionText => "v" + UpdateService.CurrentVersion;

    /// <summary>
    /// Any non-empty Info in terminal mode counts, including the wrong-username-or-password text
    /// set by Login.
    /// </summary>
    public bool HasConnectionError => IsTerminalMode && !string.IsNullOrEmpty(Info);

    partial void OnIsTerminalModeChanged(bool value)
    {
        OnPropertyChanged(nameof(IsHostMode));
        OnPropertyChanged(nameof(ShowTerminalSetupFields));
        // Clearing _svc makes Login reconnect, because the old service was built for the previous
        // mode's database.
        Info = null;
        _svc = null;
    }

    partial void OnInfoChanged(string? value)
    {
        OnPropertyChanged(nameof(HasConnectionError));
        OnPropertyChanged(nameof(ShowTerminalSetupFields));
    }

    partial void OnIsPreparingChanged(bool value)
    {
        OnPropertyChanged(nameof(CanAttemptLogin));
    }

    [ObservableProperty] private bool _isPreparing;

    internal const string DefaultPreparingText = "Veritabanı hazırlanıyor…";
    [ObservableProperty] private string _preparingText = DefaultPreparingText;

    /// <summary>
    /// The instance override takes precedence over the static stub; either one replaces TryConnect
    /// inside BeginWarmUp and returns error text or null.
    /// </summary>
    internal Func<string?>? WarmUpOverride;
    internal static Func<string?>? WarmUpGlobalStubForTests;

    /// <summary>
    /// Assigned only by BeginWarmUp and left unset otherwise.
    /// </summary>
    internal Task WarmUpTask;

    public event Action<bool>? RequestClose;

    [ObservableProperty] private bool _rememberMe;
    [ObservableProperty] private string _info;
    [ObservableProperty] private bool _showDefaultPasswordWarning;

    [ObservableProperty] private string _terminalAddress = "";
    [ObservableProperty] private string _terminalPassword = "";

    public bool CanAttemptLogin => !IsPreparing;

    [ObservableProperty] private string _username = "";
    [ObservableProperty] private string _password = "";
    [ObservableProperty] private string _modeNote;

    internal Func<string, string?>? TerminalPreflight;

    internal const string HostNotAliveMessage =
        "Ana kasada MELSAVIA açık değil — önce ana kasadaki bilgisayarda programı açın.";

    /// <summary>
    /// With an empty appDataDir, Login skips saving or deleting remembered credentials, and this
    /// constructor makes no connection.
    /// </summary>
    public LoginViewModel(UserService svc)
    {
        _appDataDir = ""; _svc = svc;
    }

    public LoginViewModel(string appDataDir)
    {
        _appDataDir = appDataDir;
        var s = SettingsService.Load();
        _establishedWorkMode = s.WorkMode;
        _pgDataInitialized = WorkModeGuard.PgDataInitialized(appDataDir);

        // The saved WorkMode gives the first guess. The guard then overrides it: an established
        // terminal role forces terminal mode, and otherwise an initialized pgdata forces host
        // mode.
        IsTerminalMode = s.WorkMode == "Client";
        TerminalAddress = s.ClientHostAddress;
        // Both a non-blank address and a loadable client password are needed to count as stored.
        _hasStoredTerminalCredentials = !string.IsNullOrWhiteSpace(s.ClientHostAddress)
            && PgCredentialStore.TryLoadClientPassword(appDataDir, out _);

        if (WorkModeGuard.CurrentRole(_establishedWorkMode, _pgDataInitialized) == WorkModeGuard.Role.Terminal)
            IsTerminalMode = true;
        else if (_pgDataInitialized)
            IsTerminalMode = false;

        if (LoginCredentialStore.TryLoad(appDataDir, out var u, out var p)) { Username = u; Password = p; RememberMe = true; }

        // Rol henüz belirlenmemişse kullanıcı seçim yapana kadar hiçbir yere bağlanılmaz.
        if (WorkModeGuard.IsRoleEstablished(_establishedWorkMode, _pgDataInitialized))
        {
            // The terminal connect runs synchronously here, while the host path goes to the
            // background because it may start the server and build the schema.
            if (IsTerminalMode) { TryConnect(out var err); Info = string.IsNullOrEmpty(err) ? null : err; }
            else BeginWarmUp();
        }
    }

    internal void BeginWarmUp()
    {
        PreparingText = DefaultPreparingText;
        IsPreparing = true;
        // The worker assigns Info before clearing IsPreparing, so Login stays blocked until the
        // result message is in place.
        WarmUpTask = Task.Run(() =>
        {
            string? err;
            try
            {
                var over = WarmUpOverride ?? WarmUpGlobalStubForTests;
                if (over != null) err = over();
                else
                {
                    TryConnect(out var connectErr);
                    err = string.IsNullOrEmpty(connectErr) ? null : connectErr;
                }
            }
            catch (Exception ex)
            {
                // Catches exceptions thrown by an override; TryConnect already turns its own
                // failures into error text.
                err = "Veritabanı başlatılamadı: " + ex.Message;
            }
            Info = err;
            IsPreparing = false;
        });
    }

    [RelayCommand]
    private void Login()
    {
        // Ignored while warm-up runs, matching CanAttemptLogin.
        if (IsPreparing) return;
        // No service exists when the mode was switched or the role was not yet established at
        // startup, so a connection is made now; on failure the error is shown and login stops.
        if (_svc is null && !TryConnect(out var err)) { Info = err; return; }

        var user = AuthenticateUser(Username, Password);
        if (user is null) { Info = "Kullanıcı adı veya şifre hatalı"; return; }

        Session.CurrentUser = user;
        // _svc is non-null here, since TryConnect returns true only after assigning it.
        Session.Permissions = new PermissionService(_svc!.Factory).Load(user.Id);

        if (!string.IsNullOrEmpty(_appDataDir))
        {
            if (RememberMe)
                LoginCredentialStore.Save(_appDataDir, Username, Password);
            else
                LoginCredentialStore.Delete(_appDataDir);
        }

        RequestClose?.Invoke(true);
    }

    [RelayCommand] private void Cancel() => RequestClose?.Invoke(false);

    [RelayCommand]
    private void RetryConnect()
    {
        TryConnect(out var err);
        Info = string.IsNullOrEmpty(err) ? null : err;
    }

    private UserRow? AuthenticateUser(string username, string password)
    {
        if (_svc is null) return null;
        // Names match case-insensitively and the first match wins.
        var u = _svc.GetAll(false).FirstOrDefault(x => string.Equals(x.Name, username, StringComparison.OrdinalIgnoreCase));
        if (u is null) return null;
        // An unknown name and a wrong password both return null, so Login shows one message for
        // both.
        if (!_svc.VerifyPassword(u.Id, password)) return null;
        return u;
    }

    private bool TryConnect(out string error)
    {
        error = "";
        try
        {
            if (IsTerminalMode) { if (!TryConnectTerminal(out error)) return false; }
            else TryConnectHost();

            // On either route a fresh UserService is built, the default admin is ensured, and the
            // warning flag records whether its password is unchanged.
            _svc = new UserService(() => new EczaDbContext());
            _svc.EnsureDefaultAdmin();
            ShowDefaultPasswordWarning = _svc.IsDefaultAdminPasswordUnchanged();
            return true;
        }
        catch (Exception ex)
        {
            // The terminal message names the address and lists checks, with the exception text
            // appended as detail.
            error = IsTerminalMode
                ? "Ana Kasa'ya ulaşılamıyor (" + TerminalAddress + ")." +
                  "\n• Ana Kasa bilgisayarı açık ve programı çalışıyor mu?" +
                  "\n• Ağ/kablo bağlı, iki bilgisayar aynı ağda mı?" +
                  "\n• Ana kasa adresi (IP) doğru mu?" +
                  "\nKontrol edip 'Tekrar Dene' deyin. (Ayrıntı: " + ex.Message + ")"
                : "Veritabanı başlatılamadı: " + ex.Message;
            return false;
        }
    }

    private void TryConnectHost()
    {
        var pgData = Path.Combine(_appDataDir, "pgdata");
        // A PG_VERSION file marks a data directory that has already been initialized.
        var dataDirExists = File.Exists(Path.Combine(pgData, "PG_VERSION")); // veri dizini kuruldu mu
        // With no stored password, an existing data directory makes this throw, and TryConnect
        // reports it; a fresh directory gets a newly generated password saved before the first
        // start.
        if (!PgCredentialStore.TryLoad(_appDataDir, out var pwd))
        {
            // Veri dizini zaten kurulu ama kimlik parolası yoksa yeni parola güvenle üretilemez.
            if (dataDirExists)
                throw new InvalidOperationException("PostgreSQL kimlik dosyası (pg.cred) bulunamadı ama veri dizini zaten kurulu — yedekten geri yüklenmeden güvenle yeni parola üretilemez.");
            pwd = PgCredentialStore.CreateAndSave(_appDataDir);
        }

        var sw = Stopwatch.StartNew();
        // Progress messages go to PreparingText for the overlay, and phase timings go to the
        // startup clock.
        PgServerManager.EnsureStarted(pgData, 5433, pwd, "sytato",
            msg => PreparingText = msg,
            (phase, secs) => App.StartupClock.MarkSub("pg-hazir", phase, secs));
        // Restarting the stopwatch times each later stage, database and schema, on its own.
        sw.Restart();
        PgServerManager.EnsureDatabase(5433, "sytato", pwd, "pelmedex", null);
        App.StartupClock.MarkSub("pg-hazir", "db", sw.Elapsed.TotalSeconds);

        var connStr = PgServerManager.BuildConnectionString(5433, "sytato", pwd, "pelmedex");
        sw.Restart();
        DbInitializer.Initialize(connStr, false, true);
        App.StartupClock.MarkSub("pg-hazir", "sema", sw.Elapsed.TotalSeconds);

        // Host mode is persisted only after the server, database and schema steps all succeed.
        ApplyModeSelection(isTerminal: false);
    }

    private bool TryConnectTerminal(out string error)
    {
        error = "";
        // The typed password wins; a stored client password is used only when the field is blank.
        if (string.IsNullOrWhiteSpace(TerminalAddress)) { error = "Ana kasa adresini girin."; return false; }
        var pwd = TerminalPassword;
        if (string.IsNullOrWhiteSpace(pwd) && !PgCredentialStore.TryLoadClientPassword(_appDataDir, out pwd))
        { error = "Veritabanı parolasını girin."; return false; }

        var connStr = PgServerManager.BuildConnectionString(TerminalAddress, 5433, "sytato", pwd, "pelmedex");
        // Bağlantı dizesi ancak ana kasa doğrulandıktan sonra genel ayara yazılır.
        var probe = TerminalPreflight ?? DefaultTerminalPreflight;
        // The probe returns null when the host is usable, otherwise a message; TerminalPreflight
        // lets it be replaced.
        var hostErr = probe(connStr);
        if (hostErr != null) { error = hostErr; return false; }

        // These writes happen only after the probe passes, so a failed attempt leaves the earlier
        // configuration untouched.
        DbConfig.ConnectionString = connStr;
        var s = SettingsService.Load(); s.ClientHostAddress = TerminalAddress; SettingsService.Save(s);
        PgCredentialStore.SaveClientPassword(_appDataDir, pwd);
        // Marking credentials as stored hides the setup fields on the next change notification.
        _hasStoredTerminalCredentials = true;
        OnPropertyChanged(nameof(ShowTerminalSetupFields));

        ApplyModeSelection(isTerminal: true);
        return true;
    }

    internal static string? DefaultTerminalPreflight(string connStr)
    {
        // An unreachable server or bad password makes Open or SELECT 1 throw, and TryConnect turns
        // that into the terminal message; a reachable server still fails if the host application
        // is not running.
        using var probeConn = new NpgsqlConnection(connStr);
        probeConn.Open();
        using (var cmd = new NpgsqlCommand("SELECT 1", probeConn))
        {
            cmd.ExecuteScalar();
        }
        return HostPresenceService.IsHostAlive(probeConn) ? null : HostNotAliveMessage;
    }

    internal void ApplyModeSelection(bool isTerminal)
    {
        var s = SettingsService.Load();
        // The guard decides from the established role, the data-directory state and the saved mode
        // whether to save; when it refuses, nothing is saved and no note is set.
        if (!WorkModeGuard.ShouldPersistLoginModeSelection(_establishedWorkMode, _pgDataInitialized,
                                                           isTerminal, s.WorkMode == "Client")) return;
        s.WorkMode = isTerminal ? "Client" : "Standalone";
        SettingsService.Save(s);

        // The note appears when pgdata did not exist at construction but exists now while the
        // machine is being set as a terminal.
        if (isTerminal && !_pgDataInitialized && WorkModeGuard.PgDataInitialized(_appDataDir))
            ModeNote = "Bu makinede yanlışlıkla oluşan boş yerel veritabanı var; makine Terminal olarak ayarlandı, yerel veritabanı kullanılmayacak.";
    }
}
