/*
 * Money out and money in that is not a bill: each entry has an amount, a category of its own
 * direction (picked, or typed and made on the spot), an optional party, how it was paid and a
 * note. Only the directions this login may use (money.out, money.in) are offered. Beside the form
 * is the period's list, today unless another period is picked, with its money out and money in;
 * refunds on returns show here too, since ReturnRepository writes them to the same table.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Cloud;
using IxroVio.Data;
using IxroVio.Models;

namespace IxroVio.Views;

public partial class ExpensesView : UserControl, IRefreshable
{
    private readonly ExpenseRepository _expenses = new(App.Db);

    /// <summary>One line of the list.</summary>
    private sealed record EntryLine(DateTime OccurredAt, string Way, string Category, string Party, double Amount,
        string Mode, string Note);

    public ExpensesView()
    {
        InitializeComponent();
        FromPicker.SelectedDate = DateTime.Today;
        ToPicker.SelectedDate = DateTime.Today;
    }

    private MoneyDirection Direction => InRadio.IsChecked == true ? MoneyDirection.CashIn : MoneyDirection.MoneyOut;

    /// <summary>Rereads the offered directions, the pick lists and the period's list.</summary>
    public void Refresh()
    {
        SaidBox.Visibility = Visibility.Collapsed;
        var mayOut = App.Can("money.out");
        var mayIn = App.Can("money.in");
        OutRadio.Visibility = mayOut ? Visibility.Visible : Visibility.Collapsed;
        InRadio.Visibility = mayIn ? Visibility.Visible : Visibility.Collapsed;
        // A login that may use only one direction is moved onto it.
        if (!mayOut && mayIn) InRadio.IsChecked = true;
        if (!mayIn && mayOut) OutRadio.IsChecked = true;

        // A refresh after a pull keeps what was being typed: the category text and the party.
        var typed = CategoryBox.Text;
        LoadCategories();
        CategoryBox.Text = typed;
        var partyId = (PartyBox.SelectedItem as ComboBoxItem)?.Tag as int?;
        var parties = new List<ComboBoxItem> { new() { Content = "No party", Tag = null } };
        parties.AddRange(new PartyRepository(App.Db).List().Select(p => new ComboBoxItem { Content = p.Name, Tag = p.Id }));
        PartyBox.ItemsSource = parties;
        PartyBox.SelectedItem = parties.FirstOrDefault(p => p.Tag as int? == partyId) ?? parties[0];
        Load();
    }

    private void DirectionChanged(object sender, RoutedEventArgs e)
    {
        // Checked fires while InitializeComponent is still building the form.
        if (CategoryBox != null) LoadCategories();
    }

    private void LoadCategories()
    {
        CategoryBox.ItemsSource = _expenses.Categories(Direction);
        CategoryBox.Text = string.Empty;
    }

    private void ShowPeriod(object sender, RoutedEventArgs e) => Load();

    private void Load()
    {
        // A cleared box counts as today; the end day is taken whole, up to its midnight.
        var from = (FromPicker.SelectedDate ?? DateTime.Today).Date;
        var to = (ToPicker.SelectedDate ?? DateTime.Today).Date.AddDays(1);
        if (to <= from)
        {
            Say("The period ends before it starts.", ok: false);
            return;
        }

        // Refunds carry no category; their note says which bill they were on.
        EntryGrid.ItemsSource = _expenses.Between(from, to)
            .Select(r => new EntryLine(r.OccurredAt, r.Direction == MoneyDirection.CashIn ? "In" : "Out",
                r.Category, r.Party, r.Amount, r.PaymentMode.ToString(), r.Note))
            .ToList();
        var (moneyOut, moneyIn) = _expenses.Totals(from, to);
        TotalsText.Text = $"Money out {moneyOut:0.00}    Money in {moneyIn:0.00}";
    }

    private void SaveEntry(object sender, RoutedEventArgs e)
    {
        // Refresh has left only the directions this login may use to pick from.
        var direction = Direction;
        if (!double.TryParse(AmountBox.Text.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount) || amount <= 0)
        {
            Say("Type an amount first.", ok: false);
            AmountBox.Focus();
            return;
        }
        var typed = CategoryBox.Text.Trim();
        if (typed.Length == 0)
        {
            Say("Pick or type a category first.", ok: false);
            CategoryBox.Focus();
            return;
        }

        try
        {
            // A typed name that is not on the list becomes a category of this direction, saved in
            // the same write as the entry.
            using var w = App.Db.BeginWrite();
            var known = _expenses.Categories(direction)
                .FirstOrDefault(c => string.Equals(c.Name, typed, StringComparison.OrdinalIgnoreCase));
            var categoryId = known?.Id ?? _expenses.CreateCategory(typed, direction);
            _expenses.Add(direction, amount, categoryId, (PartyBox.SelectedItem as ComboBoxItem)?.Tag as int?,
                ModeBox.SelectedIndex == 1 ? PaymentMode.Bank : PaymentMode.Cash, NoteBox.Text);
            w.Commit();
        }
        catch (Exception ex) when (ex is ArgumentException or NotSavedException)
        {
            Say(ex.Message, ok: false);
            return;
        }

        AmountBox.Text = NoteBox.Text = string.Empty;
        LoadCategories();
        PartyBox.SelectedIndex = 0;
        Load();
        Say($"Saved {amount:0.00} {(direction == MoneyDirection.CashIn ? "in" : "out")} under {typed}.", ok: true);
    }

    private void Say(string message, bool ok)
    {
        SaidBox.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        SaidText.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }
}
