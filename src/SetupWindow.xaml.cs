/*
 * Collects the shop name, owner, phone, stock mode and an optional starter pack, then writes the
 * mode setting, the shop record and the pack's seed data before replacing itself with MainWindow.
 * PackChosen keeps the pack choice in _pack, and Done accepts either a pack or an explicit empty
 * start. If any write throws, the window stays open with the message and the button re-enabled,
 * and MainWindow is created only after every write has finished.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Services.Activation;

namespace IxroVio;

public partial class SetupWindow : Window
{
    /// <summary>
    /// Null means either nothing chosen yet or "Start empty"; Done tells these apart through
    /// NoPack.IsChecked.
    /// </summary>
    private StarterPack? _pack;

    public SetupWindow()
    {
        InitializeComponent();
        PackList.ItemsSource = StarterPacks.Offered;

        // A build with nothing to offer has no packs section at all, and the empty start has to
        // actually be chosen, or Done tells the person to pick something that does not exist.
        if (StarterPacks.Offered.Count == 0)
        {
            PackSection.Visibility = Visibility.Collapsed;
            NoPack.IsChecked = true;
        }

        Loaded += (_, _) => ShopName.Focus();
    }

    private void PackChosen(object sender, RoutedEventArgs e)
    {
        if (ReferenceEquals(sender, NoPack))
        {
            _pack = null;
            return;
        }

        var code = (string)((RadioButton)sender).Tag;
        // The lookup searches StarterPacks.All rather than Offered. With no match, _pack stays
        // null, and Done then asks for a choice unless NoPack is checked.
        _pack = StarterPacks.All.FirstOrDefault(p => p.Pack == code);
    }

    private async void Done(object sender, RoutedEventArgs e)
    {
        var name = ShopName.Text.Trim();
        if (name.Length == 0)
        {
            Say("Your shop needs a name — it prints on every bill.");
            ShopName.Focus();
            return;
        }
        if (_pack == null && NoPack.IsChecked != true)
        {
            Say("Pick what you sell, or choose to start empty.");
            return;
        }

        DoneButton.IsEnabled = false;
        DoneButton.Content = "Setting up…";

        try
        {
            // The shop's details go to the server first, as Settings saves them: the books are read
            // afresh from it at each start, so a name kept only here would be gone at the next.
            var shop = new Shop(0, name, OwnerName.Text, Phone.Text, "", "", null);
            if (await ShopSettingsSync.SaveProfileAsync(new ShopApiClient(App.Db), shop) is { } refused)
                throw new InvalidOperationException(refused);
            App.Db.SetSetting("mode_v1", AccountsOnly.IsChecked == true ? "accountOnly" : "accountWithInventory");
            // Only the shop name is trimmed; owner name and phone are saved as typed.
            new ShopRepository(App.Db).Save(shop);

            if (_pack != null)
                StarterPacks.Seed(App.Db, _pack, AccountsOnly.IsChecked != true);
        }
        catch (Exception ex)
        {
            App.Log("Setup", ex);
            Say("Some of that did not save: " + ex.Message + " You can finish under Settings and Products.");
            DoneButton.IsEnabled = true;
            DoneButton.Content = "Start billing";
            return;
        }

        var window = new MainWindow();
        // The new window becomes Application.Current.MainWindow before this one closes, so closing
        // the setup window does not count as closing the main window.
        Application.Current.MainWindow = window;
        window.Show();
        Close();
    }

    private void Say(string message)
    {
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }
}
