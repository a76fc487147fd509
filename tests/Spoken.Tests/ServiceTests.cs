/*
 * Checks the app's file-backed services against the temporary Spoken folder: settings saved as
 * JSON with a change event, history round-tripping, word corrections built from built-in and user
 * entries into regex replacements, and model lookup by file name. Tests write the files each
 * service reads, then inspect the files on disk or the returned values.
 */
using System.Text.Json;
using Spoken.Avalonia;
using Whisper.net.Ggml;
using static Spoken.Tests.TestApp;

namespace Spoken.Tests;

public class ServiceTests
{
    private static string ModelsFolder => Path.Combine(SpokenFolder, "models");
    private static string CorrectionsPath => Path.Combine(SpokenFolder, "word_replacements.json");

    /// <summary>
    /// Runs the text through every compiled correction in order, each regex replacement's output
    /// feeding the next.
    /// </summary>
    private static string Correct(string text) =>
        WordCorrectionService.GetCompiledCorrections().Aggregate(text, (t, c) => c.Pattern.Replace(t, c.Replacement));

    [Fact]
    public void Settings_SaveWritesJson_AndRaisesSettingsChanged()
    {
        var raised = false;
        EventHandler handler = (_, _) => raised = true;
        AppSettings.SettingsChanged += handler;
        AppSettings.Instance.SilenceTimeoutMs = 2500;
        AppSettings.Instance.ModelType = "Small";
        AppSettings.Instance.Save();
        // Unsubscribing keeps this handler off later saves, since the event is static.
        AppSettings.SettingsChanged -= handler;

        var saved = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(Path.Combine(SpokenFolder, "settings.json")))!;
        Assert.Equal(2500, saved.SilenceTimeoutMs);
        Assert.Equal("Small", saved.ModelType);
        Assert.True(raised);
    }

    [Fact]
    public void History_SavedItemsLoadBack_AndABrokenFileLoadsEmpty()
    {
        // A fixed time lets the formatted time be checked exactly, as 21:05.
        var time = new DateTime(2026, 3, 4, 21, 5, 0);
        HistoryService.Save([new TranscriptionItem { Text = "hello world", Timestamp = time }]);

        var item = Assert.Single(HistoryService.Load());
        Assert.Equal("hello world", item.Text);
        Assert.Equal(time, item.Timestamp);
        Assert.Equal("21:05", item.FormattedTime);

        // Unreadable JSON must load as an empty list rather than throw.
        File.WriteAllText(Path.Combine(SpokenFolder, "history.json"), "{ not json");
        Assert.Empty(HistoryService.Load());
    }

    [Fact]
    public void Corrections_BuiltInsAreWrittenWhenAbsent_AndMatchWholeWordsIgnoringCase()
    {
        Directory.CreateDirectory(SpokenFolder);
        // With the file deleted, loading writes the built-in corrections to disk.
        File.Delete(CorrectionsPath);
        WordCorrectionService.LoadUserCorrections();

        var saved = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(CorrectionsPath))!;
        Assert.Equal(".NET", saved["dot net"]);
        // Case is ignored (Dot Net, c sharp, rider), but whole-word matching leaves riders
        // untouched.
        Assert.Equal("I use .NET and C# in Rider, not riders", Correct("I use Dot Net and c sharp in rider, not riders"));
    }

    [Fact]
    public void Corrections_UserFileAddsAndOverridesEntries_AndRebuildsThePatterns()
    {
        // Before the user file is written, the built-in entry gives KShift; the user file then
        // overrides it and adds a new phrase.
        Assert.Equal("KShift", Correct("kai shift"));
        File.WriteAllText(CorrectionsPath, """{ "kai shift": "K-Shift", "spoke in": "Spoken" }""");
        WordCorrectionService.LoadUserCorrections();

        Assert.Equal("K-Shift opens Spoken", Correct("kai shift opens spoke in"));
    }

    [Fact]
    public void FindExistingModel_IsNullWithoutModels_AndFindsAGgmlFile()
    {
        // With no models folder, lookup returns null.
        if (Directory.Exists(ModelsFolder)) Directory.Delete(ModelsFolder, true);
        Assert.Null(WhisperModelHelper.FindExistingModel());

        Directory.CreateDirectory(ModelsFolder);
        var model = Path.Combine(ModelsFolder, "ggml-small.bin");
        File.WriteAllText(model, "model");
        Assert.Equal(model, WhisperModelHelper.FindExistingModel());
    }

    [Fact]
    public async Task DownloadModel_MapsEachTypeToItsFile_AndReturnsAFileAlreadyThere()
    {
        Directory.CreateDirectory(ModelsFolder);
        foreach (var (type, file) in new[] { (GgmlType.Tiny, "ggml-tiny.bin"), (GgmlType.Base, "ggml-base.bin"),
                     (GgmlType.Small, "ggml-small.bin"), (GgmlType.Medium, "ggml-medium.bin"), (GgmlType.LargeV3, "ggml-base.bin") })
        {
            var model = Path.Combine(ModelsFolder, file);
            File.WriteAllText(model, "model");
            // The file already exists, so its path comes back, and the content check shows it was
            // left as written.
            Assert.Equal(model, await WhisperModelHelper.DownloadModelAsync(type));
            Assert.Equal("model", File.ReadAllText(model));
        }
    }
}
