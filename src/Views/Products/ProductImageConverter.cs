/*
 * Loads a product image for binding from the path ProductImageStore.FullPath resolves, without
 * keeping the file open.
 */
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using CybeZa.WPF.Services;

namespace CybeZa.WPF.Views.Products;

/// <summary>Ürün görseli: kayıtlı dosya adı ya da seçilen tam yol → görüntü (dosya kilitlenmez).</summary>
public sealed class ProductImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Gives null, meaning no image, when the value is not a string or no path resolves.
        if (ProductImageStore.FullPath(value as string) is not { } path) return null;
        var img = new BitmapImage();
        img.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file handle is released at once.
        img.CacheOption = BitmapCacheOption.OnLoad;
        // Skips WPF's image cache, so a file replaced at the same path is read again.
        img.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        img.UriSource = new Uri(path);
        img.EndInit();
        return img;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
