/*
 * Finds or fetches Whisper GGML model files kept in a Spoken/models folder under the user's
 * application data directory. DownloadModelAsync maps a model type to a file name and reuses that
 * file if it is present; otherwise it downloads the model and saves it. FindExistingModel only
 * searches the same folder and never downloads.
 */
using Whisper.net.Ggml;
using System.IO;

namespace Spoken.Avalonia;

public static class WhisperModelHelper
{
    public static async Task<string> DownloadModelAsync(GgmlType modelType, Action<string>? onStatus = null)
    {
        // Download to user's AppData folder outside the app bundle
        var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var modelsFolder = Path.Combine(appDataFolder, "Spoken", "models");
        Directory.CreateDirectory(modelsFolder);
        
        Console.WriteLine($"Models directory: {modelsFolder}");
        
        // Types other than the four listed fall back to the base file name; for example, Tiny
        // gives models/ggml-tiny.bin.
        var modelName = modelType switch
        {
            GgmlType.Tiny => "ggml-tiny.bin",
            GgmlType.Base => "ggml-base.bin",
            GgmlType.Small => "ggml-small.bin",
            GgmlType.Medium => "ggml-medium.bin",
            _ => "ggml-base.bin"
        };
        
        var modelPath = Path.Combine(modelsFolder, modelName);
        
        // Only existence is checked, so any file at this path is reused as it is and onStatus is
        // never called.
        if (File.Exists(modelPath))
        {
            Console.WriteLine($"Model already exists: {modelPath}");
            return modelPath;
        }
        
        Console.WriteLine($"Downloading {modelType} model from Hugging Face...");
        Console.WriteLine($"This may take a few minutes...");
        onStatus?.Invoke($"Downloading {modelType} model...");
        
        using var modelStream = await WhisperGgmlDownloader.Default.GetGgmlModelAsync(modelType);
        
        Console.WriteLine($"Download complete, saving to disk...");
        // Write beside the model first, so a cut-off copy never stands at modelPath
        var partPath = modelPath + ".part";
        using (var fileStream = File.Create(partPath))
            await modelStream.CopyToAsync(fileStream);
        // Overwrite is true, so a file already at modelPath cannot make the rename fail.
        File.Move(partPath, modelPath, true);
        
        Console.WriteLine($"✓ Model saved: {modelPath}");
        return modelPath;
    }
    
    public static string? FindExistingModel()
    {
        var appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var modelsFolder = Path.Combine(appDataFolder, "Spoken", "models");
        
        if (!Directory.Exists(modelsFolder))
            return null;
        
        var modelFiles = Directory.GetFiles(modelsFolder, "ggml-*.bin");
        if (modelFiles.Length == 0)
            return null;
        
        // Returns whichever match GetFiles lists first, and that order is not guaranteed, so with
        // several models present the choice is not fixed.
        return modelFiles[0];
    }
}
