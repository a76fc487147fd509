/*
 * Keeps user preferences as one lazily loaded shared object, stored as indented JSON under the
 * per-user application data folder. The first read of Instance calls Load, which falls back to the
 * property initializer defaults when the file is missing, unreadable or holds JSON null. Later
 * reads return that same object. Save writes the object's public properties back to disk and then
 * raises the static SettingsChanged event so listeners can re-read Instance.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Spoken.Avalonia;

public class AppSettings
{
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Spoken", "settings.json");

    private static AppSettings? _instance;
    /// <summary>
    /// Created on first access only; later accesses return the same object, so property edits are
    /// visible to every reader even before Save is called.
    /// </summary>
    public static AppSettings Instance => _instance ??= Load();

    public bool AutoTypeOnSilence { get; set; } = true;
    public bool CopyToClipboard { get; set; } = false;
    public bool AutoPunctuation { get; set; } = true;
    public bool IsHistoryExpanded { get; set; } = false;
    public double SilenceThreshold { get; set; } = 0.01;
    public int SilenceTimeoutMs { get; set; } = 1000;
    public string ModelType { get; set; } = "Base";

    public string InputDeviceId { get; set; } = "";
    public bool ShowFocusedApp { get; set; } = true;

    // Compact Window Position
    public double? CompactWindowLeft { get; set; }
    public double? CompactWindowTop { get; set; }

    // Settings Window Position
    public double? SettingsWindowLeft { get; set; }
    public double? SettingsWindowTop { get; set; }
    
    // Help Window Position
    public double? HelpWindowLeft { get; set; }
    public double? HelpWindowTop { get; set; }
    
    // License Window Position
    public double? LicenseWindowLeft { get; set; }
    public double? LicenseWindowTop { get; set; }

    /// <summary>
    /// Static, so handlers attach to the type and fire when Save succeeds on any instance.
    /// </summary>
    public static event EventHandler? SettingsChanged;

    public void Save()
    {
        try
        {
            var directory = Path.GetDirectoryName(SettingsPath);
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            
            // Static members such as Instance and SettingsChanged are not serialized.
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(SettingsPath, json);
            
            // Raised only after the write succeeds; any failure skips the event and is only
            // printed to the console.
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to save settings: {ex.Message}");
        }
    }

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                var json = File.ReadAllText(SettingsPath);
                // Properties absent from the file keep their initializer values, and JSON null is
                // replaced by a fresh default object.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Failed to load settings: {ex.Message}");
        }
        return new AppSettings();
    }
}
