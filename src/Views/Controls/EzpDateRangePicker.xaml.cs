/*
 * Holds a date range in two bindable properties, From and To, and lets the user change it from a
 * popup, either by clicking a preset or by picking a start and an end on two calendars and
 * confirming. Every change to From or To rewrites the pill button label. While the popup is open,
 * a change also resyncs the calendars and rebuilds the preset list. Calendar picks are kept only
 * in two private staging fields until Uygula_Click writes them out. Opening the popup, or any
 * range change while it is open, overwrites those staged picks. Preset ranges and the pill text
 * come from DateRangePresets, computed against today's date.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using CybeZa.WPF.Services;

namespace CybeZa.WPF.Views.Controls
{
    /// <summary>
    /// Kompakt tarih aralığı seçici: bir hap butonu ve açılır panelde preset listesi ile iki takvim.
    /// Seçili aralık <see cref="From"/> ve <see cref="To"/> DependencyProperty'leri ile dışarı verilir.
    /// </summary>
    public partial class EzpDateRangePicker : UserControl
    {
        /// <summary>
        /// Defaults to today's date, and every change, whether from a binding or from this control,
        /// reruns GorunumuTazele.
        /// </summary>
        public static readonly DependencyProperty FromProperty = DependencyProperty.Register(
            nameof(From), typeof(DateTime), typeof(EzpDateRangePicker),
            new FrameworkPropertyMetadata(DateTime.Today,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((EzpDateRangePicker)d).GorunumuTazele()));

        public static readonly DependencyProperty ToProperty = DependencyProperty.Register(
            nameof(To), typeof(DateTime), typeof(EzpDateRangePicker),
            new FrameworkPropertyMetadata(DateTime.Today,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((EzpDateRangePicker)d).GorunumuTazele()));

        /// <summary>"Tümü" preset'inin listede gösterilip gösterilmeyeceği — varsayılan kapalı.</summary>
        public static readonly DependencyProperty TumuGosterProperty = DependencyProperty.Register(
            nameof(TumuGoster), typeof(bool), typeof(EzpDateRangePicker), new PropertyMetadata(false));

        /// <summary>Seçili aralığın başı — iki yönlü bağlanır.</summary>
        public DateTime From
        {
            get => (DateTime)GetValue(FromProperty);
            set => SetValue(FromProperty, value);
        }

        /// <summary>Seçili aralığın sonu — iki yönlü bağlanır.</summary>
        public DateTime To
        {
            get => (DateTime)GetValue(ToProperty);
            set => SetValue(ToProperty, value);
        }

        /// <summary>
        /// Read only when the preset list is rebuilt, so a change shows up at the next popup
        /// opening or range change while the popup is open.
        /// </summary>
        public bool TumuGoster
        {
            get => (bool)GetValue(TumuGosterProperty);
            set => SetValue(TumuGosterProperty, value);
        }

        // Takvim seçimi — Uygula'da ana aralığa yazılır, Vazgeç'te atılır.
        private DateTime _secimFrom = DateTime.Today;
        private DateTime _secimTo = DateTime.Today;

        public EzpDateRangePicker()
        {
            // The label and the popup are reached by name, so the first refresh must come after
            // InitializeComponent.
            InitializeComponent();
            GorunumuTazele();
        }

        // Hap etiketini günceller; panel açıksa takvimleri de seçili aralığa eşitler.
        private void GorunumuTazele()
        {
            Hap.Content = "📅 " + DateRangePresets.PillMetni(From, To) + " ▾";

            // Resyncing here means a range change while the popup is open discards any calendar
            // picks that were not yet applied.
            if (FiltrePopup.IsOpen)
                PopupSenkronla();
        }

        private void FiltrePopup_Opened(object sender, EventArgs e)
        {
            PopupSenkronla();
        }

        private void PopupSenkronla()
        {
            _secimFrom = From;
            _secimTo = To;

            // DisplayDate is set as well, so each calendar scrolls to the month that holds its
            // date instead of only marking it.
            BaslangicTakvim.DisplayDate = _secimFrom;
            BaslangicTakvim.SelectedDate = _secimFrom;
            BitisTakvim.DisplayDate = _secimTo;
            BitisTakvim.SelectedDate = _secimTo;

            PresetListesiTazele();
        }

        // (etiket, preset) çiftleri — sırası panelde yukarıdan aşağı gösterilen sıra.
        private static readonly (string Etiket, DateRangePreset Preset)[] Presetler =
        {
            ("Bugün", DateRangePreset.Bugun),
            ("Dün", DateRangePreset.Dun),
            ("Bu Hafta", DateRangePreset.BuHafta),
            ("Bu Ay", DateRangePreset.BuAy),
            ("Geçen Ay", DateRangePreset.GecenAy),
            ("Son 30 Gün", DateRangePreset.Son30Gun),
        };

        // Panel her açıldığında liste, seçili aralığa uyan preset işaretlenerek baştan kurulur.
        private void PresetListesiTazele()
        {
            var eslesen = DateRangePresets.Eslesen(From, To, DateTime.Today);
            // The capacity covers the fixed presets plus the optional Tümü entry and the Özel
            // Aralık entry that is always added.
            var items = new List<PresetItem>(Presetler.Length + 2);
            foreach (var (etiket, preset) in Presetler)
                items.Add(new PresetItem(etiket, preset) { Aktif = eslesen == preset });

            if (TumuGoster)
                items.Add(new PresetItem("Tümü", DateRangePreset.Tumu) { Aktif = eslesen == DateRangePreset.Tumu });

            // Özel Aralık carries no preset and is highlighted when Eslesen finds no preset for
            // the current range.
            items.Add(new PresetItem("Özel Aralık", null) { Aktif = eslesen == null });

            PresetListesi.ItemsSource = items;
        }

        private sealed class PresetItem
        {
            public PresetItem(string etiket, DateRangePreset? preset)
            {
                Etiket = etiket;
                Preset = preset;
            }

            public string Etiket { get; }

            public DateRangePreset? Preset { get; }

            public bool Aktif { get; init; }
        }

        private void PresetButonTiklandi(object sender, RoutedEventArgs e)
        {
            // Only items that carry a preset pass this pattern, so clicking Özel Aralık does
            // nothing here and leaves the pill checked for calendar use.
            if (sender is not Button { Tag: PresetItem { Preset: { } preset } })
                return;

            // The range is computed from today's date at click time, not from the moment the list
            // was built.
            var (from, to) = DateRangePresets.Hesapla(preset, DateTime.Today);
            AraligiYaz(from, to);
            Hap.IsChecked = false;
        }

        private void AraligiYaz(DateTime yeniFrom, DateTime yeniTo)
        {
            // Each write triggers a refresh, so for an ordered new range the write order keeps
            // From from passing To. From a current range of the 1st–5th to a new range of the
            // 10th–15th, writing From first would briefly give 10th–5th, so To goes first. Moving
            // back from the 10th–15th to the 1st–5th writes From first for the same reason.
            if (yeniFrom > To)
            {
                To = yeniTo;
                From = yeniFrom;
            }
            else
            {
                From = yeniFrom;
                To = yeniTo;
            }
        }

        private void BaslangicTakvim_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared calendar selection leaves the previously staged date in place.
            if (BaslangicTakvim.SelectedDate is { } d)
                _secimFrom = d;
        }

        private void BitisTakvim_SelectedDatesChanged(object sender, SelectionChangedEventArgs e)
        {
            if (BitisTakvim.SelectedDate is { } d)
                _secimTo = d;
        }

        private void Uygula_Click(object sender, RoutedEventArgs e)
        {
            // Picks made in either order are accepted: a start on the 20th with an end on the 10th
            // is applied as the 10th–20th.
            var (from, to) = _secimFrom <= _secimTo
                ? (_secimFrom, _secimTo)
                : (_secimTo, _secimFrom);
            AraligiYaz(from, to);
            Hap.IsChecked = false;
        }

        private void Vazgec_Click(object sender, RoutedEventArgs e)
        {
            // Only unchecks the pill; the staged calendar picks go unused and are overwritten at
            // the next sync.
            Hap.IsChecked = false;
        }
    }
}
