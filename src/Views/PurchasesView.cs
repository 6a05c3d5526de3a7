// PLACEHOLDER (issue 7): replaced by PurchasesView.xaml and its code-behind.
using System.Windows.Controls;
namespace IxroVio.Views;
public class PurchasesView : UserControl, IRefreshable
{
    public void Refresh() { } public void FocusSearchShortcut() { }
}
