/*
 * SettingsStore round-trips MailSettings as JSON at the path AppPaths builds, so what Save writes
 * is what Load reads. Any failure in Load yields default settings rather than an exception.
 */
using System;
using System.IO;

namespace MailSync;

public class MailSettings
{
    public string AccountName { get; set; } = "";
}

public static class AppPaths
{
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MailSearchTool");
    public static string SettingsPath => Path.Combine(DataDir, "settings.json");
}

public static class SettingsStore
{
    public static MailSettings Load()
    {
        if (!File.Exists(AppPaths.SettingsPath)) return new MailSettings();
        try
        {
            // A file holding only the JSON literal null deserializes to null, hence the fallback.
            return System.Text.Json.JsonSerializer.Deserialize<MailSettings>(File.ReadAllText(AppPaths.SettingsPath)) ?? new MailSettings();
        }
        catch
        {
            return new MailSettings();
        }
    }

    public static void Save(MailSettings settings)
    {
        // Without the folder, the write below would throw on the first save.
        Directory.CreateDirectory(AppPaths.DataDir);
        File.WriteAllText(AppPaths.SettingsPath, System.Text.Json.JsonSerializer.Serialize(settings, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
    }
}

public enum SyncMode { Incremental, Recent, Full }
