/*
 * Decides which work-mode changes are allowed from two facts: the saved mode string and whether a
 * data-folder marker file exists. A terminal mode outranks the marker. Otherwise the marker makes
 * the machine a main computer, and without it the machine is fresh. Once a role is established it
 * cannot become the other one, and only the patron may change modes.
 */
namespace CybeZa.WPF.Services.Cluster;

public static class WorkModeGuard
{
    public const string Standalone = "Standalone";
    public const string Host = "Host";
    public const string Client = "Client";

    public enum Role { Fresh, AnaBilgisayar, Terminal }

    /// <summary>
    /// An empty directory path means not initialized, without touching the file system.
    /// </summary>
    public static bool PgDataInitialized(string appDataDir) =>
        !string.IsNullOrEmpty(appDataDir)
        && File.Exists(Path.Combine(appDataDir, WorkModeContracts.PgData_Folder, WorkModeContracts.PgData_MarkerFile));

    public static Role CurrentRole(string workMode, bool pgdataInitialized)
    {
        if (workMode == WorkModeContracts.WorkMode_Terminal) return Role.Terminal;
        return pgdataInitialized ? Role.AnaBilgisayar : Role.Fresh;
    }

    public static bool IsRoleEstablished(string workMode, bool pgdataInitialized) =>
        CurrentRole(workMode, pgdataInitialized) != Role.Fresh;

    public static bool CanSwitchToClient(string workMode, bool pgdataInitialized) =>
        CurrentRole(workMode, pgdataInitialized) == Role.Fresh;

    public static bool CanSelectTerminalAtLogin(string workMode, bool pgdataInitialized) =>
        CurrentRole(workMode, pgdataInitialized) == Role.Fresh;

    public static bool CanSelectAnaBilgisayarAtLogin(string workMode, bool pgdataInitialized) =>
        CurrentRole(workMode, pgdataInitialized) != Role.Terminal;

    public static bool CanChangeLanSharing(bool isPatron) => isPatron;

    /// <summary>
    /// Saves the login selection only when it differs from the stored one and the snapshot role is
    /// still fresh. For example, choosing terminal on a machine with the marker present returns
    /// false.
    /// </summary>
    public static bool ShouldPersistLoginModeSelection(
        string snapshotWorkMode, bool snapshotPgDataInitialized,
        bool selectionIsTerminal, bool persistedIsTerminal)
    {
        if (selectionIsTerminal == persistedIsTerminal) return false;
        return !IsRoleEstablished(snapshotWorkMode, snapshotPgDataInitialized);
    }

    /// <summary>
    /// Returns null when allowed, otherwise the message to show; an unchanged mode is allowed even
    /// for non-patrons. For a patron, any change away from Terminal is refused with the terminal
    /// message whatever the marker says, and a fresh machine may go to any mode.
    /// </summary>
    public static string? ValidateModeChange(string fromMode, string toMode, bool pgdataInitialized, bool isPatron)
    {
        if (fromMode == toMode) return null;
        if (!isPatron) return Strings.Calisma_modunu_yalnizca_patron_degistirebilir;

        var role = CurrentRole(fromMode, pgdataInitialized);
        if (toMode == WorkModeContracts.WorkMode_Terminal && role == Role.AnaBilgisayar)
            return Strings.Ana_bilgisayar_terminale_cevrilemez;
        if (toMode != WorkModeContracts.WorkMode_Terminal && role == Role.Terminal)
            return Strings.Terminal_ana_bilgisayara_cevrilemez;
        return null;
    }
}
