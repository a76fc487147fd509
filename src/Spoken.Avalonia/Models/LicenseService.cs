/*
 * Decides whether the app is licensed, in a seven-day trial, or neither, using two files in the
 * per-user application data folder. A license counts when its stored key passes ValidateKey's
 * format check. Register saves a key only after the same check, and RemoveLicense deletes the
 * saved key. IsTrialActive first defers to IsLicensed, then reads or creates the trial start
 * timestamp and counts the days left from it. Instance and directly constructed objects use the
 * same paths.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Spoken.Avalonia;

public class LicenseService
{
    private static LicenseService? _instance;
    public static LicenseService Instance => _instance ??= new LicenseService();
    
    private readonly string _licensePath;
    private readonly string _trialPath;
    
    public LicenseService()
    {
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        _licensePath = Path.Combine(folder, "Spoken", "license.key");
        _trialPath = Path.Combine(folder, "Spoken", ".trial_info");
    }
    
    public bool IsLicensed()
    {
        if (!File.Exists(_licensePath)) return false;
        
        try
        {
            // Trimmed before validation, so a trailing newline in the file does not affect the
            // prefix or length test.
            var key = File.ReadAllText(_licensePath).Trim();
            return ValidateKey(key);
        }
        catch { return false; }
    }
    
    public bool IsTrialActive(out int daysRemaining)
    {
        daysRemaining = 0;
        // Licensed users get false with zero days, so callers must check IsLicensed themselves to
        // tell licensed apart from expired.
        if (IsLicensed()) return false;
        
        try
        {
            DateTime startTime;
            
            if (File.Exists(_trialPath))
            {
                var content = File.ReadAllText(_trialPath);
                // The start time is accepted either as a raw tick count or as Base64 of the tick
                // count's UTF-8 text, which is the form SaveTrialFile writes.
                if (long.TryParse(content, out var ticks))
                {
                    startTime = new DateTime(ticks);
                }
                else
                {
                    // Try decoding Base64
                    try 
                    {
                        var bytes = Convert.FromBase64String(content);
                        var decodedStr = System.Text.Encoding.UTF8.GetString(bytes);
                        if (long.TryParse(decodedStr, out var legacyTicks))
                        {
                            startTime = new DateTime(legacyTicks);
                        }
                        else
                        {
                            // Content that decodes but is not a number restarts the trial from now
                            // and rewrites the file.
                            startTime = DateTime.Now;
                            SaveTrialFile(startTime);
                        }
                    }
                    catch
                    {
                        startTime = DateTime.Now;
                        SaveTrialFile(startTime);
                    }
                }
            }
            else
            {
                startTime = DateTime.Now;
                var directory = Path.GetDirectoryName(_trialPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
                SaveTrialFile(startTime);
            }
            
            var elapsed = DateTime.Now - startTime;
            
            // Anti-rollback: if system time is before start time, reset timer
            if (startTime > DateTime.Now)
            {
                startTime = DateTime.Now;
                SaveTrialFile(startTime);
                elapsed = TimeSpan.Zero;
            }

            var remaining = TimeSpan.FromDays(7) - elapsed;
            
            if (remaining.TotalSeconds > 0)
            {
                // Partial days round up: 6.2 days left reports 7, and one second left reports 1.
                daysRemaining = (int)Math.Ceiling(remaining.TotalDays);
                return true;
            }
            
            return false;
        }
        catch { return false; }
    }

    private void SaveTrialFile(DateTime date)
    {
         // Ticks are written as decimal text and then Base64-encoded; the write replaces the whole
         // file and assumes the folder already exists.
         var bytes = Encoding.UTF8.GetBytes(date.Ticks.ToString());
         var encoded = Convert.ToBase64String(bytes);
         File.WriteAllText(_trialPath, encoded);
    }
    
    public bool Register(string key)
    {
        if (ValidateKey(key)) 
        {
            try
            {
                var folder = Path.GetDirectoryName(_licensePath);
                if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }
                // The key is stored exactly as given; IsLicensed trims it when reading.
                File.WriteAllText(_licensePath, key);
                return true;
            }
            
            catch (Exception ex)
            {
                System.Console.WriteLine($"Failed to save license: {ex.Message}");
                return false;
            }
        }
        return false;
    }

    
    public void RemoveLicense()
    {
        try
        {
            if (File.Exists(_licensePath))
            {
                File.Delete(_licensePath);
            }
        }
        catch { }
    }
    
    public bool HasLicenseFile()
    {
        return File.Exists(_licensePath);
    }
    
    /// <summary>
    /// Only a format test: the trimmed key must start with "SPOKEN-" in any case, and the untrimmed
    /// key must be at least 10 characters. For example, "spoken-abc" passes at exactly 10
    /// characters, while "SPOKEN-AB" fails at 9.
    /// </summary>
    private bool ValidateKey(string key)
    {
        return !string.IsNullOrWhiteSpace(key) && 
               key.Trim().StartsWith("SPOKEN-", StringComparison.OrdinalIgnoreCase) && 
               key.Length >= 10;
    }
    
    /// <summary>
    /// Checks only that the file is present; its content is not read or validated.
    /// </summary>
    public bool TrialFileExists => File.Exists(_trialPath);
}
