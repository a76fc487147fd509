using System.Reflection;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Spoken.Avalonia;

[assembly: AvaloniaTestApplication(typeof(Spoken.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Spoken.Tests;

// The real App on Avalonia's headless platform, with a desktop lifetime as Program.Main gives it,
// and ApplicationData in a temporary folder
public class TestApp : App
{
    /// <summary>
    /// DispatchProxy gives an implementation of the interface that routes every call to
    /// TestLifetime.Invoke.
    /// </summary>
    public static readonly IClassicDesktopStyleApplicationLifetime Desktop = DispatchProxy.Create<IClassicDesktopStyleApplicationLifetime, TestLifetime>();
    public static TestLifetime Lifetime => (TestLifetime)Desktop;

    /// <summary>
    /// Runs before any test code, so ApplicationData resolves into a new temporary folder on Unix.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryAppData() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("spoken-tests").FullName);

    public static string SpokenFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Spoken");

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void RegisterServices()
    {
        // Set before the base call so start-up finds a desktop lifetime.
        ApplicationLifetime = Desktop;
        base.RegisterServices();
    }

    // Presses the button that shows this text, as a click does
    public static void Press(Window window, string content) =>
        window.GetLogicalDescendants().OfType<Button>().First(b => b.Content as string == content)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}

// Records what the App asks of its desktop lifetime: the real one's Shutdown would also stop the dispatcher the tests run on
public class TestLifetime : DispatchProxy
{
    public Window? MainWindow { get; private set; }
    public bool ShutDown { get; set; }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Every call is answered with null; only these two are recorded.
        if (method!.Name == "set_MainWindow") MainWindow = (Window?)args![0];
        // Recorded instead of stopping the dispatcher the tests run on.
        if (method.Name == "Shutdown") ShutDown = true;
        return null;
    }
}
