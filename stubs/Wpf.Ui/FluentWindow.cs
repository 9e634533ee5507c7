// Yerine geçen: WPF-UI'nin Wpf.Ui.Controls.FluentWindow ve WindowBackdropType türleri (paket sunulmuyor).
// İçerik başlık çubuğuna uzanır; sağ üstte simge durumu / büyüt / kapat düğmeleri çizilir.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

public enum WindowBackdropType { None, Auto, Mica, Acrylic, Tabbed }

public class FluentWindow : Window
{
    private const string TemplateXaml = """
        <ControlTemplate TargetType="Window" xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation"
                         xmlns:x="http://schemas.microsoft.com/winfx/2006/xaml">
          <Border Background="{TemplateBinding Background}">
            <Grid>
              <AdornerDecorator><ContentPresenter /></AdornerDecorator>
              <StackPanel Orientation="Horizontal" HorizontalAlignment="Right" VerticalAlignment="Top"
                          WindowChrome.IsHitTestVisibleInChrome="True">
                <Button Width="46" Height="32" Background="Transparent" BorderThickness="0" FontFamily="Segoe MDL2 Assets"
                        Content="&#xE921;" Command="{x:Static SystemCommands.MinimizeWindowCommand}" />
                <Button Width="46" Height="32" Background="Transparent" BorderThickness="0" FontFamily="Segoe MDL2 Assets"
                        Content="&#xE922;" Command="{x:Static SystemCommands.MaximizeWindowCommand}" />
                <Button Width="46" Height="32" Background="Transparent" BorderThickness="0" FontFamily="Segoe MDL2 Assets"
                        Content="&#xE8BB;" Command="{x:Static SystemCommands.CloseWindowCommand}" />
              </StackPanel>
            </Grid>
          </Border>
        </ControlTemplate>
        """;

    private static ControlTemplate? _template;

    /// <summary>
    /// Nothing reads this plain property, so every window keeps the ApplicationBackgroundBrush
    /// background. WPF-UI's FluentWindow exposes it as a dependency property and applies the chosen
    /// Mica, Acrylic or Tabbed backdrop.
    /// </summary>
    public WindowBackdropType WindowBackdropType { get; set; } = WindowBackdropType.None;

    public FluentWindow()
    {
        Template = _template ??= (ControlTemplate)XamlReader.Parse(TemplateXaml);
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 32,
            GlassFrameThickness = new Thickness(0),
            ResizeBorderThickness = new Thickness(6),
            UseAeroCaptionButtons = false,
        });
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        CommandBindings.Add(new(SystemCommands.MinimizeWindowCommand, (_, _) => SystemCommands.MinimizeWindow(this)));
        CommandBindings.Add(new(SystemCommands.MaximizeWindowCommand, (_, _) =>
        {
            if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
            else SystemCommands.MaximizeWindow(this);
        }));
        CommandBindings.Add(new(SystemCommands.CloseWindowCommand, (_, _) => SystemCommands.CloseWindow(this)));
    }
}
