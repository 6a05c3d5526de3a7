/*
 * Shows a godown list with an optional custom question and, when OK is pressed, returns the pick
 * in Chosen.
 */
using System.Windows;
using IxroVio.Models;

namespace IxroVio.Views;

/// <summary>
///  Where an entry is stored: which godown it goes into. The preselected
///  godown, or else the first one, starts chosen.
/// </summary>
public partial class PickGodownWindow : Window
{
    public Godown? Chosen { get; private set; }

    public PickGodownWindow(IReadOnlyList<Godown> godowns, Godown? preselected, string? asking = null)
    {
        InitializeComponent();
        Icon = WindowIcon.Image;
        if (asking is { Length: > 0 }) Question.Text = asking;
        GodownBox.ItemsSource = godowns;
        GodownBox.SelectedItem = preselected ?? godowns.FirstOrDefault();
    }

    private void Ok(object sender, RoutedEventArgs e)
    {
        // With an empty list nothing is selected, so Chosen is null even though DialogResult is
        // true.
        Chosen = GodownBox.SelectedItem as Godown;
        DialogResult = true;
        Close();
    }

    private void Cancel(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
