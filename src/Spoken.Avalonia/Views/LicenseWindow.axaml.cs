/*
 * A license dialog with three modes, set by the constructor flags: first-time trial offer, an
 * ongoing trial, or an expired trial. It closes with true when a key registers through
 * LicenseService or an active trial lets the app go on, and with false on quit. It restores its
 * saved position from AppSettings at startup and writes each later move back.
 */
using System;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace Spoken.Avalonia.Views;

public partial class LicenseWindow : Window
{
    /// <summary>
    /// Kept from the constructor so the continue handler knows whether it must start the trial
    /// before checking it.
    /// </summary>
    private bool _isFirstTime;

    /// <summary>
    /// isFirstTime wins over isTrial, and both false means expired. daysRemaining only fills the
    /// trial button label.
    /// </summary>
    public LicenseWindow(bool isTrial = false, int daysRemaining = 0, bool isFirstTime = false)
    {
        InitializeComponent();
        _isFirstTime = isFirstTime;

        // Restore window position from settings
        RestoreWindowPosition();

        // Subscribe to position changes
        this.PositionChanged += LicenseWindow_PositionChanged;

        var continueButton = this.FindControl<Button>("ContinueTrialButton");
        var trialButtonContainer = this.FindControl<StackPanel>("TrialButtonContainer");

        // If the button is missing, the constructor stops here, so no mode is set up, not even the
        // expired message.
        if (continueButton == null) return;

        if (isFirstTime)
        {
            continueButton.Content = "Start Free Trial";
            continueButton.IsVisible = true;
            if (trialButtonContainer != null)
                trialButtonContainer.IsVisible = true;
        }
        else if (isTrial)
        {
            continueButton.Content = $"Continue Trial ({daysRemaining} days left)";
            continueButton.IsVisible = true;
            if (trialButtonContainer != null)
                trialButtonContainer.IsVisible = true;
        }
        else
        {
            continueButton.IsVisible = false;

            // Show "Trial Expired" message instead of continue button
            if (trialButtonContainer != null)
            {
                // Expired mode, with both flags false: the button stays hidden and this red text
                // goes into the container instead.
                var expiredText = new TextBlock
                {
                    Text = "Trial expired - Purchase a license to continue",
                    Foreground = new SolidColorBrush(Color.Parse("#E53935")),
                    FontSize = 13,
                    FontWeight = FontWeight.SemiBold,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center,
                    Margin = new Thickness(0, 10, 0, 0)
                };

                trialButtonContainer.Children.Add(expiredText);
                trialButtonContainer.IsVisible = true;
            }
        }
    }

    private void ActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        var licenseInput = this.FindControl<TextBox>("LicenseInput");
        var errorText = this.FindControl<TextBlock>("ErrorText");

        if (licenseInput == null) return;

        // A null Text becomes an empty string, and surrounding whitespace is dropped before
        // registering.
        var key = licenseInput.Text?.Trim() ?? "";

        if (string.IsNullOrWhiteSpace(key))
        {
            if (errorText != null)
            {
                errorText.Text = "Please enter a license key";
                errorText.IsVisible = true;
            }
            return;
        }

        // A successful registration closes the dialog; a failure leaves it open and shows the
        // error so the user can retry.
        if (LicenseService.Instance.Register(key))
        {
            Close(true); // Success
        }
        else
        {
            if (errorText != null)
            {
                errorText.Text = "Invalid license key. Please try again.";
                errorText.IsVisible = true;
            }
        }
    }

    private void QuitButton_Click(object? sender, RoutedEventArgs e)
    {
        Close(false); // Quit application
    }

    private void BuyButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute lets the OS open the address with its default handler, since .NET
            // Core will not run a URL as an executable otherwise.
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://purchase.example",
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            // Silently fail if browser can't be opened
        }
    }

    private void ContinueTrialButton_Click(object? sender, RoutedEventArgs e)
    {
        // On a first run, IsTrialActive is called once before the real check to start the trial,
        // and its result is ignored.
        if (_isFirstTime)
        {
            // Start the trial
            LicenseService.Instance.IsTrialActive(out _);
        }

        // Close and allow app to proceed with trial
        if (LicenseService.Instance.IsTrialActive(out _))
        {
            Close(true); // Trial is active, proceed
        }
    }

    private void Window_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press starts a window drag, so other buttons leave the window where it is.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void RestoreWindowPosition()
    {
        if (AppSettings.Instance.LicenseWindowLeft.HasValue &&
            AppSettings.Instance.LicenseWindowTop.HasValue)
        {
            var primaryScreen = Screens.Primary;
            if (primaryScreen != null)
            {
                double left = AppSettings.Instance.LicenseWindowLeft.Value;
                double top = AppSettings.Instance.LicenseWindowTop.Value;

                var screenBounds = primaryScreen.Bounds;
                // The saved point must lie within -100 and the primary screen's size minus 100.
                // For example, on a 1920-wide screen, left 1850 is rejected and the default
                // startup location is kept.
                if (left >= -100 && left < screenBounds.Width - 100 &&
                    top >= -100 && top < screenBounds.Height - 100)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Position = new PixelPoint((int)left, (int)top);
                }
            }
        }
    }

    private void LicenseWindow_PositionChanged(object? sender, EventArgs e)
    {
        // Minimized or maximized moves and negative coordinates are not saved, so stored values
        // are never below zero.
        if (WindowState == WindowState.Normal && Position.X >= 0 && Position.Y >= 0)
        {
            AppSettings.Instance.LicenseWindowLeft = Position.X;
            AppSettings.Instance.LicenseWindowTop = Position.Y;
            AppSettings.Instance.Save();
        }
    }
}
