/*
 * Lists the shop's firms in a grid and adds new ones through the shop API. Each load fetches the
 * firm list, turns it into rows with FirmsIn and refills the collection the grid is bound to.
 * Adding checks the name and prefix here, posts the firm, then reloads so the grid and the
 * five-firm cap follow the server's answer. One note box carries every message, coloured for
 * success or failure.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Models;
using IxroVio.Services;
using IxroVio.Services.Activation;

namespace IxroVio.Views;

/// <summary>
///  The owner looks after up to five firms from this desktop. Creating one
///  only reaches the billing screen at the next sync, which says so rather
///  than pretending it has already happened.
/// </summary>
public partial class FirmsWindow : Window
{
    private readonly ShopApiClient _api = new(App.Db);
    private readonly ObservableCollection<FirmRow> _firms = [];

    public FirmsWindow()
    {
        InitializeComponent();
        Icon = WindowIcon.Image;
        FirmGrid.ItemsSource = _firms;
        KindBox.SelectionChanged += (_, _) => ShowGstinBox();
        ShowGstinBox();
        Loaded += async (_, _) => await LoadAsync();
    }

    private void ShowGstinBox()
    {
        // Index 1 is the second combo item, Kachha, so the XAML item order and this check must
        // stay in step; a kachha firm has no GSTIN.
        var kachha = KindBox.SelectedIndex == 1;
        var on = kachha ? Visibility.Collapsed : Visibility.Visible;
        if (GstinLabel is not null) GstinLabel.Visibility = on;
        if (GstinBox is not null) GstinBox.Visibility = on;
    }

    /// <summary>
    ///  Pulls the firm rows out of the list the server answers with. Both
    ///  "NonGst" and "Kachha" read as kachha, and a firm this does not
    ///  recognise reads as GST rather than going missing.
    /// </summary>
    internal static List<FirmRow> FirmsIn(JsonNode? body)
    {
        var rows = new List<FirmRow>();
        // A null or non-array body gives no rows, and entries that are not objects are skipped. A
        // missing name, prefix or GSTIN becomes an empty string, and the kind match ignores case,
        // so "kachha" counts too.
        foreach (var node in body as JsonArray ?? [])
        {
            if (node is not JsonObject firm) continue;
            var kind = firm["kind"]?.GetValue<string>();
            rows.Add(new FirmRow(
                firm["name"]?.GetValue<string>() ?? "",
                string.Equals(kind, "NonGst", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(kind, "Kachha", StringComparison.OrdinalIgnoreCase)
                    ? StoreKind.NonGst : StoreKind.Gst,
                firm["prefix"]?.GetValue<string>() ?? "",
                firm["gstin"]?.GetValue<string>() ?? ""));
        }
        return rows;
    }

    private async Task LoadAsync()
    {
        Say("Loading your firms…", ok: true);
        var got = await _api.GetAsync("/api/web/firms");
        // On failure the add button stays off, so nothing is added against a list that never
        // loaded.
        if (!got.Ok) { Say(got.Error, ok: false); AddButton.IsEnabled = false; return; }

        _firms.Clear();
        foreach (var f in FirmsIn(got.Body)) _firms.Add(f);

        // The cap is read from the reloaded list: at four firms the button is on, at five it is
        // off.
        AddButton.IsEnabled = _firms.Count < 5;
        Hide(SaidBox);
        if (_firms.Count >= 5)
            Say("Five firms is the most one shop can have. Nothing here is stopping you trading — it is the limit the plan sells.", ok: true);
    }

    private async void AddFirm(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // Trimming comes before upper-casing, so " ka- " becomes "KA-", and its length of three is
        // what the two-character minimum tests.
        var prefix = PrefixBox.Text.Trim().ToUpperInvariant();
        var kachha = KindBox.SelectedIndex == 1;

        if (name.Length == 0)
        {
            Say("Give the firm the name that should print at the top of its bills.", ok: false);
            NameBox.Focus();
            return;
        }
        if (prefix.Length < 2)
        {
            Say("Say what its bills should start with — KA-, PK-, anything of two letters or more. One letter is what a single counter already numbers its own bills with.", ok: false);
            PrefixBox.Focus();
            PrefixBox.SelectAll();
            return;
        }

        // The button stays off while the post is in flight, so a second click cannot send the same
        // firm twice.
        AddButton.IsEnabled = false;
        AddButton.Content = "Checking…";
        var gstin = GstinBox.Text.Trim();
        // GSTIN goes as null both for kachha firms and when its box is empty; address and
        // importFromFirmId always go as null.
        var answer = await _api.PostAsync("/api/web/firms", new
        {
            name,
            kind = kachha ? "NonGst" : "Gst",
            gstin = kachha || gstin.Length == 0 ? null : gstin,
            address = (string?)null,
            prefix,
            importFromFirmId = (string?)null,
        });
        AddButton.IsEnabled = true;
        AddButton.Content = "Add this firm";

        if (!answer.Ok) { Say(answer.Error, ok: false); return; }

        NameBox.Clear();
        PrefixBox.Clear();
        GstinBox.Clear();
        KindBox.SelectedIndex = 0;
        // LoadAsync hides the note box, so the success note must come after the reload to be seen,
        // and it replaces any limit note.
        await LoadAsync();
        Say(name + " is now one of your firms. It reaches this counter's billing screen on the next sync.", ok: true);
    }

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    private void Say(string message, bool ok)
    {
        SaidText.Text = message;
        SaidText.Foreground = ok ? (Brush)FindResource("Good")! : (Brush)FindResource("Stamp")!;
        SaidBox.Background = ok ? (Brush)FindResource("GoodSoft")! : (Brush)FindResource("StampSoft")!;
        SaidBox.Visibility = Visibility.Visible;
    }

    private static void Hide(UIElement box) => box.Visibility = Visibility.Collapsed;
}
