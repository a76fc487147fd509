/*
 * Keeps a case-insensitive table of misheard phrases and their replacements, seeded with defaults
 * and merged with a JSON file in the user's Spoken application data folder. The static constructor
 * loads that file once and writes the defaults out if it is missing. GetCompiledCorrections turns
 * the table into whole-word regexes and caches the list until LoadUserCorrections clears it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.IO;

namespace Spoken.Avalonia;

public static class WordCorrectionService
{
    /// <summary>
    /// OrdinalIgnoreCase keys mean a user entry that differs only in case, such as "Rider",
    /// replaces the default rather than adding a second rule.
    /// </summary>
    private static Dictionary<string, string> _corrections = new(StringComparer.OrdinalIgnoreCase)
    {
        { "clapport", "clipboard" },
        { "foster", "faster" },
        { "weezy week", "WYSIWYG" },
        { "weezy wig", "WYSIWYG" },
        { "dot net", ".NET" },
        { "c sharp", "C#" },
        { "visual studio", "Visual Studio" },
        { "rider", "Rider" },
        { "chat gpt", "ChatGPT" },
        { "gp t", "GPT" },
        { "g p t", "GPT" },
        { "kai shift", "KShift" }
    };

    private static readonly string ConfigPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Spoken", "word_replacements.json");
    
    // Cache for compiled regexes to improve performance
    private static List<(Regex Pattern, string Replacement)>? _compiledCorrections = null;

    static WordCorrectionService()
    {
        LoadUserCorrections();
    }

    public static void LoadUserCorrections()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var json = File.ReadAllText(ConfigPath);
                var loaded = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
                
                if (loaded != null)
                {
                    // Add/Override defaults with loaded values
                    foreach (var kvp in loaded)
                    {
                        // Indexer assignment lets file entries override defaults, while defaults
                        // absent from the file keep their values.
                        _corrections[kvp.Key] = kvp.Value;
                    }
                }
            }
            else
            {
                // Ensure file exists with current defaults
                SaveCorrections(); 
            }
        }
        catch (Exception ex)
        {
            // On a read or parse failure, the defaults stay in effect, along with any entries
            // merged before the error.
            Console.WriteLine($"Error loading word corrections: {ex.Message}");
        }
        
        // Invalidate cache so it gets rebuilt next time corrections are queried
        _compiledCorrections = null;
    }

    public static void SaveCorrections()
    {
        try 
        {
            var directory = Path.GetDirectoryName(ConfigPath);
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var options = new JsonSerializerOptions { WriteIndented = true };
            var json = JsonSerializer.Serialize(_corrections, options);
            File.WriteAllText(ConfigPath, json);
        }
        catch (Exception ex)
        {
             Console.WriteLine($"Error saving word corrections: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns the live table rather than a copy, so changes made through it reach the regex list
    /// only after LoadUserCorrections resets the cache.
    /// </summary>
    public static Dictionary<string, string> GetCorrections()
    {
        return _corrections;
    }
    
    public static List<(Regex Pattern, string Replacement)> GetCompiledCorrections()
    {
        if (_compiledCorrections != null) return _compiledCorrections;
        
        _compiledCorrections = new List<(Regex, string)>(_corrections.Count);
        
        foreach (var correction in _corrections)
        {
            // The escaped key sits between word boundaries, so "c sharp" matches "C Sharp" in "use
            // C Sharp now" but not inside longer words; the (?i) flag repeats the table's
            // case-insensitivity.
            var pattern = new Regex(@"(?i)\b" + Regex.Escape(correction.Key) + @"\b", RegexOptions.Compiled);
            _compiledCorrections.Add((pattern, correction.Value));
        }
        
        return _compiledCorrections;
    }
}
