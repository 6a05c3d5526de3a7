// PLACEHOLDER (issue 5): replaced by BillingView.xaml and its code-behind.
using System.Windows.Controls;
namespace IxroVio.Views;
public class BillingView : UserControl, IRefreshable
{
    public void Refresh() { }
    public void SaveFromShortcut() { }
    public void FocusCustomerShortcut() { }
    public void FocusDiscountShortcut() { }
    public void PreviewShortcut() { }
    public void SaveOnlyShortcut() { }
    public void SwitchStoreShortcut() { }
    public void FocusSearchShortcut() { }
    public string? LoadForEdit(int saleId) => null;
}
