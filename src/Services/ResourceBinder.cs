/*
 * Provides two attached string properties that let XAML name a resource key for an element's
 * background or foreground. On each change, a callback picks the matching dependency property from
 * the element's type and calls SetResourceReference, so the brush follows later replacement of
 * that resource. Setting the key to null or empty leaves any existing reference in place rather
 * than clearing it. The Get/Set pairs are the accessors WPF requires to use attached properties in
 * XAML.
 */
using System.Windows;



namespace CybeZa.WPF.Services;



/// <summary>

/// XAML'dan kaynak anahtarı verilen attached property'ler:

///   &lt;Label services:ResourceBinder.BackgroundKey="ErPillBgKey" /&gt;

/// Anahtar değiştiği anda öğenin Background/Foreground property'sine

/// SetResourceReference ile bağlanır; DynamicResource aynen bu altyapıyı kullanıyor.

/// </summary>

public static class ResourceBinder

{

    public static readonly DependencyProperty BackgroundKeyProperty =

        DependencyProperty.RegisterAttached("BackgroundKey", typeof(string), typeof(ResourceBinder),

            new PropertyMetadata(null, OnBackgroundKeyChanged));



    public static void SetBackgroundKey(DependencyObject element, string value)

        => element.SetValue(BackgroundKeyProperty, value);



    public static string GetBackgroundKey(DependencyObject element)

        => (string)element.GetValue(BackgroundKeyProperty);



    private static void OnBackgroundKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)

    {

        // Elements that are not FrameworkElement, and keys that are null or empty, are ignored.
        if (d is not FrameworkElement fe || e.NewValue is not string key || string.IsNullOrEmpty(key)) return;

        // Element types not listed here, such as TextBlock, map to null and get no background
        // binding.
        DependencyProperty? target = d switch

        {

            System.Windows.Controls.Border => System.Windows.Controls.Border.BackgroundProperty,

            System.Windows.Controls.Panel => System.Windows.Controls.Panel.BackgroundProperty,

            System.Windows.Controls.Control => System.Windows.Controls.Control.BackgroundProperty,

            _ => null

        };

        // Binding happens only when a background property was found for this element type.
        if (target is not null) fe.SetResourceReference(target, key);

    }



    public static readonly DependencyProperty ForegroundKeyProperty =

        DependencyProperty.RegisterAttached("ForegroundKey", typeof(string), typeof(ResourceBinder),

            new PropertyMetadata(null, OnForegroundKeyChanged));



    public static void SetForegroundKey(DependencyObject element, string value)

        => element.SetValue(ForegroundKeyProperty, value);



    public static string GetForegroundKey(DependencyObject element)

        => (string)element.GetValue(ForegroundKeyProperty);



    private static void OnForegroundKeyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)

    {

        if (d is not FrameworkElement fe || e.NewValue is not string key || string.IsNullOrEmpty(key)) return;

        // Unlike the background case, there is no empty result: any other FrameworkElement gets
        // the inherited TextElement.Foreground, which text inside it picks up through property
        // inheritance.
        DependencyProperty target = d switch

        {

            Controls.LucideIcon => Controls.LucideIcon.ForegroundProperty,

            System.Windows.Controls.TextBlock => System.Windows.Controls.TextBlock.ForegroundProperty,

            System.Windows.Controls.Control => System.Windows.Controls.Control.ForegroundProperty,

            _ => System.Windows.Documents.TextElement.ForegroundProperty

        };

        fe.SetResourceReference(target, key);

    }

}
