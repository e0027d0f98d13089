/*
 * Holds the process-wide constants and paths, all computed once by static initializers. The data
 * directory is chosen first, then the config, shortcut and icon paths are built inside it. A hash
 * of the program directory names the single-instance mutex and the two signal events, so copies in
 * different directories do not clash. It also holds the lazily loaded configuration, the
 * %app_path% expansion, URL launching, and lookup and release of the WScript.Shell object that
 * other code uses.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RetroStart;

internal static class App
{
    public const string Name = "RetroStart";

    public const string WebsiteUrl = "https://pelberix.works/rs";

    public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "";
    public static readonly string BaseDirectory = AppContext.BaseDirectory;
    /// <summary>
    /// Static fields initialize in textual order, and ResolveDataDirectory reads BaseDirectory, so
    /// this field must stay below it; the same holds for InstanceKey, which reads AppPath, and for
    /// the names that read InstanceKey.
    /// </summary>
    public static readonly string DataDirectory = ResolveDataDirectory();
    public static readonly string ShortcutsPath = Path.Combine(DataDirectory, "Shortcuts.xml");
    public static readonly string ConfigPath = Path.Combine(DataDirectory, "Config.xml");
    public static readonly string RootIconPath = Path.Combine(DataDirectory, "RootIcon.ico");
    /// <summary>
    /// Trailing separators are trimmed so that "%app_path%\x.exe" expands to a single separator,
    /// for example "C:\Tools\RetroStart\" becomes "C:\Tools\RetroStart".
    /// </summary>
    public static readonly string AppPath = BaseDirectory.TrimEnd('\\', '/');

    /* Per-installation key so every installed copy runs as an independent
     * single instance. */
    private static readonly string InstanceKey = CreateInstanceKey();

    /// <summary>
    /// Every process started from the same directory computes the same key, so they all find the
    /// same mutex and events.
    /// </summary>
    public static readonly string MutexName = $"{Name}_SingleInstance_Mutex_{InstanceKey}";
    public static readonly string ShowMenuEventName = $"{Name}_ShowMenu_Event_{InstanceKey}";
    public static readonly string ShowConfigEventName = $"{Name}_ShowConfig_Event_{InstanceKey}";

    /// <summary>
    /// ConfigForm's close handler in BackgroundContext reads this flag and ends the process when it
    /// is true.
    /// </summary>
    public static bool CloseProcessRequested;

    /* A deployed copy that already has its XML files next to itself keeps
     * using them. Otherwise fall back to a writable per user directory,
     * seeded from the default files shipped with the program. */
    private static string ResolveDataDirectory()
    {
        try
        {
            // Either file alone is enough to keep the data in the program directory.
            if (File.Exists(Path.Combine(BaseDirectory, "Config.xml"))
                || File.Exists(Path.Combine(BaseDirectory, "Shortcuts.xml")))
            {
                return BaseDirectory;
            }

            var userData = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "pelberix.works",
                Name);
            Directory.CreateDirectory(userData);

            var config = Path.Combine(userData, "Config.xml");
            if (!File.Exists(config))
            {
                var defaults = Path.Combine(BaseDirectory, "Default.Config.xml");
                // A file is copied only when it is missing, so the user's edits are never
                // overwritten. If no default file ships, the file stays absent and the loaders use
                // their built-in defaults.
                if (File.Exists(defaults)) File.Copy(defaults, config);
            }

            var shortcuts = Path.Combine(userData, "Shortcuts.xml");
            if (!File.Exists(shortcuts))
            {
                var defaults = Path.Combine(BaseDirectory, "Default.Shortcuts.xml");
                if (File.Exists(defaults)) File.Copy(defaults, shortcuts);
            }

            return userData;
        }
        catch
        {
            // Any failure, such as an unwritable profile folder, makes the program use its own
            // directory.
            return BaseDirectory;
        }
    }

    private static string CreateInstanceKey()
    {
        /* Paths are case-insensitive, so two differently cased spellings of
         * the same directory must collide. */
        var lower = AppPath.ToLowerInvariant();
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(lower));
        var builder = new StringBuilder(16);
        // The first 8 hash bytes become 16 lowercase hex characters; for example, byte 0x0A is
        // written as "0a".
        for (var i = 0; i < 8; i++) builder.Append(hash[i].ToString("x2"));
        return builder.ToString();
    }

    /// <summary>
    /// The configuration loads on first access and stays cached until ReloadConfig replaces it.
    /// </summary>
    public static AppConfig Config => _config ?? (_config = AppConfig.Load());

    private static AppConfig? _config;

    public static void ReloadConfig()
    {
        _config = AppConfig.Load();
    }

    public static string ExpandAppPath(string value)
    {
        if (string.IsNullOrEmpty(value)) return value;

        // The match ignores case, so "%APP_PATH%" is replaced too.
        var index = value.IndexOf("%app_path%", StringComparison.OrdinalIgnoreCase);
        if (index < 0) return value;

        var builder = new StringBuilder(value.Length + AppPath.Length);
        var start = 0;
        // Each pass copies the text before a match and then AppPath. For example,
        // "%app_path%\a;%app_path%\b" becomes "<AppPath>\a;<AppPath>\b".
        while (index >= 0)
        {
            builder.Append(value, start, index - start);
            builder.Append(AppPath);
            start = index + "%app_path%".Length;
            index = value.IndexOf("%app_path%", start, StringComparison.OrdinalIgnoreCase);
        }

        builder.Append(value, start, value.Length - start);
        return builder.ToString();
    }

    public static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell open the URL with its default handler. Failures are
            // ignored.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The Windows Script Host shell type; a runtime without COM activation gets the stand-in
    /// assembly beside the program instead, or null when there is none.
    /// </summary>
    public static Type? ShellType()
    {
        try
        {
            return Type.GetTypeFromProgID("WScript.Shell");
        }
        catch (NotImplementedException)
        {
            // GetTypeFromProgID throws NotImplementedException where COM activation is
            // unavailable. In that case the type is looked up by assembly-qualified name instead.
            return Type.GetType("WScript.Shell, WScript.Shell");
        }
    }

    public static void ReleaseShellObject(object shellObject)
    {
        // Only a real COM object is released; a managed object from the fallback type is left to
        // the garbage collector.
        if (Marshal.IsComObject(shellObject)) Marshal.ReleaseComObject(shellObject);
    }

    public const string UiFontName = "Segoe UI";
    public const int MaxVisibleRows = 15;
    public const int MinWindowWidth = 160;
    public const int MinSeparatorHeight = 7;
}
