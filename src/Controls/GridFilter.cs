using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CybeZa.WPF.Controls;

/// <summary>
/// DataGrid'lerde her sutunun baslik hucresine, o sutunun benzersiz degerlerini
/// topluca checkboxlar halinde gösteren bir popup acan filtre dugmesi ekleyen attached behavior.
/// Grid kaynaginin varsayilan view filtresi <see cref="GridFilterState"/> uzerinden
/// her secim degisikliginde yeniden uygulanir.
/// </summary>
public static class GridFilter
{
    /// <summary>
    /// Only a change to true has any effect. Setting it back to false leaves the headers and
    /// handlers in place.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(GridFilter),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>Sutunda ayarlanirsa (ör. TemplateColumn icin
    /// "ea:GridFilter.FilterMemberPath"), dugme bu yolu kullanir.</summary>
    public static readonly DependencyProperty FilterMemberPathProperty =
        DependencyProperty.RegisterAttached("FilterMemberPath", typeof(string), typeof(GridFilter));

    /// <summary>False ise bu sutunun basligina dugme eklenmez (delete/action sütunları için).</summary>
    public static readonly DependencyProperty IsFilterableProperty =
        DependencyProperty.RegisterAttached("IsFilterable", typeof(bool), typeof(GridFilter),
            new PropertyMetadata(true));

    public static void SetIsEnabled(DataGrid grid, bool value) => grid.SetValue(IsEnabledProperty, value);
    public static bool GetIsEnabled(DataGrid grid) => (bool)grid.GetValue(IsEnabledProperty);

    public static void SetFilterMemberPath(DataGridColumn column, string value) => column.SetValue(FilterMemberPathProperty, value);
    public static string? GetFilterMemberPath(DataGridColumn column) => (string?)column.GetValue(FilterMemberPathProperty);

    public static void SetIsFilterable(DataGridColumn column, bool value) => column.SetValue(IsFilterableProperty, value);
    public static bool GetIsFilterable(DataGridColumn column) => (bool)column.GetValue(IsFilterableProperty);

    /// <summary>Filtre her uygulandiginda calisan ek komut.
    /// Parametre: herhangi bir filtrenin aktif olup olmadigi bool'u.</summary>
    public static readonly DependencyProperty FilterChangedCommandProperty =
        DependencyProperty.RegisterAttached("FilterChangedCommand", typeof(System.Windows.Input.ICommand), typeof(GridFilter));

    public static void SetFilterChangedCommand(DataGrid grid, System.Windows.Input.ICommand value) => grid.SetValue(FilterChangedCommandProperty, value);
    public static System.Windows.Input.ICommand? GetFilterChangedCommand(DataGrid grid) => (System.Windows.Input.ICommand?)grid.GetValue(FilterChangedCommandProperty);

    /// <summary>
    /// One state per grid, shared by every filter button in that grid.
    /// </summary>
    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("State", typeof(GridFilterState), typeof(GridFilter));

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Each change to true creates a fresh state and attaches the handlers again.
        if (d is not DataGrid grid || e.NewValue is not true) return;
        var state = new GridFilterState();
        grid.SetValue(StateProperty, state);

        // Columns may not be populated until the grid loads. This Loaded handler is never removed,
        // so SetUpColumns runs on every load, and the StackPanel check below keeps it from
        // wrapping a header twice.
        if (grid.IsLoaded)
            SetUpColumns(grid, state);
        else
            grid.Loaded += (_, _) => SetUpColumns(grid, state);

        // ItemsSource degisince filtre yeni kaynaga yeniden uygulanir; grid kaldirilinca
        // dinleyici birakilir (descriptor grid'i tutmasin), yeniden yuklenince tekrar eklenir.
        var itemsSource = DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(DataGrid));
        // The delegate is held in a variable so that the same instance can be removed later.
        EventHandler onItemsSource = (_, _) => ApplyFilter(grid, state);
        itemsSource.AddValueChanged(grid, onItemsSource);
        grid.Unloaded += (_, _) => itemsSource.RemoveValueChanged(grid, onItemsSource);
        // Removing before adding keeps repeated Loaded events from stacking the handler.
        grid.Loaded += (_, _) => { itemsSource.RemoveValueChanged(grid, onItemsSource); itemsSource.AddValueChanged(grid, onItemsSource); };
    }

    private static void SetUpColumns(DataGrid grid, GridFilterState state)
    {
        foreach (var column in grid.Columns)
        {
            if (!GetIsFilterable(column)) continue;
            // Basligi zaten ozel tasarimli (StackPanel) olan sutunlara dokunma.
            if (column.Header is StackPanel) continue;

            // Path priority is the explicit FilterMemberPath, then the column's binding path, then
            // SortMemberPath. A column with none of these gets no button.
            string? memberPath = GetFilterMemberPath(column)
                                ?? ((column as DataGridBoundColumn)?.Binding is Binding b ? b.Path.Path : null);
            if (memberPath == null && !string.IsNullOrEmpty(column.SortMemberPath)) memberPath = column.SortMemberPath;
            if (memberPath == null) continue;

            // The original header survives only as text. A non-string header is shown through its
            // ToString.
            string caption = column.Header?.ToString() ?? "";
            var headerPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            headerPanel.Children.Add(new TextBlock { Text = caption, VerticalAlignment = VerticalAlignment.Center });
            headerPanel.Children.Add(new GridColumnFilterButton
            {
                MemberPath = memberPath,
                FilterState = state,
                ItemsSourceProvider = () => grid.ItemsSource,
                OnApplied = () => ApplyFilter(grid, state)
            });
            column.Header = headerPanel;
        }
        ApplyFilter(grid, state);
    }

    private static void ApplyFilter(DataGrid grid, GridFilterState state)
    {
        // With no source, nothing is filtered and the command is not executed.
        if (grid.ItemsSource == null) return;
        // The default view is shared by every control bound to the same collection, so they are
        // filtered too.
        var view = CollectionViewSource.GetDefaultView(grid.ItemsSource);
        view.Filter = state.Matches;
        GetFilterChangedCommand(grid)?.Execute(state.HasAnyFilter);
    }

    /// <summary>Tum filtreleri sifirlar: state temizlenir, grid yeniden filtrelenir,
    /// FilterChangedCommand bildirilir ve dugmelerin gorunusu guncellenir.</summary>
    public static void ClearAllFilters(DataGrid grid)
    {
        // Returns early when filtering was never enabled or nothing is filtered. The command is
        // not notified in that case.
        if (grid.GetValue(StateProperty) is not GridFilterState state || !state.HasAnyFilter) return;
        state.ClearAll();
        ApplyFilter(grid, state);
        // Her dugme kendi gorunusunu yeni duruma gore tazeler.
        foreach (var column in grid.Columns)
            if (column.Header is StackPanel sp)
                foreach (var child in sp.Children)
                    if (child is GridColumnFilterButton btn)
                        btn.RefreshIconAppearance();
    }
}
