/*
 * The owner's list of the shop's staff logins, kept on the account server. Each load fetches the
 * list and refills the grid; adding sends the email with the ticked permissions, removing sends
 * the chosen login's email, and both reload so the grid follows the server's answer. One note box
 * carries every message, coloured for success or failure.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxroVio.Services.Activation;

namespace IxroVio.Views;

/// <summary>One staff login as the grid shows it.</summary>
public sealed record StaffRow(string Email, string MayOpen);

public partial class StaffWindow : Window
{
    /// <summary>The permissions a staff login can be given, with the words the checkboxes show.</summary>
    private static readonly (string Name, string Label)[] Permissions =
    [
        ("bill.create", "Make bills"), ("bill.viewall", "See every bill"), ("product.view", "Products"),
        ("purchase.manage", "Purchases"), ("salereturn.manage", "Sale returns"),
        ("purchasereturn.manage", "Purchase returns"), ("party.view", "Customers"), ("money.in", "Money in"),
        ("money.out", "Money out"), ("reports.view", "Reports"), ("settings.manage", "Settings"),
        ("sync.manage", "Cloud sync"), ("staff.manage", "Staff logins"),
    ];

    private readonly ActivationService _account = new(App.Db);
    /// <summary>
    /// Bound to the grid once in the constructor, so LoadAsync can clear and refill it in place and
    /// the grid follows without being given a new source.
    /// </summary>
    private readonly ObservableCollection<StaffRow> _staff = [];

    public StaffWindow()
    {
        InitializeComponent();
        Icon = WindowIcon.Image;
        StaffGrid.ItemsSource = _staff;
        // Each checkbox carries its permission name in Tag, which AddStaff reads back when sending
        // the ticked ones; the label is only for showing.
        foreach (var (name, label) in Permissions)
            PermissionPanel.Children.Add(new CheckBox { Content = label, Tag = name, Margin = new Thickness(0, 2, 12, 2) });
        // The first fetch waits until the window is loaded, so a failure can still be shown in the
        // note box.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var got = await _account.StaffAsync();
        // A failed fetch turns off Add and Remove, so nothing is changed against a list that never
        // came; the next good load turns them back on.
        if (!got.Ok) { Say(got.Error, ok: false); AddButton.IsEnabled = RemoveButton.IsEnabled = false; return; }

        _staff.Clear();
        foreach (var node in got.Body as JsonArray ?? [])
        {
            if (node is not JsonObject login) continue;
            // A login with no permissions array counts as having none.
            var names = (login["permissions"] as JsonArray ?? []).Select(p => p?.GetValue<string>()).ToHashSet();
            // Labels come out in the order of Permissions, not the server's order, and names not
            // in Permissions are dropped: ["reports.view", "bill.create"] shows as "Make bills,
            // Reports".
            var mayOpen = string.Join(", ", Permissions.Where(p => names.Contains(p.Name)).Select(p => p.Label));
            // With no known permission the row reads "Billing only"; a missing email shows as an
            // empty string.
            _staff.Add(new StaffRow(login["email"]?.GetValue<string>() ?? "", mayOpen.Length == 0 ? "Billing only" : mayOpen));
        }
        AddButton.IsEnabled = RemoveButton.IsEnabled = true;
    }

    private async void AddStaff(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        if (email.Length == 0)
        {
            Say("Type the login's email first.", ok: false);
            EmailBox.Focus();
            return;
        }

        var ticked = PermissionPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
        // Add stays off while the request is out, so a second click cannot send the same email
        // again.
        AddButton.IsEnabled = false;
        var added = await _account.AddStaffAsync(email, ticked);
        AddButton.IsEnabled = true;
        if (!added.Ok) { Say(added.Error, ok: false); return; }

        // The form is cleared only after the server accepts the login, so a refused add keeps the
        // typed email and ticks for another try.
        EmailBox.Clear();
        foreach (var box in PermissionPanel.Children.OfType<CheckBox>()) box.IsChecked = false;
        await LoadAsync();
        Say(email + " can now sign in to this shop.", ok: true);
    }

    private async void RemoveStaff(object sender, RoutedEventArgs e)
    {
        if (StaffGrid.SelectedItem is not StaffRow row)
        {
            Say("Pick a login in the list first.", ok: false);
            return;
        }
        // Anything but OK, including closing the box, leaves the login as it is.
        if (MessageBox.Show($"Remove {row.Email}? It is signed out everywhere and can no longer open this shop.",
                "Remove login", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        RemoveButton.IsEnabled = false;
        // The login is named to the server only by its email.
        var removed = await _account.RemoveStaffAsync(row.Email);
        RemoveButton.IsEnabled = true;
        if (!removed.Ok) { Say(removed.Error, ok: false); return; }
        // Reloading, rather than dropping the row locally, makes the grid show the server's own
        // list.
        await LoadAsync();
        Say(row.Email + " is no longer a login of this shop.", ok: true);
    }

    private void CloseWindow(object sender, RoutedEventArgs e) => Close();

    private void Say(string message, bool ok)
    {
        SaidText.Text = message;
        SaidText.Foreground = ok ? (Brush)FindResource("Good")! : (Brush)FindResource("Stamp")!;
        SaidBox.Background = ok ? (Brush)FindResource("GoodSoft")! : (Brush)FindResource("StampSoft")!;
        SaidBox.Visibility = Visibility.Visible;
    }
}
