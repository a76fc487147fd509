/*
 * Drives the real App through startup on the headless platform and checks the licence flow: the
 * gate that startup opens, trial start and expiry, key activation and removal, and how the About
 * window's status and buttons follow. Buttons are pressed by their visible text, and the
 * dispatcher is drained after steps whose effects arrive asynchronously.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Spoken.Avalonia;
using Spoken.Avalonia.Views;
using static Spoken.Tests.TestApp;

namespace Spoken.Tests;

public class LicenseTests
{
    private static string LicensePath => Path.Combine(SpokenFolder, "license.key");
    private static string TrialPath => Path.Combine(SpokenFolder, ".trial_info");

    // A key of the form a buyer types in; none is kept outside these tests
    private static string BuyerKey() => "SPOKEN-" + Guid.NewGuid().ToString("N")[..12].ToUpperInvariant();

    /// <summary>
    /// Each test starts with no licence or trial file; tests share the folder and run one at a
    /// time.
    /// </summary>
    public LicenseTests()
    {
        Directory.CreateDirectory(SpokenFolder);
        File.Delete(LicensePath);
        File.Delete(TrialPath);
        // The lifetime object is static, so a shutdown recorded by an earlier test must be
        // cleared.
        Lifetime.ShutDown = false;
    }

    // Starts the App as Program.Main does and shows its main window
    private static HelpWindow Start()
    {
        Application.Current!.OnFrameworkInitializationCompleted();
        var about = Lifetime.MainWindow!;
        about.Show();
        // Draining the queue lets the Opened handler run, so a gate, if any, is already owned by
        // the About window when this returns.
        Dispatcher.UIThread.RunJobs();
        return (HelpWindow)about;
    }

    /// <summary>
    /// Single fails on zero or several licence windows, so each call also asserts that exactly one
    /// gate is open.
    /// </summary>
    private static LicenseWindow Gate(HelpWindow about) => about.OwnedWindows.OfType<LicenseWindow>().Single();

    private static string? Status(HelpWindow about) => about.FindControl<TextBlock>("LicenseStatusText")!.Text;

    private static bool Shown(Window window, string name) => window.FindControl<Control>(name)!.IsVisible;

    [AvaloniaFact]
    public void FirstStart_GateStartsTrial_AndAboutWindowStaysOpen()
    {
        var about = Start();
        Assert.Equal("Version 1.1.0", about.FindControl<TextBlock>("VersionText")!.Text);
        var gate = Gate(about);
        Assert.Equal("Start Free Trial", gate.FindControl<Button>("ContinueTrialButton")!.Content);

        Press(gate, "Start Free Trial");
        // Closing the gate and updating the About status happen after the awaited dialog result,
        // hence the drain before the asserts.
        Dispatcher.UIThread.RunJobs();

        Assert.True(File.Exists(TrialPath));
        Assert.False(gate.IsVisible);
        Assert.True(about.IsVisible);
        Assert.False(Lifetime.ShutDown);
        Assert.Equal("Trial / Not Activated", Status(about));
        Assert.True(Shown(about, "ActivateButton"));
        Assert.False(Shown(about, "RemoveLicenseButton"));

        // A later run, from the About window's Activate License button
        Press(about, "Activate License");
        var later = Gate(about);
        // The trial began moments earlier, so all seven days remain.
        Assert.Equal("Continue Trial (7 days left)", later.FindControl<Button>("ContinueTrialButton")!.Content);
        // A gate opened from the About button does not quit when crossed out, unlike the startup
        // gate in the expired-trial test.
        Press(later, "✕");
        Dispatcher.UIThread.RunJobs();
        Assert.False(Lifetime.ShutDown);
    }

    [AvaloniaFact]
    public void ExpiredTrial_GateHasOnlyTheExpiredText_AndItsCrossQuits()
    {
        // Trial start eight days back, stored as Base64 of the UTF-8 tick count, the encoding the
        // service writes; 8 exceeds the seven-day trial, so the gate opens expired.
        File.WriteAllText(TrialPath, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(DateTime.Now.AddDays(-8).Ticks.ToString())));
        var gate = Gate(Start());

        Assert.False(Shown(gate, "ContinueTrialButton"));
        Assert.Contains(gate.FindControl<StackPanel>("TrialButtonContainer")!.Children,
            c => c is TextBlock { Text: "Trial expired - Purchase a license to continue" });

        Press(gate, "✕");
        Dispatcher.UIThread.RunJobs();
        Assert.True(Lifetime.ShutDown);
    }

    [AvaloniaFact]
    public void Activation_RefusesEmptyAndInvalidKeys_AndSavesAnAcceptedOne()
    {
        var about = Start();
        var gate = Gate(about);
        var input = gate.FindControl<TextBox>("LicenseInput")!;
        var error = gate.FindControl<TextBlock>("ErrorText")!;

        Press(gate, "Activate License");
        Assert.Equal("Please enter a license key", error.Text);

        // One key lacks the SPOKEN- prefix and one has it with a single character after; both must
        // leave no licence file.
        foreach (var refused in new[] { "ABCDEFGHIJKL", "SPOKEN-1" })
        {
            input.Text = refused;
            Press(gate, "Activate License");
            Assert.Equal("Invalid license key. Please try again.", error.Text);
            Assert.False(File.Exists(LicensePath));
        }

        var key = BuyerKey();
        input.Text = "";
        input.Focus();
        gate.KeyTextInput(key);
        Press(gate, "Activate License");
        Dispatcher.UIThread.RunJobs();

        Assert.Equal(key, File.ReadAllText(LicensePath));
        Assert.False(gate.IsVisible);
        Assert.Equal("Active License", Status(about));
        Assert.True(Shown(about, "RemoveLicenseButton"));
        Assert.False(Shown(about, "ActivateButton"));
        Assert.False(LicenseService.Instance.IsTrialActive(out _));
    }

    [AvaloniaFact]
    public void RemoveLicense_CancelKeepsIt_RemoveDeletesItAndQuits()
    {
        // Registering before startup means no gate opens, which the empty OwnedWindows check
        // confirms.
        LicenseService.Instance.Register(BuyerKey());
        var about = Start();
        Assert.Empty(about.OwnedWindows);
        Assert.Equal("Active License", Status(about));

        Press(about, "Remove License");
        // Cancel in the confirmation keeps the file and the app running.
        Press(about.OwnedWindows.Single(), "Cancel");
        Dispatcher.UIThread.RunJobs();
        Assert.True(File.Exists(LicensePath));
        Assert.False(Lifetime.ShutDown);

        Press(about, "Remove License");
        Press(about.OwnedWindows.Single(), "Remove");
        Dispatcher.UIThread.RunJobs();
        Assert.False(File.Exists(LicensePath));
        Assert.True(Lifetime.ShutDown);
    }

    [AvaloniaFact]
    public void Trial_FirstCallGivesSevenDays_PlainTicksAreRead_FutureStartIsReset()
    {
        Assert.True(LicenseService.Instance.IsTrialActive(out var days));
        Assert.Equal(7, days);
        Assert.True(File.Exists(TrialPath));

        // Plain tick text, not Base64, is also accepted: a start two days ago leaves 7 - 2 = 5
        // days.
        File.WriteAllText(TrialPath, DateTime.Now.AddDays(-2).Ticks.ToString());
        Assert.True(LicenseService.Instance.IsTrialActive(out days));
        Assert.Equal(5, days);

        // A start three days ahead is reset, giving 7 days again and a Base64 file whose date is
        // not after now.
        File.WriteAllText(TrialPath, DateTime.Now.AddDays(3).Ticks.ToString());
        Assert.True(LicenseService.Instance.IsTrialActive(out days));
        Assert.Equal(7, days);
        var saved = new DateTime(long.Parse(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(TrialPath)))));
        Assert.True(saved <= DateTime.Now);
    }

    [AvaloniaFact]
    public void MovedWindows_SaveTheirPositions_AndTheNextWindowRestoresThem()
    {
        var about = new HelpWindow();
        about.Show();
        about.Position = new PixelPoint(120, 80);
        var license = new LicenseWindow();
        license.Show();
        license.Position = new PixelPoint(200, 150);

        // Each move is written to settings.json at once, and a new window of that kind starts at
        // the saved point.
        var json = File.ReadAllText(Path.Combine(SpokenFolder, "settings.json"));
        Assert.Contains("\"HelpWindowLeft\": 120", json);
        Assert.Contains("\"HelpWindowTop\": 80", json);
        Assert.Contains("\"LicenseWindowLeft\": 200", json);
        Assert.Contains("\"LicenseWindowTop\": 150", json);
        Assert.Equal(new PixelPoint(120, 80), new HelpWindow().Position);
        Assert.Equal(new PixelPoint(200, 150), new LicenseWindow().Position);
    }
}
