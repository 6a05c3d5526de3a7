/*
 * The shop's parties, customers and suppliers, each with what it still owes on its bills. The form
 * beside the list adds a party or changes the picked one. For a picked party that owes something,
 * a payment can be collected: PaymentRepository spreads it over the open bills, oldest first,
 * which also stops those bills being rewritten at the counter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Views;

public partial class CustomersView : UserControl, IRefreshable
{
    /// <summary>One line of the list.</summary>
    private sealed record PartyRow(Party Party, double Owes)
    {
        public string Name => Party.Name;
        public string Kind => Party.Kind.ToString();
        public string Phone => Party.Phone;
    }

    public CustomersView()
    {
        InitializeComponent();
    }

    /// <summary>Rereads the list, keeping the picked party picked.</summary>
    public void Refresh()
    {
        SaidBox.Visibility = Visibility.Collapsed;
        Load((PartyGrid.SelectedItem as PartyRow)?.Party.Id);
    }

    private void Load(int? pick)
    {
        var owed = new PartyRepository(App.Db).Owed();
        var rows = new PartyRepository(App.Db).List()
            .Select(p => new PartyRow(p, owed.GetValueOrDefault(p.Id)))
            .ToList();
        PartyGrid.ItemsSource = rows;
        PartyGrid.SelectedItem = rows.FirstOrDefault(r => r.Party.Id == pick);
        ShowPicked();
    }

    private void PartyPicked(object sender, SelectionChangedEventArgs e) => ShowPicked();

    /// <summary>Fills the form from the picked party; with none picked the form is for a new one.</summary>
    private void ShowPicked()
    {
        var row = PartyGrid.SelectedItem as PartyRow;
        SaveButton.IsEnabled = row != null;
        CollectPanel.Visibility = row is { Owes: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        if (row == null) return;

        NameBox.Text = row.Party.Name;
        KindBox.SelectedIndex = row.Party.Kind == PartyKind.Supplier ? 1 : 0;
        PhoneBox.Text = row.Party.Phone;
        AddressBox.Text = row.Party.Address;
        GstinBox.Text = row.Party.Gstin ?? string.Empty;
        OwesText.Text = $"{row.Party.Name} owes {row.Owes:0.00} on its bills.";
        AmountBox.Text = string.Empty;
        CollectNoteBox.Text = string.Empty;
    }

    private PartyKind PickedKind => KindBox.SelectedIndex == 1 ? PartyKind.Supplier : PartyKind.Customer;

    private void AddParty(object sender, RoutedEventArgs e)
    {
        int id;
        try
        {
            id = new PartyRepository(App.Db).Create(NameBox.Text, PickedKind, PhoneBox.Text, AddressBox.Text, GstinBox.Text);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSavedException)
        {
            Say(ex.Message, ok: false);
            return;
        }
        Load(id);
        Say($"Added {NameBox.Text.Trim()}.", ok: true);
    }

    private void SaveParty(object sender, RoutedEventArgs e)
    {
        if (PartyGrid.SelectedItem is not PartyRow row)
        {
            Say("Pick a party first.", ok: false);
            return;
        }
        try
        {
            new PartyRepository(App.Db).Update(row.Party.Id, NameBox.Text, PickedKind, PhoneBox.Text, AddressBox.Text, GstinBox.Text);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSavedException)
        {
            Say(ex.Message, ok: false);
            return;
        }
        Load(row.Party.Id);
        Say("Saved.", ok: true);
    }

    /// <summary>Drops the pick and empties the form, ready for a new party.</summary>
    private void ClearForm(object sender, RoutedEventArgs e)
    {
        PartyGrid.SelectedItem = null;
        NameBox.Text = PhoneBox.Text = AddressBox.Text = GstinBox.Text = string.Empty;
        KindBox.SelectedIndex = 0;
        SaidBox.Visibility = Visibility.Collapsed;
        NameBox.Focus();
    }

    private void Collect(object sender, RoutedEventArgs e)
    {
        if (PartyGrid.SelectedItem is not PartyRow row)
        {
            Say("Pick a party first.", ok: false);
            return;
        }
        // Read as MoveStockWindow reads a quantity: invariant, and nothing at or below zero.
        if (!double.TryParse(AmountBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            Say("Type how much was paid.", ok: false);
            AmountBox.Focus();
            return;
        }

        int bills;
        try
        {
            bills = new PaymentRepository(App.Db).Collect(row.Party.Id, amount,
                ModeBox.SelectedIndex == 1 ? PaymentMode.Bank : PaymentMode.Cash, CollectNoteBox.Text);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSavedException)
        {
            Say(ex.Message, ok: false);
            return;
        }
        Load(row.Party.Id);
        Say($"Took {amount:0.00} from {row.Party.Name} against {bills} bill{(bills == 1 ? "" : "s")}.", ok: true);
    }

    private void Say(string message, bool ok)
    {
        SaidBox.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        SaidText.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }
}
