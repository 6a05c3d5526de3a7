/*
 * Asks for the shop's email and password, signs in through ActivationService and then joins the
 * shop through App.OpenTheShopAsync, which opens the next window before this one closes. Closed
 * without signing in, SignedIn stays false and whoever opened it shuts the program down.
 */
using System.Windows;
using System.Windows.Media;
using IxroVio.Services.Activation;
using IxroVio.Views;

namespace IxroVio;

public partial class SignInWindow : Window
{
    /// <summary>True once signed in and the next window is open.</summary>
    public bool SignedIn { get; private set; }

    public SignInWindow()
    {
        InitializeComponent();
        Icon = WindowIcon.Image;
        Loaded += (_, _) => EmailBox.Focus();
    }

    private async void SignIn(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        if (email.Length == 0)
        {
            Say("Type your email first.", ok: false);
            EmailBox.Focus();
            return;
        }
        if (PasswordBox.Password.Length == 0)
        {
            Say("Type your password too.", ok: false);
            PasswordBox.Focus();
            return;
        }

        // Off while the server is asked, so a second click cannot sign in twice.
        SignInButton.IsEnabled = false;
        SignInButton.Content = "Signing in…";
        var refused = await new ActivationService(App.Db).SignInAsync(email, PasswordBox.Password);
        if (refused != null)
        {
            Say(refused, ok: false);
            SignInButton.IsEnabled = true;
            SignInButton.Content = "Sign in";
            return;
        }

        Say("Signed in. Opening your shop…", ok: true);
        await App.OpenTheShopAsync();
        SignedIn = true;
        Close();
    }

    private void Say(string message, bool ok)
    {
        SaidText.Text = message;
        SaidText.Foreground = ok ? (Brush)FindResource("Good")! : (Brush)FindResource("Stamp")!;
        SaidBox.Background = ok ? (Brush)FindResource("GoodSoft")! : (Brush)FindResource("StampSoft")!;
        SaidBox.Visibility = Visibility.Visible;
    }
}
