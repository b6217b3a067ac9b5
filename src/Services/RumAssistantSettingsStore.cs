/*
 * Persists RumApiOptions as indented JSON in a per-user application data folder. Load never
 * throws: a missing, unreadable or malformed file, or one holding JSON null, yields default
 * options.
 */
using Newtonsoft.Json;
using BeldeVel.Models;

namespace BeldeVel.Services;

public class RumAssistantSettingsStore
{
    private readonly string _settingsPath;

    /// <summary>
    /// The folder is created here, so Save can write without checking that it exists.
    /// </summary>
    public RumAssistantSettingsStore()
    {
        var basePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BeldeVel",
            "Assistant");

        Directory.CreateDirectory(basePath);
        _settingsPath = Path.Combine(basePath, "rum.api.settings.json");
    }

    public RumApiOptions Load()
    {
        try
        {
            if (!File.Exists(_settingsPath))
            {
                return new RumApiOptions();
            }

            var json = File.ReadAllText(_settingsPath);
            return JsonConvert.DeserializeObject<RumApiOptions>(json) ?? new RumApiOptions();
        }
        catch
        {
            return new RumApiOptions();
        }
    }

    public void Save(RumApiOptions options)
    {
        if (options == null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        var json = JsonConvert.SerializeObject(options, Formatting.Indented);
        // Overwrites the whole file, and I/O errors propagate to the caller.
        File.WriteAllText(_settingsPath, json);
    }
}
