/*
 * Builds the program's icon from the "Image" attribute on the root element of Shortcuts.xml.
 * Windows get a 64-pixel icon that is cached by path and write time. For the taskbar, the image is
 * written as a 256-pixel .ico file at RootIconPath, and that file becomes the IconLocation of the
 * pinned .lnk files that launch this executable. When there is no usable image, the pins revert to
 * the executable's icon and the .ico file is deleted. Explorer is notified only when some shortcut
 * actually changed.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;

namespace RetroStart;

internal static class AppIcon
{
    public static string IcoPath => App.RootIconPath;

    /// <summary>
    /// These three fields form one cache entry; the icon is rebuilt only when the expanded path or
    /// its last write time differs.
    /// </summary>
    private static Icon? _custom;
    private static string _customPath = "";
    private static DateTime _customStamp;

    public static void Apply(Form form)
    {
        var custom = GetCustom(RootImagePath());
        if (custom != null)
        {
            form.Icon = custom;
            return;
        }

        try
        {
            // Without a custom image, the form takes the icon embedded in the executable. If that
            // fails, the form keeps its current icon.
            form.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        }
        catch
        {
        }
    }

    public static string RootImagePath()
    {
        try
        {
            if (!File.Exists(App.ShortcutsPath)) return "";
            // A missing attribute or a missing file yields "", which callers treat as having no
            // custom image.
            return App.ExpandAppPath((string?)XDocument.Load(App.ShortcutsPath).Root?.Attribute("Image") ?? "");
        }
        catch
        {
            return "";
        }
    }

    private static Icon? GetCustom(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath)) return null;

        try
        {
            var expanded = Environment.ExpandEnvironmentVariables(imagePath);
            if (!File.Exists(expanded)) return null;

            var stamp = File.GetLastWriteTimeUtc(expanded);
            // The same file with an unchanged write time returns the cached icon without loading
            // the image again.
            if (_custom != null && _customPath == expanded && _customStamp == stamp) return _custom;

            using var source = ShellIcons.LoadImageFile(imagePath);
            if (source == null) return null;

            using var bitmap = RenderSquare(source, 64);
            if (ToIcon(bitmap) is not { } icon) return null;
            // The previous icon is disposed only after a new one has been built successfully.
            _custom?.Dispose();
            _custom = icon;
            _customPath = expanded;
            _customStamp = stamp;

            return _custom;
        }
        catch
        {
            return null;
        }
    }

    /* Square canvas; the image keeps its aspect ratio on a transparent
     * background. */
    private static Bitmap RenderSquare(Image source, int size)
    {
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bitmap);
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        g.DrawImage(source, Theme.FitRect(source.Size, new Rectangle(0, 0, size, size)));
        return bitmap;
    }

    private static Icon? ToIcon(Bitmap bitmap)
    {
        // GetHicon creates an unmanaged handle that Icon.FromHandle does not own. The clone gives
        // the icon its own copy, so the handle can be destroyed in the finally block.
        var handle = bitmap.GetHicon();
        try
        {
            return (Icon)Icon.FromHandle(handle).Clone();
        }
        catch
        {
            return null;
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    /* The taskbar button shows the icon of its pinned shortcut, so the custom
     * root image is written to an .ico file and set as that shortcut's
     * IconLocation.
     *
     * No custom root image means no association: the pinned shortcut gets the
     * program's own icon back and the .ico file is removed. */
    public static void SyncTaskbar()
    {
        try
        {
            var imagePath = RootImagePath();
            var source = string.IsNullOrWhiteSpace(imagePath)
                ? ""
                : Environment.ExpandEnvironmentVariables(imagePath);

            if (source.Length == 0 || !File.Exists(source))
            {
                // Only pins whose IconLocation points at the .ico file are reset, to icon index 0
                // of the executable. Pins with any other icon are left alone.
                var removed = UpdatePinnedIcon(current =>
                    current.IndexOf(IcoPath, StringComparison.OrdinalIgnoreCase) >= 0
                        ? Application.ExecutablePath + ",0"
                        : null);
                try
                {
                    // The file is deleted after the pins stop referring to it.
                    if (File.Exists(IcoPath)) File.Delete(IcoPath);
                }
                catch
                {
                }

                if (removed) RefreshShellIcons();
                return;
            }

            // The .ico file is regenerated only when it is missing or older than the source image.
            if (!File.Exists(IcoPath) || File.GetLastWriteTimeUtc(source) > File.GetLastWriteTimeUtc(IcoPath))
            {
                using var image = ShellIcons.LoadImageFile(imagePath);
                if (image == null) return;
                WriteIco(image, IcoPath);
            }

            var desired = IcoPath + ",0";
            // The map returns null when the pin already shows the .ico file, so nothing is saved
            // and Explorer is not notified.
            if (UpdatePinnedIcon(current =>
                    string.Equals(current, desired, StringComparison.OrdinalIgnoreCase) ? null : desired))
            {
                RefreshShellIcons();
            }
        }
        catch
        {
        }
    }

    /* Single 256x256 PNG-in-ICO: highest quality for Explorer's pinned icon.
     * PNG keeps the alpha channel. */
    private static void WriteIco(Image source, string icoPath)
    {
        using var bitmap = RenderSquare(source, 256);
        using var png = new MemoryStream();
        bitmap.Save(png, ImageFormat.Png);
        var data = png.ToArray();

        using var file = new FileStream(icoPath, FileMode.Create, FileAccess.Write);
        using var writer = new BinaryWriter(file);
        // The ICO header is written as: reserved 0, type 1 for an icon, and an image count of 1.
        writer.Write((ushort)0);
        writer.Write((ushort)1);
        writer.Write((ushort)1);
        // Width and height bytes of 0 mean 256 pixels. They are followed by no palette and a
        // reserved byte.
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((byte)0);
        writer.Write((ushort)1);
        writer.Write((ushort)32);
        writer.Write(data.Length);
        // Each entry is followed by its 1 colour plane, 32 bits per pixel and the PNG length. The
        // data offset is 22, which is the 6-byte header plus one 16-byte entry.
        writer.Write(22);
        writer.Write(data);
    }

    /* The "User Pinned\TaskBar" entries are real .lnk files, so the shell
     * icon association can live in their IconLocation.
     * Only shortcuts that actually launch this deployment are touched. */
    private static bool UpdatePinnedIcon(Func<string, string?> map)
    {
        var taskbarDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft\\Internet Explorer\\Quick Launch\\User Pinned\\TaskBar");
        if (!Directory.Exists(taskbarDir)) return false;

        var shellType = App.ShellType();
        if (shellType == null) return false;

        var instance = Activator.CreateInstance(shellType);
        if (instance == null) return false;

        // dynamic dispatch works both on the COM shell object and on a managed type from
        // App.ShellType.
        dynamic shell = instance;
        var changed = false;
        try
        {
            var self = Application.ExecutablePath;
            foreach (var lnk in Directory.GetFiles(taskbarDir, "*.lnk"))
            {
                dynamic? shortcut = null;
                try
                {
                    shortcut = shell.CreateShortcut(lnk);
                    var target = (object?)shortcut == null ? null : shortcut.TargetPath as string;
                    // Shortcuts aimed at any other target, compared without case, are skipped.
                    if (!string.Equals(target, self, StringComparison.OrdinalIgnoreCase)) continue;

                    var current = shortcut!.IconLocation as string ?? "";
                    var value = map(current);
                    if (value == null) continue;

                    shortcut.IconLocation = value;
                    shortcut.Save();
                    changed = true;
                }
                catch
                {
                }
                finally
                {
                    if (shortcut != null) App.ReleaseShellObject(shortcut);
                }
            }
        }
        finally
        {
            App.ReleaseShellObject(shell);
        }

        return changed;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Auto, SetLastError = false)]
    private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr hIcon);

    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_FLUSH = 0x1000;

    private static void RefreshShellIcons()
    {
        try
        {
            // SHCNE_ASSOCCHANGED with SHCNF_FLUSH makes Explorer reload its icons before the call
            // returns.
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_FLUSH, IntPtr.Zero, IntPtr.Zero);
        }
        catch
        {
        }
    }
}
