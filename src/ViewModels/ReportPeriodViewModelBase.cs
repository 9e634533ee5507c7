using CommunityToolkit.Mvvm.ComponentModel;

namespace CybeZa.WPF.ViewModels;

/// <summary>
/// Bir dönem seçip bir rapor üreten sayfalar için ortak taban: iki tarih seçiciden biri
/// değiştiğinde <see cref="Refresh"/> otomatik çalışır. Varsayılan dönem ayın başından bugüne kadardır.
/// </summary>
public abstract partial class ReportPeriodViewModelBase : BaseViewModel
{
    [ObservableProperty] private DateTime _fromDate;
    [ObservableProperty] private DateTime _toDate;

    protected abstract void Refresh();

    /// <summary>
    /// Setting the fields directly skips the change handlers, so Refresh is not called during
    /// construction. For example, on the 17th the period runs from the 1st to the 17th.
    /// </summary>
    protected ReportPeriodViewModelBase()
    {
        var today = DateTime.Today;
        _fromDate = new DateTime(today.Year, today.Month, 1);
        _toDate = today;
    }

    protected string FromYmd => FromDate.ToString("yyyy-MM-dd");
    protected string ToYmd => ToDate.ToString("yyyy-MM-dd");

    /// <summary>
    /// Refresh runs on every single date change, including each step of a two-date edit.
    /// </summary>
    partial void OnFromDateChanged(DateTime value) => Refresh();
    partial void OnToDateChanged(DateTime value) => Refresh();
}
