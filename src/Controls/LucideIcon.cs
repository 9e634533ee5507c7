/*
 * Draws a named icon as a stroked outline: a string resource keyed "Lucide.<name>" is parsed into
 * path geometry and placed on a fixed 24-by-24 canvas, which this Viewbox scales uniformly to the
 * space it is given. Icon, Foreground and IconStrokeThickness each drive the one inner Path,
 * through a change callback or a binding.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CybeZa.WPF.Controls;

/// <summary>
/// Renders a Lucide icon from a path geometry resource.
/// Use the "Icon" property with the icon name (e.g., "Home", "Settings", "PlusCircle").
/// </summary>
public class LucideIcon : Viewbox
{
    public static readonly DependencyProperty IconProperty =
        DependencyProperty.Register(nameof(Icon), typeof(string), typeof(LucideIcon),
            new PropertyMetadata(null, OnIconChanged));

    /// <summary>
    /// Shares the inherited text foreground property, so an icon with no Foreground of its own
    /// takes the brush of its surrounding container.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty =
        TextElement.ForegroundProperty.AddOwner(typeof(LucideIcon));

    public static readonly DependencyProperty IconStrokeThicknessProperty =
        DependencyProperty.Register(nameof(IconStrokeThickness), typeof(double), typeof(LucideIcon),
            new PropertyMetadata(2.0, OnStrokeThicknessChanged));

    private readonly System.Windows.Shapes.Path _path;

    public LucideIcon()
    {
        Stretch = Stretch.Uniform;

        // Only the stroke is set, so the geometry is drawn as outlines; the initial 2 must match
        // the IconStrokeThickness default, because the change callback does not run while the
        // property keeps its default.
        _path = new System.Windows.Shapes.Path
        {
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round
        };

        _path.SetBinding(System.Windows.Shapes.Path.StrokeProperty,
            new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });

        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(_path);
        Child = canvas;
    }

    public string? Icon
    {
        get => (string?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public double IconStrokeThickness
    {
        get => (double)GetValue(IconStrokeThicknessProperty);
        set => SetValue(IconStrokeThicknessProperty, value);
    }

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (LucideIcon)d;
        if (e.NewValue is not string name || string.IsNullOrEmpty(name))
        {
            icon._path.Data = null;
            return;
        }

        // A missing resource, or one that is not a string, leaves the icon blank; a string that is
        // not valid path markup makes Geometry.Parse throw.
        if (icon.TryFindResource($"Lucide.{name}") is string geometry)
            icon._path.Data = Geometry.Parse(geometry);
        else
            icon._path.Data = null;
    }

    private static void OnStrokeThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var icon = (LucideIcon)d;
        icon._path.StrokeThickness = (double)e.NewValue;
    }
}
