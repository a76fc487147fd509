/*
 * Help window that shows the app version and license status, lets the user start activation
 * through LicenseWindow or remove the license (which shuts the app down), and remembers its own
 * screen position. License state is read from the shared LicenseService.Instance when the window
 * is built and read again after activation, while position is loaded from and written to
 * AppSettings.Instance. The license status controls are set in the constructor, and OpenActivation
 * repeats the licensed-state setup after a successful activation so the open window reflects the
 * new state without being reopened.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Media;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Layout;

namespace Spoken.Avalonia.Views;

public partial class HelpWindow : Window
{
    /// <summary>
    /// The license check runs once here, so the status controls show the state at construction time
    /// until OpenActivation changes them. In the unlicensed branch the border gets a hand cursor
    /// and the activate button is shown, matching LicenseBorder_PointerPressed, which only reacts
    /// when unlicensed.
    /// </summary>
    public HelpWindow()
    {
        InitializeComponent();

        // FindControl yields null when no control with that name exists, so every update is
        // guarded and a missing control is skipped rather than throwing.
        var versionText = this.FindControl<TextBlock>("VersionText");
        if (versionText != null)
        {
            versionText.Text = $"Version {App.AppVersion}";
        }

        var removeLicenseButton = this.FindControl<Button>("RemoveLicenseButton");
        if (removeLicenseButton != null)
        {
            removeLicenseButton.IsVisible = LicenseService.Instance.IsLicensed();
        }
        // The position handler is attached after the restore, so the restore step itself does not
        // pass through the save logic.
        RestoreWindowPosition();
        PositionChanged += HelpWindow_PositionChanged;

        // License button setup
        var statusText = this.FindControl<TextBlock>("LicenseStatusText");
        var borderObj = this.FindControl<Border>("LicenseBorder");
        var activateButton = this.FindControl<Button>("ActivateButton");

        if (LicenseService.Instance.IsLicensed())
        {
            if (statusText != null)
            {
                statusText.Text = "Active License";
                statusText.Foreground = new SolidColorBrush(Color.Parse("#4CC9F0"));
            }
        }
        else
        {
            if (statusText != null)
            {
                statusText.Text = "Trial / Not Activated";
                statusText.Foreground = new SolidColorBrush(Color.Parse("#AAAAAA"));
            }

            if (borderObj != null)
            {
                borderObj.Cursor = new Cursor(StandardCursorType.Hand);
            }

            if (activateButton != null)
            {
                activateButton.IsVisible = true;
            }
        }
    }

    /// <summary>
    /// Only a left-button press starts BeginMoveDrag, letting the user drag the window by pressing
    /// on it.
    /// </summary>
    private void Window_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        this.Close();
    }

    private void WebsiteButton_Click(object? sender, RoutedEventArgs e)
    {
        // UseShellExecute set to true makes the OS open the address with its default handler; any
        // failure is swallowed, so the click then does nothing.
        try
        {
            var url = "https://voice-app.example";
            var psi = new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            Process.Start(psi);
        }
        catch
        {
            // Fallback silently if shell fails
        }
    }

    /// <summary>
    /// The confirmation dialog is built in code as a borderless, transparent window, so the rounded
    /// Border supplies the visible frame and its 10px margin keeps the corners inside the window.
    /// </summary>
    private async void RemoveLicense_Click(object? sender, RoutedEventArgs e)
    {
        // Show confirmation dialog
        var dialog = new Window
        {
            Title = "Remove License",
            Width = 320,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            SystemDecorations = SystemDecorations.None,
            TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent },
            Background = Brushes.Transparent,
            Topmost = true
        };

        // Captured by the button lambdas; only the Remove button sets it, so Cancel or any other
        // way of closing the dialog leaves it false.
        var confirmed = false;

        var border = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#2D2D30")),
            CornerRadius = new CornerRadius(12),
            BorderBrush = new SolidColorBrush(Color.Parse("#3E3E42")),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(24),
            Margin = new Thickness(10)
        };

        var panel = new StackPanel { Spacing = 16 };

        // Warning icon
        var iconRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 8
        };
        iconRow.Children.Add(new TextBlock
        {
            Text = "⚠",
            FontSize = 18,
            VerticalAlignment = VerticalAlignment.Center
        });
        iconRow.Children.Add(new TextBlock
        {
            Text = "Remove License",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            VerticalAlignment = VerticalAlignment.Center
        });
        panel.Children.Add(iconRow);

        // Message
        panel.Children.Add(new TextBlock
        {
            Text = "Are you sure you want to remove your license? The app will quit.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.Parse("#AAAAAA")),
            FontSize = 13,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        });

        // Buttons
        var buttonRow = new Grid();
        // Star, 12px, star gives two equal buttons with a fixed gap. With Width 320, the 10px
        // margins, 1px border and 24px padding leave 250px, and 250 minus 12 split in two gives
        // 119px per button.
        buttonRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        buttonRow.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(12)));
        buttonRow.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

        var cancelButton = new Button
        {
            Content = "Cancel",
            Height = 34,
            FontSize = 13,
            Background = new SolidColorBrush(Color.Parse("#3E3E42")),
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        cancelButton.Click += (s, ev) =>
        {
            dialog.Close();
        };
        Grid.SetColumn(cancelButton, 0);

        var removeButton = new Button
        {
            Content = "Remove",
            Height = 34,
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Background = new SolidColorBrush(Color.Parse("#E53935")),
            Foreground = new SolidColorBrush(Color.Parse("#FFFFFF")),
            BorderThickness = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Cursor = new Cursor(StandardCursorType.Hand)
        };
        removeButton.Click += (s, ev) =>
        {
            confirmed = true;
            dialog.Close();
        };
        Grid.SetColumn(removeButton, 2);

        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(removeButton);
        panel.Children.Add(buttonRow);

        border.Child = panel;
        dialog.Content = border;

        // Execution resumes only after the modal dialog closes, and confirmed is read at that
        // point.
        await dialog.ShowDialog(this);

        if (confirmed)
        {
            // The license is removed first; shutdown only happens under a classic desktop
            // lifetime, otherwise the license is gone but the app keeps running.
            LicenseService.Instance.RemoveLicense();
            // Quit the application
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
        }
    }

    /// <summary>
    /// Marking the event handled keeps it from reaching other handlers along the route. The
    /// returned task is discarded because pointer handlers can't await.
    /// </summary>
    private void LicenseBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!LicenseService.Instance.IsLicensed())
        {
            e.Handled = true;
            _ = OpenActivation();
        }
    }

    private async void ActivateButton_Click(object? sender, RoutedEventArgs e)
    {
        await OpenActivation();
    }

    /// <summary>
    /// Returns true without showing anything when already licensed; otherwise returns the
    /// LicenseWindow result, which can be true, false or null.
    /// </summary>
    internal async Task<bool?> OpenActivation()
    {
        if (!LicenseService.Instance.IsLicensed())
        {
            bool isTrialActive = false;
            int trialDaysRemaining = 0;
            bool showTrial = false;

            // With no trial file the dialog is told to offer a trial and receives 0 days; with a
            // trial file it receives IsTrialActive and its remaining-days value instead.
            if (LicenseService.Instance.TrialFileExists)
            {
                isTrialActive = LicenseService.Instance.IsTrialActive(out trialDaysRemaining);
            }
            else
            {
                showTrial = true;
            }

            var dialog = new LicenseWindow(isTrialActive, trialDaysRemaining, showTrial);
            var result = await dialog.ShowDialog<bool?>(this);

            // Both a true result and a fresh license check are required, so a true result while
            // still unlicensed leaves the UI unchanged. The updates mirror the constructor's
            // licensed state, plus hiding the activate button and clearing the border cursor back
            // to default.
            if (result == true && LicenseService.Instance.IsLicensed())
            {
                var statusText = this.FindControl<TextBlock>("LicenseStatusText");
                var borderObj = this.FindControl<Border>("LicenseBorder");
                var activateButton = this.FindControl<Button>("ActivateButton");
                var removeLicenseButton = this.FindControl<Button>("RemoveLicenseButton");

                if (statusText != null)
                {
                    statusText.Text = "Active License";
                    statusText.Foreground = new SolidColorBrush(Color.Parse("#4CC9F0"));
                }

                if (removeLicenseButton != null)
                {
                    removeLicenseButton.IsVisible = true;
                }

                if (borderObj != null)
                {
                    borderObj.Cursor = null;
                }

                if (activateButton != null)
                {
                    activateButton.IsVisible = false;
                }
            }
            return result;
        }
        return true;
    }

    /// <summary>
    /// Both saved coordinates must exist and the primary screen must be known. The accepted range
    /// runs from -100 to 100px short of the screen edge; on a 1920-wide screen, left may be from
    /// -100 up to 1819. The cast to int drops any fractional part.
    /// </summary>
    private void RestoreWindowPosition()
    {
        if (AppSettings.Instance.HelpWindowLeft.HasValue && AppSettings.Instance.HelpWindowTop.HasValue)
        {
            var screen = Screens.Primary;
            if (screen != null)
            {
                double left = AppSettings.Instance.HelpWindowLeft.Value;
                double top = AppSettings.Instance.HelpWindowTop.Value;

                if (left >= -100 && left < screen.Bounds.Width - 100 &&
                    top >= -100 && top < screen.Bounds.Height - 100)
                {
                    WindowStartupLocation = WindowStartupLocation.Manual;
                    Position = new PixelPoint((int)left, (int)top);
                }
            }
        }
    }

    /// <summary>
    /// Only a normal-state window at non-negative coordinates is saved, so a restored position with
    /// negative coordinates is used but never written back. Settings are saved on every qualifying
    /// move.
    /// </summary>
    private void HelpWindow_PositionChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Normal && Position.X >= 0 && Position.Y >= 0)
        {
            AppSettings.Instance.HelpWindowLeft = Position.X;
            AppSettings.Instance.HelpWindowTop = Position.Y;
            AppSettings.Instance.Save();
        }
    }
}
