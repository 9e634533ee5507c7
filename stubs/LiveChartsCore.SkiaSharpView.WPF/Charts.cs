// Yerine geçen: LiveChartsCore.SkiaSharpView.WPF paketinin CartesianChart ve PieChart denetimleri (paket sunulmuyor).
// Görünümlerin bağladığı Series / XAxes / YAxes / LegendPosition özellikleri; grafik LiveChartsCore.SkiaSharpView'in
// bellek içi SKCartesianChart / SKPieChart'ıyla denetim boyutunda PNG'ye çizilir ve Image içinde gösterilir.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using LiveChartsCore.Kernel.Sketches;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView.SKCharts;
using SkiaSharp;

namespace LiveChartsCore.SkiaSharpView.WPF;

public abstract class ChartImageBase : Border
{
    private readonly Image _image = new() { Stretch = System.Windows.Media.Stretch.None };

    public static readonly DependencyProperty SeriesProperty = Register(nameof(Series), typeof(IEnumerable<ISeries>));
    public static readonly DependencyProperty LegendPositionProperty =
        Register(nameof(LegendPosition), typeof(LegendPosition), LegendPosition.Hidden);

    protected ChartImageBase()
    {
        Child = _image;
        SizeChanged += (_, _) => Redraw();
    }

    public IEnumerable<ISeries>? Series { get => (IEnumerable<ISeries>?)GetValue(SeriesProperty); set => SetValue(SeriesProperty, value); }
    public LegendPosition LegendPosition { get => (LegendPosition)GetValue(LegendPositionProperty); set => SetValue(LegendPositionProperty, value); }

    /// <summary>
    /// Redraw runs only when a property value is replaced. LiveCharts controls also follow changes
    /// inside an observable series collection, but here adding or removing series items leaves the
    /// old picture in place.
    /// </summary>
    protected static DependencyProperty Register(string name, Type type, object? def = null) =>
        DependencyProperty.Register(name, type, typeof(ChartImageBase),
            new PropertyMetadata(def, (d, _) => ((ChartImageBase)d).Redraw()));

    protected abstract InMemorySkiaSharpChart Create(int width, int height);

    /// <summary>
    /// This renders a fixed PNG, so unlike the LiveCharts WPF charts there are no tooltips, no
    /// hover and no animations.
    /// </summary>
    private void Redraw()
    {
        int w = (int)ActualWidth, h = (int)ActualHeight;
        if (w <= 0 || h <= 0 || Series == null) { _image.Source = null; return; }
        var chart = Create(w, h);
        using var image = chart.GetImage();
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(data.ToArray());
        bmp.EndInit();
        bmp.Freeze();
        _image.Source = bmp;
    }
}

public class CartesianChart : ChartImageBase
{
    public static readonly DependencyProperty XAxesProperty = Register(nameof(XAxes), typeof(IEnumerable<ICartesianAxis>));
    public static readonly DependencyProperty YAxesProperty = Register(nameof(YAxes), typeof(IEnumerable<ICartesianAxis>));

    public IEnumerable<ICartesianAxis>? XAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(XAxesProperty); set => SetValue(XAxesProperty, value); }
    public IEnumerable<ICartesianAxis>? YAxes { get => (IEnumerable<ICartesianAxis>?)GetValue(YAxesProperty); set => SetValue(YAxesProperty, value); }

    protected override InMemorySkiaSharpChart Create(int width, int height)
    {
        var c = new SKCartesianChart { Width = width, Height = height, Series = Series!, LegendPosition = LegendPosition };
        if (XAxes != null) c.XAxes = XAxes;
        if (YAxes != null) c.YAxes = YAxes;
        return c;
    }
}

public class PieChart : ChartImageBase
{
    protected override InMemorySkiaSharpChart Create(int width, int height) =>
        new SKPieChart { Width = width, Height = height, Series = Series!, LegendPosition = LegendPosition };
}
