/*
 * Signs a user in. The click handler sends the typed username and password to the shared API
 * service; on success it moves the hosting frame to the file manager page, and otherwise it shows
 * the failure or the exception in ErrorText. A link handler switches the frame to the registration
 * page.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using Talrevel.Services;

namespace Talrevel.Views;

public sealed partial class LoginPage : Page
{
    /// <summary>
    /// This is null when the running Application is not the App type, and the click handler then
    /// shows a message instead of calling the service.
    /// </summary>
    private readonly ApiService? _apiService;

    public LoginPage()
    {
        this.InitializeComponent();
        
        // Get the API service from the App singleton
        if (Microsoft.UI.Xaml.Application.Current is App app)
        {
            _apiService = app.ApiService;
        }
    }

    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        ErrorText.Visibility = Visibility.Collapsed;
        // The button is disabled while the request runs so repeated clicks cannot start a second
        // login; the finally block turns it back on for every outcome, including a thrown
        // exception.
        LoginButton.IsEnabled = false;

        try
        {
            if (_apiService != null)
            {
                var success = await _apiService.LoginAsync(UsernameBox.Text, UserPasswordBox.Password);
                if (success)
                {
                    // Navigate to file manager
                    this.Frame.Navigate(typeof(FileManagerPage));
                }
                else
                {
                    ErrorText.Text = "Invalid username or password.";
                    ErrorText.Visibility = Visibility.Visible;
                }
            }
            else
            {
                ErrorText.Text = "API service is not available.";
                ErrorText.Visibility = Visibility.Visible;
            }
        }
        catch (Exception ex)
        {
            ErrorText.Text = $"Connection error: {ex.Message}";
            ErrorText.Visibility = Visibility.Visible;
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    private void RegisterLink_Click(object sender, RoutedEventArgs e)
    {
        // Navigate to register page
        this.Frame.Navigate(typeof(RegisterPage));
    }
}
