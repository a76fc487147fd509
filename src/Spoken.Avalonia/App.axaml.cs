/*
 * Sets up the desktop app: the About (help) window becomes the main window, and when no licence is
 * found an activation step runs once that window opens, quitting the app unless the step returns
 * true.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Spoken.Avalonia.Views;

namespace Spoken.Avalonia;

public partial class App : Application
{
    public const string AppVersion = "1.1.0";

    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var helpWindow = new HelpWindow();
            desktop.MainWindow = helpWindow;

            // Licence gate: without a licence the LicenseWindow opens over the About window
            if (!LicenseService.Instance.IsLicensed())
            {
                helpWindow.Opened += async (_, _) =>
                {
                    // Anything other than true, null included, shuts the desktop lifetime down.
                    if (await helpWindow.OpenActivation() != true)
                        desktop.Shutdown();
                };
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
