/*
 * Backs a users screen. It lists users as UserRowModel rows whose role and active changes are
 * written straight through UserService and rolled back on InvalidOperationException. For the
 * selected user it shows a permission matrix split into screen, action and field lists, plus two
 * discount-limit text fields. Changing the selection reloads both the matrix and the limits, and
 * Refresh rebuilds the rows and reselects by Id. Suppression flags and detached handlers keep
 * programmatic loads and rollbacks from being written back, and status and error text goes to
 * Info.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CybeZa.WPF.Data;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Auth;
using CybeZa.WPF.Services.Data;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Per-row model for the Users list. Bound to a service so flipping role /
/// active toggles writes straight back.
/// </summary>
public partial class UserRowModel : ObservableObject
{
    private readonly UserService _svc;
    /// <summary>
    /// While true, the change handlers skip the service call. It is set during construction and
    /// while a failed write is being reverted.
    /// </summary>
    private bool _suppressPersist;

    public UserRowModel(UserService svc, UserRow row)
    {
        _svc = svc;
        Id = row.Id;
        Name = row.Name;
        // Role and IsActive are assigned through their generated properties, which fire the change
        // handlers, so the flag keeps the initial values from being written back to the service.
        _suppressPersist = true;
        Role = row.Role;
        IsActive = row.IsActive;
        _suppressPersist = false;
    }

    public int Id { get; }
    public string Name { get; }

    /// <summary>
    /// This is a computed property, so it has no notification of its own; OnIsActiveChanged raises
    /// it.
    /// </summary>
    public string ToggleLabel => IsActive ? "Pasifleştir" : "Aktifleştir";

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private string _role = "";

    public event Action<string>? PersistError;
    public event Action? RoleApplied;

    partial void OnIsActiveChanged(bool value)
    {
        // This is raised before the suppression check, so the label also updates when the value is
        // loaded or reverted.
        OnPropertyChanged(nameof(ToggleLabel));
        if (_suppressPersist) return;
        try { _svc.SetActive(Id, value); }
        catch (InvalidOperationException ex)
        {
            // IsActive is a bool, so the previous value is !value. Suppressing during the revert
            // keeps it from calling SetActive again.
            _suppressPersist = true;
            IsActive = !value;
            _suppressPersist = false;
            OnPropertyChanged(nameof(ToggleLabel));
            PersistError?.Invoke(ex.Message);
        }
    }

    partial void OnRoleChanged(string value)
    {
        if (_suppressPersist) return;
        try
        {
            _svc.SetRole(Id, value);
            RoleApplied?.Invoke();
            // On success, PersistError also carries an informational message saying the
            // permissions were reset to the new role's template. The view model routes it to Info.
            PersistError?.Invoke($"Rol değişti — izinler '{value}' şablonuna sıfırlandı.");
        }
        catch (InvalidOperationException ex)
        {
            _suppressPersist = true;
            // The revert assumes exactly two roles: a failed switch to "Patron" restores
            // "Tezgahtar", and a failed switch to any other value, such as "Tezgahtar", restores
            // "Patron".
            Role = value == "Patron" ? "Tezgahtar" : "Patron";
            _suppressPersist = false;
            PersistError?.Invoke(ex.Message);
        }
    }
}

/// <summary>
/// One permission row in the per-user permission matrix.
/// </summary>
public partial class PermissionRowModel : ObservableObject
{
    public PermissionRowModel(string code, string name, string module)
    {
        Code = code;
        Name = name;
        Module = module;
    }

    public string Code { get; }
    public string Name { get; }
    public string Module { get; }

    [ObservableProperty]
    private bool _isChecked;
}

public partial class UsersViewModel : BaseViewModel
{
    /// <summary>
    /// Both services are given a factory that produces new EczaDbContext instances instead of a
    /// shared context.
    /// </summary>
    private readonly UserService _svc = new(() => new EczaDbContext());
    private readonly PermissionService _perms = new(() => new EczaDbContext());
    /// <summary>
    /// Set while LoadDiscountLimits fills the text fields, so loading does not trigger
    /// PersistDiscountLimits.
    /// </summary>
    private bool _suppressLimitsPersist;

    public ObservableCollection<UserRowModel> Rows { get; } = new();
    public string[] Roles { get; } = { "Patron", "Tezgahtar" };
    public ObservableCollection<PermissionRowModel> ScreenPermissions { get; } = new();
    public ObservableCollection<PermissionRowModel> ActionPermissions { get; } = new();
    public ObservableCollection<PermissionRowModel> FieldPermissions { get; } = new();

    [ObservableProperty]
    private string _newName = "";

    [ObservableProperty]
    private string _newPassword = "";

    [ObservableProperty]
    private string _newRole = "Tezgahtar";

    [ObservableProperty]
    private string _info = "";

    [ObservableProperty]
    private UserRowModel? _selected;

    [ObservableProperty]
    private bool _isEmpty;

    [ObservableProperty]
    private string _maxDiscountPctText = "";

    [ObservableProperty]
    private string _maxDiscountAmountText = "";

    partial void OnSelectedChanged(UserRowModel? value)
    {
        OnPropertyChanged(nameof(HasSelection));
        OnPropertyChanged(nameof(HasNoSelection));
        // The matrix and the limits are reloaded on every selection change, including a change to
        // null, which empties them.
        LoadPermissionMatrix();
        LoadDiscountLimits();
    }

    /// <summary>
    /// Every edit to either text field tries to save both limits at once.
    /// </summary>
    partial void OnMaxDiscountPctTextChanged(string value) => PersistDiscountLimits();

    partial void OnMaxDiscountAmountTextChanged(string value) => PersistDiscountLimits();

    public bool HasSelection => Selected is not null;
    public bool HasNoSelection => Selected is null;

    public UsersViewModel()
    {
        Refresh();
    }

    [RelayCommand]
    private void Refresh()
    {
        // The Id is captured before the rows are rebuilt, because the new UserRowModel objects
        // replace the old ones and the selection must be found again by Id.
        var selectedId = Selected?.Id;
        Rows.Clear();
        foreach (var u in _svc.GetAll(includeInactive: true))
        {
            var row = new UserRowModel(_svc, u);
            // Each handler captures its own row. RoleApplied reloads the matrix only if that row
            // is still the selected one.
            row.PersistError += msg => Info = msg;
            row.RoleApplied += () =>
            {
                if (Selected == row)
                {
                    // A role switch resets the role presets — reload the matrix so
                    // the visible checkboxes match the DB.
                    LoadPermissionMatrix();
                }
            };
            Rows.Add(row);
        }
        IsEmpty = Rows.Count == 0;

        // For example, if user 5 was selected, the new row with Id 5 becomes Selected, and because
        // it is a new object OnSelectedChanged reloads the matrix and limits. If user 5 is gone,
        // Selected becomes null.
        if (selectedId is int sid)
            Selected = Rows.FirstOrDefault(r => r.Id == sid);
    }

    [RelayCommand]
    private void Add()
    {
        try
        {
            // The inputs are cleared and the list refreshed only when Add succeeds. On failure the
            // typed values are kept and the message is shown.
            _svc.Add(NewName, NewPassword, NewRole);
            NewName = "";
            NewPassword = "";
            NewRole = "Tezgahtar";
            Info = "✓ Kullanıcı eklendi.";
            Refresh();
        }
        catch (InvalidOperationException ex)
        {
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void ChangePin(UserRowModel? row)
    {
        // The row comes from the command parameter when one is given, otherwise from the current
        // selection.
        row ??= Selected;
        if (row is null) return;
        // Info is updated only when Open returns true.
        if (Views.Users.PinChangeWindow.Open(row.Id, row.Name))
            Info = $"✓ '{row.Name}' için şifre güncellendi.";
    }

    [RelayCommand]
    private void ToggleActive(UserRowModel? row)
    {
        row ??= Selected;
        if (row is null) return;
        // Flipping the property runs OnIsActiveChanged, which saves the new value or reverts it.
        row.IsActive = !row.IsActive;
    }

    private void LoadPermissionMatrix()
    {
        // Handlers are detached from the old rows before the lists are cleared, so the discarded
        // row objects stop calling back into this view model.
        foreach (var existing in ScreenPermissions.Concat(ActionPermissions).Concat(FieldPermissions))
            existing.PropertyChanged -= PermissionRow_PropertyChanged;

        ScreenPermissions.Clear();
        ActionPermissions.Clear();
        FieldPermissions.Clear();

        if (Selected is null) return;

        var active = _perms.Load(Selected.Id);
        foreach (var def in PermissionCatalog.All
            .OrderBy(d => d.Module, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // IsChecked is set in the initializer before the handler is attached, so loading does
            // not call Grant or Revoke. A code missing from the loaded map, or mapped to false,
            // starts unchecked.
            var row = new PermissionRowModel(def.Code, def.Name, def.Module)
            {
                IsChecked = active.TryGetValue(def.Code, out var v) && v,
            };
            // Any kind other than Screen or Action goes to FieldPermissions.
            row.PropertyChanged += PermissionRow_PropertyChanged;
            (def.Kind switch
            {
                PermKind.Screen => ScreenPermissions,
                PermKind.Action => ActionPermissions,
                _ => FieldPermissions,
            }).Add(row);
        }
    }

    private void PermissionRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PermissionRowModel.IsChecked)) return;
        if (sender is not PermissionRowModel row) return;
        OnPermissionToggled(row);
    }

    private void OnPermissionToggled(PermissionRowModel row)
    {
        if (Selected is null) return;
        try
        {
            // IsChecked already holds the new value by the time this runs, so checked means grant
            // and unchecked means revoke.
            if (row.IsChecked)
                _perms.Grant(Selected.Id, row.Code, Session.StampName);
            else
                _perms.Revoke(Selected.Id, row.Code, Session.StampName);
        }
        catch (InvalidOperationException ex)
        {
            // The handler is detached while the checkbox is reverted, so the revert does not issue
            // the opposite Grant or Revoke call.
            row.PropertyChanged -= PermissionRow_PropertyChanged;
            row.IsChecked = !row.IsChecked;
            row.PropertyChanged += PermissionRow_PropertyChanged;
            Info = ex.Message;
        }
    }

    [RelayCommand]
    private void ApplyPatronTemplate() => ApplyTemplate("Patron");

    [RelayCommand]
    private void ApplyTezgahtarTemplate() => ApplyTemplate("Tezgahtar");

    private void ApplyTemplate(string role)
    {
        if (Selected is null) return;
        try
        {
            _perms.ApplyRoleTemplate(Selected.Id, role, Session.StampName);
            Info = $"✓ '{role}' şablonu uygulandı.";
        }
        catch (InvalidOperationException ex)
        {
            Info = ex.Message;
        }
        finally
        {
            // The matrix is reloaded on both success and failure, so the checkboxes show what the
            // service stored.
            LoadPermissionMatrix();
        }
    }

    private void LoadDiscountLimits()
    {
        // Assigning the text properties fires their change handlers, so the flag stops the freshly
        // loaded values from being saved back.
        _suppressLimitsPersist = true;
        if (Selected is null)
        {
            MaxDiscountPctText = "";
            MaxDiscountAmountText = "";
        }
        else
        {
            (var maxPct, var maxAmount) = _svc.GetDiscountLimits(Selected.Id);
            // The limits are formatted with the invariant culture so they use '.', which matches
            // how PersistDiscountLimits parses them.
            MaxDiscountPctText = maxPct?.ToString(CultureInfo.InvariantCulture) ?? "";
            MaxDiscountAmountText = maxAmount?.ToString(CultureInfo.InvariantCulture) ?? "";
        }
        _suppressLimitsPersist = false;
    }

    private void PersistDiscountLimits()
    {
        if (_suppressLimitsPersist || Selected is null) return;
        // Text is trimmed, commas become dots, and the result is parsed with the invariant
        // culture. For example, " 12,5 " becomes "12.5", which parses to 12.5. Empty or
        // unparseable text yields null.
        double? maxPct = double.TryParse(
            MaxDiscountPctText.Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsedPct) ? parsedPct : (double?)null;
        double? maxAmount = double.TryParse(
            MaxDiscountAmountText.Trim().Replace(',', '.'),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsedAmount) ? parsedAmount : (double?)null;
        // Non-empty text that fails to parse blocks saving both limits. For example, "abc" as the
        // percentage with "100" as the amount saves nothing and sets Info.
        if ((maxPct is null && MaxDiscountPctText.Trim().Length > 0) ||
            (maxAmount is null && MaxDiscountAmountText.Trim().Length > 0))
        {
            Info = "Maksimum iskonto değeri sayı olmalı; kayıtlı sınır değişmedi.";
            return;
        }

        try
        {
            // A failure is reported in Info, and the text fields keep what was typed.
            _svc.SetDiscountLimits(Selected.Id, maxPct, maxAmount);
        }
        catch (InvalidOperationException ex)
        {
            Info = ex.Message;
        }
    }
}
