// PLACEHOLDER (issue 4): replaced by SignInWindow.xaml and its code-behind.
using System.Windows;
namespace IxroVio;
public class SignInWindow : Window { public bool SignedIn { get; private set; } }
