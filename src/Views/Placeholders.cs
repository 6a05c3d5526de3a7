// PLACEHOLDER (issues 4-8): each class moves to its own XAML view.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace IxroVio.Views
{
    public static class WindowIcon { public static ImageSource? Image => null; }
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
    public class BillsView : UserControl, IRefreshable { public void Refresh() { } }
    public class ProductsView : UserControl, IRefreshable { public void Refresh() { } }
    public class PurchasesView : UserControl, IRefreshable { public void Refresh() { } public void FocusSearchShortcut() { } }
    public class ReturnsView : UserControl, IRefreshable { public void Refresh() { } }
    public class CustomersView : UserControl, IRefreshable { public void Refresh() { } }
    public class ExpensesView : UserControl, IRefreshable { public void Refresh() { } }
    public class ReportsView : UserControl, IRefreshable { public void Refresh() { } }
    public class StaffWindow : Window { }
}
namespace IxroVio
{
    public class SignInWindow : Window { public bool SignedIn { get; private set; } }
}
