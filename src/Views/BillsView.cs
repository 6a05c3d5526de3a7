// PLACEHOLDER (issue 6): replaced by BillsView.xaml and its code-behind.
using System.Windows.Controls;
namespace IxroVio.Views;
public class BillsView : UserControl, IRefreshable
{
    public void Refresh() { }
}
