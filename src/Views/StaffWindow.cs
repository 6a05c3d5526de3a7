// PLACEHOLDER (issue 4): replaced by StaffWindow.xaml and its code-behind.
using System.Windows;
namespace IxroVio.Views;
public class StaffWindow : Window { }
