/*
 * Builds one label as a WPF element tree: a white bordered box holding a centred vertical stack of
 * an optional store name, a clipped product name, a tr-TR price, and optionally a bar strip drawn
 * from the encoded barcode pattern with its digits below. Every size comes in as DIPs, and the
 * margin, price font and bar height scale from the label size with fixed minimums.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TextAlignment = System.Windows.TextAlignment;

namespace CybeZa.WPF.Services.Printing;

/// <summary>
/// Etiket barkod + urun adı + fiyat uretir. Bu sınıfın ciktisi hem ekran onizlemesi hem de
/// yazici gonderiminde birebir ayni gorunur icin paylasılır (WhatYouSeeIsWhatYouGet).
/// </summary>
public static class LabelVisualFactory
{
    /// <summary>Verilen sablon boyutunda etiket gorseli uretir.</summary>
    public static FrameworkElement CreateLabel(string productName, decimal price, string barcode,
        double widthDip, double heightDip, string? storeName = null)
    {
        // The outer size is exactly the cell size the caller passes, for example a template's
        // LabelWDip and LabelHDip, and the 0.75 DIP black edge is drawn inside that size.
        var border = new Border
        {
            Width = widthDip,
            Height = heightDip,
            Background = Brushes.White,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(0.75),
            SnapsToDevicePixels = true
        };

        // The margin is 4% of the width but never under 2 DIP; for a 70 mm label (about 264.6 DIP)
        // that is about 10.6 DIP per side, and the barcode width below is derived from this same
        // margin.
        var panel = new StackPanel
        {
            Margin = new Thickness(Math.Max(2, widthDip * 0.04)),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        // Eczane ismi - kücük, koyu, ust satır
        if (!string.IsNullOrWhiteSpace(storeName))
        {
            // Added only when the store name has visible text; a null, empty or whitespace name
            // adds nothing, and everything below moves up.
            panel.Children.Add(new TextBlock
            {
                Text = storeName,
                FontSize = 8,
                Foreground = Brushes.Black,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 2)
            });
        }

        // Sabit yukseklikli urun ismi kutusu - iki satıra kadar sigar, uzunsa kırpar.
        var productBox = new Grid
        {
            Height = 27.3,
            ClipToBounds = true,
            Margin = new Thickness(0, 0, 0, 2)
        };
        // The name wraps inside a 27.3 DIP grid that clips its content, so a long name is cut off
        // at the bottom instead of pushing the price and the bars down.
        productBox.Children.Add(new TextBlock
        {
            Text = productName,
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center,
            Foreground = Brushes.Black,
            VerticalAlignment = VerticalAlignment.Top
        });
        panel.Children.Add(productBox);

        // Fiyat - ayrı satırda
        panel.Children.Add(new TextBlock
        {
            Text = string.Format(CultureInfo.GetCultureInfo("tr-TR"), "₺{0:F2}", price),
            FontSize = Math.Max(14, heightDip * 0.16),
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.Black,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 2)
        });

        // Barkod (Code-128 cizgi dizisi) - siyah dikey cubuklar
        if (!string.IsNullOrWhiteSpace(barcode))
        {
            bool[] pattern;
            try
            {
                // Only ArgumentException is caught, so a barcode that cannot be encoded still
                // gives a label with name and price; other exceptions reach the caller.
                pattern = BarcodeEncoder.Encode(barcode);
            }
            catch (ArgumentException)
            {
                // Kodlanamayan karakter - barkod atla, sadece isim+fiyat basilsin.
                pattern = null!;
            }

            // A null or empty pattern skips both the bars and the printed number.
            if (pattern is not null && pattern.Length > 0)
            {
                double availableW = widthDip - panel.Margin.Left - panel.Margin.Right;
                // Each pattern element gets an equal share of the free width; for example, 243.4
                // DIP over 100 elements gives 2.434 DIP, so the bars get thinner as the barcode
                // gets longer.
                double barWidth = availableW / pattern.Length;
                // The bar height is 24% of the label height with an 18 DIP floor, which is about
                // 38.4 DIP for a 42.3 mm label.
                double barH = Math.Max(18, heightDip * 0.24);

                var canvas = new Canvas
                {
                    Width = availableW,
                    Height = barH,
                    Background = Brushes.White,
                    HorizontalAlignment = HorizontalAlignment.Center
                };
                for (int i = 0; i < pattern.Length; i++)
                {
                    // Only true elements become rectangles, and neighbouring true elements touch
                    // and read as one wider bar.
                    if (!pattern[i])
                        continue;
                    var rect = new Rectangle
                    {
                        Width = barWidth,
                        Height = barH,
                        Fill = Brushes.Black
                    };
                    // The left edge is index times bar width, so element 3 at 2.434 DIP starts at
                    // 7.302 DIP.
                    Canvas.SetLeft(rect, i * barWidth);
                    Canvas.SetTop(rect, 0);
                    canvas.Children.Add(rect);
                }
                panel.Children.Add(canvas);

                // Barkod numarası (altında, okunabilir)
                panel.Children.Add(new TextBlock
                {
                    Text = barcode,
                    FontSize = 7,
                    Foreground = Brushes.Black,
                    TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }
        }

        border.Child = panel;
        return border;
    }
}
