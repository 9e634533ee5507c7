/*
 * WPF binding converters that turn a bool, or the presence of a value, into Visible or Collapsed
 * with an optional Invert flag, plus one that negates a bool in both directions.
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CybeZa.WPF.Converters;

/// <summary>true → Visible, false → Collapsed (Invert ile tersi).</summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    /// <summary>
    /// Comparing with Invert acts as an exclusive or: true with Invert false gives Visible, and
    /// true with Invert true gives Collapsed. Null or a non-bool counts as false.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        (value is true) != Invert ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Hidden and Collapsed both count as not visible, so either of them gives false while Invert
    /// is off.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        (value is Visibility.Visible) != Invert;
}

/// <summary>Değer var (null, boş metin ya da boş liste değil) → Visible (Invert ile tersi).</summary>
public class HasValueToVisibilityConverter : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only an int zero counts as empty here; a long, decimal or double zero falls to the
        // default arm and shows as a value.
        var has = value switch
        {
            null => false,
            string s => s.Length > 0,
            ICollection c => c.Count > 0,
            int i => i != 0,
            _ => true,
        };
        return has != Invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        Binding.DoNothing;
}

/// <summary>bool değeri tersine çevirir.</summary>
public class InverseBoolConverter : IValueConverter
{
    /// <summary>
    /// Null or any non-bool value yields true, in both directions.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => value is not true;
}
