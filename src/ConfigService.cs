using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace CloudMonitor;

/// <summary>
/// Keeps the settings as JSON in the user's ApplicationData folder, under CloudMonitor.
/// </summary>
public static class ConfigService
{
    private static string ConfigPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "CloudMonitor",
        "config.json"
    );

    /// <summary>
    /// A missing or unreadable file gives the defaults, so the player then asks for a code.
    /// </summary>
    public static AppConfig Load()
    {
        try
        {
            return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(ConfigPath))
                ?? new AppConfig();
        }
        catch (Exception)
        {
            return new AppConfig();
        }
    }

    public static void Save(AppConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(config, Formatting.Indented));
    }

    public static string BuildStartUrl(string code)
    {
        return Load().ServerUrl + "/player/" + Uri.EscapeDataString(code);
    }

    /// <summary>
    /// From a pasted player URL only the last path segment, the code, is kept.
    /// </summary>
    public static string CleanMonitorCode(string text)
    {
        string code = (text ?? "").Trim();

        if (Uri.TryCreate(code, UriKind.Absolute, out Uri uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            code = Uri.UnescapeDataString(uri.AbsolutePath.TrimEnd('/').Split('/').Last());
        }

        return code;
    }
}
