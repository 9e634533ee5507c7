namespace CybeZa.WPF.Services;

/// <summary>Settings saved to disk (previously lost on restart).</summary>
public class AppSettings
{
    public string ThemeMode { get; set; } = "System";   // System | Light | Dark
    public string AccentColor { get; set; } = "#0A2342"; // Premium navy theme
    public string ToolbarColor { get; set; } = "";
    public string LeftRailColor { get; set; } = "";
    public string RightRailColor { get; set; } = "";
    public string DatabasePath { get; set; } = "";
    // Store profile printed on thermal receipts and reports.
    public string StoreName { get; set; } = "";
    public string Sector { get; set; } = "";
    public string StoreAddress { get; set; } = "";
    public string ReceiptFooter { get; set; } = "";
    // Receipt printer ("" = Windows default).
    public string PrinterName { get; set; } = "";
    // Auto-print toggles the user edits with Save. The sale-receipt one is held by
    // ThermalPrinterService — it has no persisted backing here.
    public bool PrintReturnReceipt { get; set; } = true;
    public bool PrintCollectionVoucher { get; set; } = true;
    public string UpdateUrl { get; set; } = "";          // Velopack feed; "" = bundled default
    public string MarketUrl { get; set; } = "";          // External catalog feed; "" = bundled default
    public string MarketApiKey { get; set; } = "";
    /// <summary>
    /// This is a const, so it is shared rather than stored per instance. It aliases the app-wide
    /// timestamp format.
    /// </summary>
    public const string DateFormat = CybeZa.WPF.Data.DateFormats.AppDateTime;   // market_products.pushed_at
    // Mobile cloud sync
    public bool MobileSyncEnabled { get; set; }
    public string MobileSyncUrl { get; set; } = "";
    public string MobileEmail { get; set; } = "";
    public bool MobileBackfillDone { get; set; }            // one-shot recent-history backfill
    public bool MobileDetailConsent { get; set; }           // on-demand sale details
    public bool MobileDetailAsked { get; set; }             // banner shown once
    public int MobileReceiptCursor { get; set; }            // receipt push cursor
    public bool ShowWelcomeScreen { get; set; } = true;
    public string EulaAcceptedVersion { get; set; } = "";
    public string LastRunVersion { get; set; } = "";
    public bool MigrationDismissed { get; set; }   // banner dismissed
    /// <summary>
    /// BackupService writes this value into every backup manifest.
    /// </summary>
    public string WorkMode { get; set; } = "Standalone";  // Standalone | Host | Client
    public string ClientHostAddress { get; set; } = "";
    public string CrashReportUrl { get; set; } = "";   // crash upload; "" = built-in endpoints

    /// <summary>User declined the PG setup offer — stop asking on every launch.</summary>
    public bool PgServiceOfferDismissed { get; set; }
    public const string BackupSubFolder = "Backups";   // %AppData%\PelmeDex\Backups
    /// <summary>
    /// BackupService passes this through BackupPaths.ResolveFolder to get the folder for
    /// pre-restore backups.
    /// </summary>
    public string BackupFolder { get; set; } = "";          // "" = %LocalAppData%\EczaPlus\Backups
    /// <summary>
    /// BackupService treats whitespace-only text as off as well, not just the empty string.
    /// </summary>
    public string SecondaryBackupFolder { get; set; } = ""; // "" = off
    /// <summary>
    /// When passed to BackupHealth.Evaluate, only yyyy-MM-dd parses; any other text counts as no
    /// backup ever taken.
    /// </summary>
    public string LastBackupDate { get; set; } = "";
    /// <summary>
    /// When passed to BackupHealth.Evaluate, any non-blank text reports Failed before the date is
    /// looked at.
    /// </summary>
    public string LastBackupError { get; set; } = "";
    // Fleet: channel + staged rollout + local kill-switch hold.
    public bool FleetEnabled { get; set; } = true;
    public string FleetChannel { get; set; } = FleetService.ChannelStable;
    public int FleetRolloutPct { get; set; } = 100;
    public bool FleetHold { get; set; }
    public string LastPulseAt { get; set; } = "";   // "" = never ticked
    // Ads impression log.
    public string AdImpressionsJson { get; set; } = "";
    public string AnnouncementDismissedJson { get; set; } = "";
    public bool AdsEnabled { get; set; } = true;    // master kill-switch
    public bool AdConsent { get; set; }
    public bool AdConsentAsked { get; set; }        // banner shown once
}
