/*
 * Persists the transcription history as a single JSON array file in the per-user application data
 * folder, beside the settings file. Save overwrites the whole file with the items it is given.
 * Load rebuilds an observable collection from the file. Both methods swallow every exception, so
 * callers never see I/O or JSON errors.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;

namespace Spoken.Avalonia;

public static class HistoryService
{
    private static readonly string HistoryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Spoken", "history.json");

    public static void Save(IEnumerable<TranscriptionItem> items)
    {
        try
        {
            var directory = Path.GetDirectoryName(HistoryPath);
            if (directory != null && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            var json = JsonSerializer.Serialize(items);
            File.WriteAllText(HistoryPath, json);
        }
        catch { }
    }

    public static ObservableCollection<TranscriptionItem> Load()
    {
        try
        {
            if (File.Exists(HistoryPath))
            {
                var json = File.ReadAllText(HistoryPath);
                var list = JsonSerializer.Deserialize<List<TranscriptionItem>>(json);
                // A missing file, unparsable JSON or a JSON null all end with an empty collection.
                if (list != null)
                {
                    return new ObservableCollection<TranscriptionItem>(list);
                }
            }
        }
        catch { }
        
        return new ObservableCollection<TranscriptionItem>();
    }
}
