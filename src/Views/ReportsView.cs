// PLACEHOLDER (issue 8): replaced by ReportsView.xaml and its code-behind.
using System.Windows.Controls;
namespace IxroVio.Views;
public class ReportsView : UserControl, IRefreshable
{
    public void Refresh() { }
}
