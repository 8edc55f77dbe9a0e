/*
 * Registration happens outside the app: the button opens a fixed web address in the system's
 * default handler, and a link returns the frame to the login page.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.System;
using Talrevel.Services;

namespace Talrevel.Views;

public sealed partial class RegisterPage : Page
{
    private readonly ApiService? _apiService;
    /// <summary>
    /// It is static and readonly, so every page instance opens the same address.
    /// </summary>
    private static readonly Uri RegisterUri = new("https://portal.example/register.php");

    public RegisterPage()
    {
        this.InitializeComponent();

        if (Microsoft.UI.Xaml.Application.Current is App app)
        {
            _apiService = app.ApiService;
        }
    }

    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        RegisterButton.IsEnabled = false;

        var launched = await Launcher.LaunchUriAsync(RegisterUri);
        // LaunchUriAsync returns false when the launch did not succeed; the button is re-enabled
        // in either case.
        if (!launched)
        {
            ErrorText.Text = "Unable to open the registration page. Please try again.";
            ErrorText.Visibility = Visibility.Visible;
        }

        RegisterButton.IsEnabled = true;
    }

    private void LoginLink_Click(object sender, RoutedEventArgs e)
    {
        this.Frame.Navigate(typeof(LoginPage));
    }
}
