/*
 * The Reports screen. The From and To pickers start on today; Refresh (on every visit, and from
 * the Show button) reads them, asks ReportRepository for the period's summary and the items its
 * bills sold, and lists the batches expired or expiring within 30 days. One note box carries the
 * messages, coloured for success or failure.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Data;

namespace IxroVio.Views;

public partial class ReportsView : UserControl, IRefreshable
{
    private readonly ReportRepository _reports = new(App.Db);

    public ReportsView()
    {
        InitializeComponent();
        FromPicker.SelectedDate = DateTime.Today;
        ToPicker.SelectedDate = DateTime.Today;
    }

    public void Refresh()
    {
        SaidBox.Visibility = Visibility.Collapsed;
        // The expiry list does not depend on the period, so it is shown even when the dates are not.
        BatchGrid.ItemsSource = _reports.Expiring(DateTime.Today);

        if (FromPicker.SelectedDate is not { } from || ToPicker.SelectedDate is not { } to)
        {
            Say("Pick both dates first.", ok: false);
            return;
        }
        if (from.Date > to.Date)
        {
            Say("The From date comes after the To date. Pick them the other way round.", ok: false);
            return;
        }

        // The To day is taken whole: the period ends at the midnight after it.
        var end = to.Date.AddDays(1);
        var s = _reports.Summary(from.Date, end);
        SalesText.Text = Money(s.Sales);
        CollectedText.Text = Money(s.Collected);
        OutstandingText.Text = Money(s.Outstanding);
        ExpensesText.Text = Money(s.Expenses);
        OtherIncomeText.Text = Money(s.OtherIncome);
        NetText.Text = Money(s.Net);
        BillsText.Text = s.Bills.ToString();
        AverageText.Text = Money(s.AverageBill);
        ItemsGrid.ItemsSource = _reports.ItemsSold(from.Date, end);
    }

    private void ShowPeriod(object sender, RoutedEventArgs e) => Refresh();

    private static string Money(double amount) => $"₹{amount:F2}";

    private void Say(string message, bool ok)
    {
        SaidBox.Background = (Brush)FindResource(ok ? "GoodSoft" : "StampSoft");
        SaidText.Foreground = (Brush)FindResource(ok ? "Good" : "Stamp");
        SaidText.Text = message;
        SaidBox.Visibility = Visibility.Visible;
    }
}
