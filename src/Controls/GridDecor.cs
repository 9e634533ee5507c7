/*
 * Adds two opt-in behaviours to DataGrid through attached properties: a thin scroll-bar style and
 * a centred empty-state message. ThinScrollBars copies a theme style into the grid's own resources
 * once it is switched on. EmptyText hooks the grid's Loaded and Unloaded events once, listens to
 * changes in grid.Items, and adds or removes an adorner whenever the item count or the text
 * changes. Per-grid state (the hook flag, the collection handler and the current adorner) lives in
 * private attached properties rather than in a static dictionary.
 */
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;

namespace CybeZa.WPF.Controls;

/// <summary>
/// DataGrid'e eklenen ortak davranışlar (attached property).
/// Kullanım: <c>ea:GridDecor.ThinScrollBars="True"</c> — temadaki <c>EzpGridScrollBar</c>
/// stili grid'in kaydırma çubuklarına uygulanır.
/// </summary>
public static class GridDecor
{
    public static readonly DependencyProperty ThinScrollBarsProperty =
        DependencyProperty.RegisterAttached("ThinScrollBars", typeof(bool), typeof(GridDecor),
            new PropertyMetadata(false, OnThinScrollBarsChanged));

    public static bool GetThinScrollBars(DependencyObject obj) => (bool)obj.GetValue(ThinScrollBarsProperty);
    public static void SetThinScrollBars(DependencyObject obj, bool value) => obj.SetValue(ThinScrollBarsProperty, value);

    private static void OnThinScrollBarsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Targets that are not DataGrids, and values other than true, are ignored.
        if (d is not DataGrid grid || e.NewValue is not true) return;
        // Grid'in kendi ScrollBar stili varsa ona DOKUNMA.
        if (grid.Resources.Contains(typeof(ScrollBar))) return;
        // The style is stored under the ScrollBar type key, so it acts as an implicit style for
        // every ScrollBar inside the grid's template. If the key is missing or is not a Style,
        // nothing is added.
        if (grid.TryFindResource("EzpGridScrollBar") is Style style)
            grid.Resources.Add(typeof(ScrollBar), style);
    }

    // ── Boş-veri gösterimi ─────────────────────────────
    // Grid boşken AdornerLayer üzerinde ortalanmış bir ikon + mesaj gösterir.
    // Kullanim: <c>ea:GridDecor.EmptyText="Mesaj" ea:GridDecor.EmptyIcon="lucide-adi"</c>.

    public static readonly DependencyProperty EmptyTextProperty =
        DependencyProperty.RegisterAttached("EmptyText", typeof(string), typeof(GridDecor),
            new PropertyMetadata(null, OnEmptyTextChanged));

    public static string? GetEmptyText(DependencyObject obj) => (string?)obj.GetValue(EmptyTextProperty);
    public static void SetEmptyText(DependencyObject obj, string? value) => obj.SetValue(EmptyTextProperty, value);

    /// <summary>Ayarlanmadiginda "package-search" ikonu kullanilir.</summary>
    public static readonly DependencyProperty EmptyIconProperty =
        DependencyProperty.RegisterAttached("EmptyIcon", typeof(string), typeof(GridDecor),
            new PropertyMetadata("package-search"));

    /// <summary>
    /// EmptyIcon has no change callback. It is read only when an adorner is built, so changing it
    /// alone does not refresh an overlay that is already shown.
    /// </summary>
    public static string GetEmptyIcon(DependencyObject obj) => (string)obj.GetValue(EmptyIconProperty);
    public static void SetEmptyIcon(DependencyObject obj, string? value) => obj.SetValue(EmptyIconProperty, value);

    /// <summary>
    /// These three private properties keep per-grid bookkeeping. The flag ensures Loaded and
    /// Unloaded are hooked once, the handler is kept so it can be removed, and the adorner
    /// reference allows reuse or removal.
    /// </summary>
    private static readonly DependencyProperty EmptyHookedProperty =
        DependencyProperty.RegisterAttached("EmptyHooked", typeof(bool), typeof(GridDecor), new PropertyMetadata(false));
    private static readonly DependencyProperty ItemsHandlerProperty =
        DependencyProperty.RegisterAttached("EmptyItemsHandler", typeof(NotifyCollectionChangedEventHandler), typeof(GridDecor));
    private static readonly DependencyProperty AdornerRefProperty =
        DependencyProperty.RegisterAttached("EmptyAdornerRef", typeof(GridEmptyAdorner), typeof(GridDecor));

    private static void OnEmptyTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not DataGrid grid) return;
        // Ayni grid'e birden cok kez set edilince abonelik tekrar eklenmesin.
        if ((bool)grid.GetValue(EmptyHookedProperty))
        {
            if (grid.IsLoaded) UpdateOverlay(grid);
            return;
        }
        grid.SetValue(EmptyHookedProperty, true);

        // Subscription happens on every Loaded and is undone on every Unloaded, so a grid moved
        // out of and back into the tree resumes updating.
        grid.Loaded += (_, _) => { SubscribeItems(grid); UpdateOverlay(grid); };
        grid.Unloaded += (_, _) => UnsubscribeItems(grid);
        if (grid.IsLoaded)
        {
            // Loaded zaten gecilmisse yine de hemen kur.
            SubscribeItems(grid);
            UpdateOverlay(grid);
        }
    }

    private static void SubscribeItems(DataGrid grid)
    {
        // This guards against a second subscription, for example when the immediate IsLoaded
        // branch has already subscribed and Loaded fires later.
        if (grid.GetValue(ItemsHandlerProperty) is not null) return;
        // The delegate is stored so that UnsubscribeItems can detach the exact same instance.
        NotifyCollectionChangedEventHandler handler = (_, _) => UpdateOverlay(grid);
        grid.SetValue(ItemsHandlerProperty, handler);
        ((INotifyCollectionChanged)grid.Items).CollectionChanged += handler;
    }

    private static void UnsubscribeItems(DataGrid grid)
    {
        if (grid.GetValue(ItemsHandlerProperty) is NotifyCollectionChangedEventHandler handler)
        {
            ((INotifyCollectionChanged)grid.Items).CollectionChanged -= handler;
            grid.ClearValue(ItemsHandlerProperty);
        }
        // The overlay is dropped on unload and rebuilt by UpdateOverlay on the next Loaded.
        RemoveOverlay(grid);
    }

    private static void UpdateOverlay(DataGrid grid)
    {
        string? text = GetEmptyText(grid);
        // For example, with text "Kayıt yok", an Items.Count of 0 shows the overlay and a count of
        // 3 removes it. A null or empty text always removes it.
        bool show = !string.IsNullOrEmpty(text) && grid.Items.Count == 0;
        if (!show) { RemoveOverlay(grid); return; }

        // An existing adorner with different text is removed and rebuilt, because GridEmptyAdorner
        // fixes its text in the constructor.
        if (grid.GetValue(AdornerRefProperty) is GridEmptyAdorner existing)
        {
            // Zaten ayni mesajla gosteriliyor; yeniden eklemeye gerek yok.
            if (existing.Text == text) return;
            RemoveOverlay(grid);
        }

        AdornerLayer? layer = AdornerLayer.GetAdornerLayer(grid);
        // With no adorner layer above the grid, nothing is shown until a later UpdateOverlay call
        // finds one.
        if (layer is null) return;
        // The text is non-null here because show required it to be non-empty.
        var adorner = new GridEmptyAdorner(grid, text!, GetEmptyIcon(grid));
        grid.SetValue(AdornerRefProperty, adorner);
        layer.Add(adorner);
    }

    private static void RemoveOverlay(DataGrid grid)
    {
        if (grid.GetValue(AdornerRefProperty) is not GridEmptyAdorner adorner) return;
        AdornerLayer.GetAdornerLayer(grid)?.Remove(adorner);
        grid.ClearValue(AdornerRefProperty);
    }

    /// <summary>Grid'in ortasinda ikon + mesaj gosterir.</summary>
    private sealed class GridEmptyAdorner : Adorner
    {
        private readonly StackPanel _panel;
        public string Text { get; }

        public GridEmptyAdorner(DataGrid grid, string text, string icon) : base(grid)
        {
            Text = text;
            // The overlay ignores hit testing, so mouse input reaches the grid underneath.
            IsHitTestVisible = false;
            var iconControl = new LucideIcon
            {
                Icon = icon,
                Width = 36, Height = 36,
                IconStrokeThickness = 1.5,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            };
            iconControl.SetResourceReference(LucideIcon.ForegroundProperty, "EzpInk4Brush");

            var message = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                MaxWidth = 360,
                Margin = new Thickness(0, 8, 0, 0)
            };
            message.SetResourceReference(TextBlock.ForegroundProperty, "EzpInk3Brush");
            // The font size changes only if the application defines FsBase as a double.
            if (System.Windows.Application.Current?.TryFindResource("FsBase") is double fs) message.FontSize = fs;

            _panel = new StackPanel();
            _panel.Children.Add(iconControl);
            _panel.Children.Add(message);
            // Together with the two overrides below, this makes the panel the adorner's single
            // visual child.
            AddVisualChild(_panel);
        }

        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _panel;

        protected override Size MeasureOverride(Size constraint)
        {
            _panel.Measure(constraint);
            // Returning the adorned size makes the adorner span the whole grid, whatever the
            // panel's size.
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var adorned = AdornedElement.RenderSize;
            var desired = _panel.DesiredSize;
            // Yatayda ortala; dikeyde baslik payi icin biraz asagi kaydir. Kenardan tasmasin (Max(0,...)).
            double x = Math.Max(0, (adorned.Width - desired.Width) / 2);
            // Example: a 800x400 grid with a 200x80 panel gives x=300 and y=(400-80)/2+24=184. Max
            // clamps to 0 when the grid is smaller than the panel.
            double y = Math.Max(0, (adorned.Height - desired.Height) / 2 + 24);
            _panel.Arrange(new Rect(new Point(x, y), desired));
            return adorned;
        }
    }
}
