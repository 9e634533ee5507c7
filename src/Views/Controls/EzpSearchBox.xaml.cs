/*
 * Keeps a text box and a two-way Text property in step. Typed text reaches Text only after the
 * user pauses for DebounceMs, while outside changes to Text go straight into the box. A
 * DispatcherTimer that restarts on every keystroke provides the delay. The _yansitiyor flag marks
 * writes made by the control itself, so the box and the property don't echo each other. Clearing
 * with the button or Esc skips the delay and empties both sides at once.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace CybeZa.WPF.Views.Controls
{
    /// <summary>
    /// Kompakt arama kutusu.
    ///
    /// TwoWay <see cref="Text"/> (gerçek kutu değeri); TextChanged'da bu değeri hemen basmak
    /// yerine <see cref="DebounceMs"/> kadar bekleyip ardından basılır — her tuşta sorgu atılmasın diye.
    ///
    /// Boş metinde temizle butonu görünmez; odaktayken Esc ile de temizlenir.
    /// </summary>
    public partial class EzpSearchBox : UserControl
    {
        /// <summary>
        /// Outside writes land in DisaridanTextDegisti, which uses the flag to ignore the control's
        /// own writes.
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text), typeof(string), typeof(EzpSearchBox),
            new FrameworkPropertyMetadata(string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((EzpSearchBox)d).DisaridanTextDegisti((string?)e.NewValue)));

        public static readonly DependencyProperty PlaceholderTextProperty = DependencyProperty.Register(
            nameof(PlaceholderText), typeof(string), typeof(EzpSearchBox), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DebounceMsProperty = DependencyProperty.Register(
            nameof(DebounceMs), typeof(int), typeof(EzpSearchBox), new PropertyMetadata(250));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        public int DebounceMs
        {
            get => (int)GetValue(DebounceMsProperty);
            set => SetValue(DebounceMsProperty, value);
        }

        private readonly DispatcherTimer _timer = new();
        /// <summary>
        /// Set while the control writes Text or the box itself, so the resulting TextChanged event
        /// or property callback skips its usual work.
        /// </summary>
        private bool _yansitiyor;

        public EzpSearchBox()
        {
            InitializeComponent();
            _timer.Tick += Timer_Tick;
            // Stopping on unload keeps a pending tick from writing Text after the control has left
            // the tree.
            Unloaded += (_, _) => _timer.Stop();
        }

        private void Kutu_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Visibility is updated before the flag check, so it also follows text that was set
            // from outside.
            TemizleButonu.Visibility = Kutu.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            if (_yansitiyor)
                return;

            _timer.Stop();
            // Each keystroke restarts the wait: typing "abc" quickly with 250 ms gives a single
            // write 250 ms after the last key. A negative value is clamped to 0.
            _timer.Interval = TimeSpan.FromMilliseconds(Math.Max(0, DebounceMs));
            _timer.Start();
        }

        private void Timer_Tick(object? sender, EventArgs e)
        {
            // A DispatcherTimer keeps repeating, so it is stopped here to write only once per
            // pause.
            _timer.Stop();
            _yansitiyor = true;
            try
            {
                Text = Kutu.Text;
            }
            finally
            {
                _yansitiyor = false;
            }
        }

        private void TemizleButonu_Click(object sender, RoutedEventArgs e) => Temizle();

        // Odaktayken Esc kutuyu temizler.
        private void Kutu_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            Temizle();
            e.Handled = true;
        }

        private void Temizle()
        {
            // Stopping first keeps a pending tick from later overwriting the cleared value with
            // the old text.
            _timer.Stop();
            _yansitiyor = true;
            try
            {
                Kutu.Text = string.Empty;
                Text = string.Empty;
            }
            finally
            {
                _yansitiyor = false;
            }
            TemizleButonu.Visibility = Visibility.Collapsed;
        }

        private void DisaridanTextDegisti(string? yeni)
        {
            // Skipping equal text leaves the caret where the user put it; otherwise the caret
            // moves to the end of the new text.
            if (_yansitiyor || Kutu.Text == yeni)
                return;

            _yansitiyor = true;
            try
            {
                Kutu.Text = yeni;
                Kutu.CaretIndex = Kutu.Text.Length;
            }
            finally
            {
                _yansitiyor = false;
            }
        }
    }
}
