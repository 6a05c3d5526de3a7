// PLACEHOLDER (issue 6): replaced by CustomersView.xaml and its code-behind.
using System.Windows.Controls;
namespace IxroVio.Views;
public class CustomersView : UserControl, IRefreshable
{
    public void Refresh() { }
}
