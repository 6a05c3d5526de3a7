// PLACEHOLDER (issue 7): replaced by ProductsView.xaml and its code-behind.
using System.Windows.Controls;
namespace IxroVio.Views;
public class ProductsView : UserControl, IRefreshable
{
    public void Refresh() { }
}
