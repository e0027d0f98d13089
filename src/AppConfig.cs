/*
 * Reads the display settings from Config.xml into an immutable record on each call to Load. Each
 * setting starts at its default and is replaced only when its element parses and passes its check.
 */
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace RetroStart;

public sealed record AppConfig(float TextSize, int LineSize, int IconSize, bool DarkTheme)
{
    public static AppConfig Load()
    {
        var textSize = 11f;
        var lineSize = 40;
        var iconSize = 24;
        var darkTheme = false;

        try
        {
            if (File.Exists(App.ConfigPath))
            {
                var root = XDocument.Load(App.ConfigPath).Root;
                if (root != null)
                {
                    // The invariant culture makes "11.5" parse the same under any locale. Zero and
                    // negative sizes keep the default.
                    if (float.TryParse(
                            (string?)root.Element("TextSize"),
                            NumberStyles.Float,
                            CultureInfo.InvariantCulture,
                            out var t) && t > 0) textSize = t;

                    if (int.TryParse((string?)root.Element("LineSize"), out var l) && l > 0)
                        lineSize = l;

                    if (int.TryParse((string?)root.Element("IconSize"), out var i) && i > 0)
                        iconSize = i;

                    // bool.TryParse accepts "true" or "false" in any letter case; any other text
                    // keeps the light theme.
                    if (bool.TryParse((string?)root.Element("DarkTheme"), out var d))
                        darkTheme = d;
                }
            }
        }
        catch
        {
        }

        // If the XML is malformed, XDocument.Load throws before any value is assigned, so every
        // setting keeps its default.
        return new AppConfig(textSize, lineSize, iconSize, darkTheme);
    }
}
