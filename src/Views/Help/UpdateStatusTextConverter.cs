/*
 * Turns five bound values into the update status line by passing them to UpdateStatusText.For;
 * converting back is not supported.
 */
using System.Globalization;
using System.Windows.Data;
using CybeZa.WPF.Services;

namespace CybeZa.WPF.Views.Help;

/// <summary>Faz, sürüm, yeni sürüm, ilerleme ve hata → <see cref="UpdateStatusText.For"/>.</summary>
public sealed class UpdateStatusTextConverter : IMultiValueConverter
{
    /// <summary>
    /// Only the first value decides the outcome: anything other than an UpdatePhase gives an empty
    /// string. Otherwise non-string values become empty and a non-int progress becomes 0.
    /// </summary>
    public object Convert(object[] v, Type targetType, object parameter, CultureInfo culture) =>
        v[0] is UpdatePhase phase
            ? UpdateStatusText.For(phase, v[1] as string ?? "", v[2] as string ?? "", v[3] is int p ? p : 0, v[4] as string ?? "")
            : "";

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
