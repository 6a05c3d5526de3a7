/*
 * Lets staff pick a source, a destination and a quantity for one product's stock, then hands the
 * choice back through its properties. Sources come from the standing stock; destinations are every
 * godown plus unplaced stock, redrawn on each source change. Ok checks the quantity against the
 * source's holding before closing with DialogResult true.
 */
using System.Windows;
using System.Windows.Controls;
using IxroVio.Models;

namespace IxroVio.Views;

/// <summary>
///  Moving stock from one place to another: a godown, or stock not yet
///  placed in one. The source list only offers places holding some, and a
///  quantity above what the source holds is refused here.
/// </summary>
public partial class MoveStockWindow : Window
{
    /// <summary>
    /// Every destination: each godown with its standing quantity, or zero if it holds none, then
    /// each unplaced row with a null godown id.
    /// </summary>
    private readonly List<Choice> _canTake;

    public int? FromGodownId { get; private set; }
    public int? ToGodownId { get; private set; }
    public double Qty { get; private set; }
    public string ToName { get; private set; } = string.Empty;

    private sealed record Choice(int? GodownId, string Name, double Qty)
    {
        /// <summary>
        /// A zero quantity shows the bare name; otherwise the quantity follows in invariant
        /// culture, 12.5 as "12.5" and 3 as "3".
        /// </summary>
        public string Label => Qty == 0 ? Name : Name + "  ·  " + Qty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public MoveStockWindow(Product product, IReadOnlyList<GodownStock> standing, IReadOnlyList<Godown> godowns)
    {
        InitializeComponent();
        Icon = WindowIcon.Image;
        Heading.Text = "Move " + product.Name;

        // Where there is stock to take from: every place holding some.
        var held = standing.Where(s => s.Qty > 0)
            .Select(s => new Choice(s.GodownId, s.GodownName, s.Qty)).ToList();
        _canTake = new List<Choice>();
        _canTake.AddRange(godowns.Select(g => new Choice(g.Id, g.Name,
            standing.FirstOrDefault(s => s.GodownId == g.Id)?.Qty ?? 0)));
        _canTake.AddRange(standing.Where(s => s.IsUnplaced).Select(s => new Choice(null, s.GodownName, s.Qty)));

        FromBox.ItemsSource = held;
        FromBox.SelectedIndex = 0;
        DrawDestinations();
    }

    /// <summary>
    ///  The box beside a source only ever offers somewhere else: the same
    ///  godown twice is nothing.
    /// </summary>
    private void DrawDestinations()
    {
        if (ToBox is null || FromBox.SelectedItem is not Choice from) return;
        // Read before ItemsSource is replaced, since the new source drops the old selection. The
        // choice itself, not its id: no pick yet and the unplaced row both have a null id.
        var wasGoingTo = ToBox.SelectedItem as Choice;
        var here = _canTake.Where(p => p.GodownId != from.GodownId).ToList();
        ToBox.ItemsSource = here;
        // Keeps the previous destination if still offered, else the first real godown, else
        // whatever remains. Going to godown 3 and then picking godown 3 as the source falls back
        // to the first other godown.
        ToBox.SelectedItem = here.FirstOrDefault(p => p == wasGoingTo)
                          ?? here.FirstOrDefault(p => p.GodownId is not null)
                          ?? here.FirstOrDefault();
    }

    private void FromChanged(object sender, SelectionChangedEventArgs e) => DrawDestinations();

    private void Ok(object sender, RoutedEventArgs e)
    {
        SaidText.Text = string.Empty;
        if (FromBox.SelectedItem is not Choice from || ToBox.SelectedItem is not Choice to)
        {
            SaidText.Text = "Pick both places first."; return;
        }

        // Invariant culture with NumberStyles.Any reads "2.5" as 2.5 and allows thousands
        // separators; zero and negatives are refused.
        if (!double.TryParse(QtyBox.Text.Trim(), System.Globalization.NumberStyles.Any,
            System.Globalization.CultureInfo.InvariantCulture, out var qty) || qty <= 0)
        {
            SaidText.Text = "Type how much to move."; QtyBox.Focus(); return;
        }
        if (qty > from.Qty)
        {
            SaidText.Text = from.Name + " only has " + from.Qty.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ".";
            QtyBox.Focus(); return;
        }

        // A null id on either side means stock not placed in any godown.
        FromGodownId = from.GodownId;
        ToGodownId = to.GodownId;
        ToName = to.Name;
        Qty = qty;
        DialogResult = true;
        Close();
    }

    private void Cancel(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
