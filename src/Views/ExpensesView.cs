// PLACEHOLDER (issue 6): replaced by ExpensesView.xaml and its code-behind.
using System.Windows.Controls;
namespace IxroVio.Views;
public class ExpensesView : UserControl, IRefreshable
{
    public void Refresh() { }
}
