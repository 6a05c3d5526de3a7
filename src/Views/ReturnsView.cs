// PLACEHOLDER (issue 7): replaced by ReturnsView.xaml and its code-behind.
using System.Windows.Controls;
namespace IxroVio.Views;
public class ReturnsView : UserControl, IRefreshable
{
    public void Refresh() { }
}
