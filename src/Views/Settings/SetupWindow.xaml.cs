/*
 * First-run dialog that loads the saved store name and sector, checks both on save, and writes
 * them back to settings.
 */
using System.Windows;
using CybeZa.WPF.Services;
using CybeZa.WPF.Services.Fleet;

namespace CybeZa.WPF.Views.Settings;

/// <summary>İlk açılış kurulumu: mağaza adı ve sektör ayarlara yazılır.</summary>
public partial class SetupWindow : Window
{
    private SetupWindow()
    {
        InitializeComponent();
        var s = SettingsService.Load();
        StoreNameBox.Text = s.StoreName;
        // The sector choices come from Sectors.Hepsi, and the saved sector is preselected by
        // value.
        SectorBox.ItemsSource = Sectors.Hepsi;
        SectorBox.SelectedValue = s.Sector;
    }

    public static void Open()
    {
        var w = new SetupWindow();
        var main = Application.Current?.MainWindow;
        if (main != null && main.IsLoaded) w.Owner = main;
        w.ShowDialog();
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        var name = StoreNameBox.Text.Trim();
        // The name is trimmed first, so a blank or whitespace-only name fails just like a missing
        // sector, and the window stays open with a hint.
        if (name.Length == 0 || SectorBox.SelectedValue is not string sector)
        {
            InfoText.Text = "Mağaza adını yazıp sektörü seçin.";
            return;
        }
        // Settings are loaded again right before saving, so only these two fields change over the
        // latest stored values.
        var s = SettingsService.Load();
        s.StoreName = name;
        s.Sector = sector;
        SettingsService.Save(s);
        Close();
    }

    /// <summary>
    /// Closes without saving; nothing stored changes.
    /// </summary>
    private void Later_Click(object sender, RoutedEventArgs e) => Close();
}
