using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace RetroStart
{
    // File / folder icons through SHGetFileInfo, with bare tool names
    // resolved the way the shell would launch them.
    static class ShellIcons
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SHFILEINFO
        {
            /// <summary>
            /// Field order and sizes must match the native structure, since SHGetFileInfo fills it
            /// in place and cbSizeFileInfo is taken from Marshal.SizeOf.
            /// </summary>
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        const uint SHGFI_ICON = 0x000000100;
        const uint SHGFI_LARGEICON = 0x000000000;
        const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
            ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        static extern bool PathFindOnPath([In, Out] System.Text.StringBuilder pszPath,
            string[] ppszOtherDirs);

        // Icon for a path/target; null when the shell can't resolve it (URLs, junk text).
        public static Icon GetFileIcon(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            try
            {
                // Environment variables are expanded before resolving, so a path like
                // %windir%\notepad.exe is checked as a real file.
                string target = ResolvePath(Environment.ExpandEnvironmentVariables(path));
                // First attempt asks the shell to read the actual file; flags 0 means no attribute
                // shortcut.
                Icon icon = Extract(target, 0);
                if (icon != null)
                    return icon;
                // Missing file -> still resolves by extension to its generic icon.
                return Extract(target, SHGFI_USEFILEATTRIBUTES);
            }
            catch { }
            // Any failure, including a marshalling or registry error, yields null rather than an
            // exception to the menu.
            return null;
        }

        // Stock folder icon for folder entries without a custom image.
        public static Icon GetFolderIcon()
        {
            try
            {
                SHFILEINFO info = new SHFILEINFO();
                uint flags = SHGFI_ICON | SHGFI_LARGEICON | SHGFI_USEFILEATTRIBUTES;
                // With SHGFI_USEFILEATTRIBUTES the name "folder" is never looked up on disk; only
                // the directory attribute decides the icon.
                IntPtr result = SHGetFileInfo("folder", FILE_ATTRIBUTE_DIRECTORY, ref info,
                    (uint)Marshal.SizeOf(info), flags);
                return ToIcon(result, info);
            }
            catch { return null; }
        }

        // Image detached from the file (so later writes to a GIF work), or
        // null when the file is gone / isn't an image.
        public static Image LoadImageFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            try
            {
                path = Environment.ExpandEnvironmentVariables(path);
                if (!File.Exists(path))
                    return null;
                // Copying into a new Bitmap and disposing the original releases the file lock that
                // Image.FromFile keeps for the image's lifetime.
                using (Image raw = Image.FromFile(path))
                    return new Bitmap(raw);
            }
            catch { return null; }
        }

        static Icon Extract(string path, uint extraFlags)
        {
            SHFILEINFO info = new SHFILEINFO();
            uint flags = SHGFI_ICON | SHGFI_LARGEICON | extraFlags;
            return ToIcon(SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), flags), info);
        }

        static Icon ToIcon(IntPtr result, SHFILEINFO info)
        {
            // Both checks are needed: the call can return nonzero yet leave hIcon empty when no
            // icon was requested or found.
            if (result == IntPtr.Zero || info.hIcon == IntPtr.Zero)
                return null;
            // Clone so the handle can be destroyed; Icon doesn't own it.
            Icon icon = (Icon)Icon.FromHandle(info.hIcon).Clone();
            // Each successful SHGetFileInfo call with SHGFI_ICON hands over a new handle that the
            // caller must destroy.
            DestroyIcon(info.hIcon);
            return icon;
        }

        // Bare tool names (notepad, cmd, javaw) aren't rooted but still
        // resolve through PATH / PATHEXT / App Paths when launched. Without
        // this their icon shows Windows' generic.
        static string ResolvePath(string path)
        {
            if (File.Exists(path) || Directory.Exists(path))
                return path;
            // URLs pass through unchanged; the caller then gets null or a generic icon instead of
            // a PATH lookup.
            if (path.Contains("://"))
                return path;
            bool simpleName = !Path.IsPathRooted(path) && !path.Contains('\\') && !path.Contains('/');
            if (simpleName)
            {
                // A name with any dot is taken as already having an extension, so "my.tool" is not
                // given ".exe".
                string named = path.Contains('.') ? path : path + ".exe";
                // Capacity 260 is the buffer PathFindOnPath may write the full path into.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(named, 260);
                if (PathFindOnPath(sb, null))
                    return sb.ToString();
                // Fallback for a process whose PATH lacks the system directory.
                string system32 = Path.Combine(Environment.SystemDirectory, named);
                if (File.Exists(system32))
                    return system32;
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + named))
                {
                    // The key's default value holds the executable; it may be quoted or contain
                    // variables, handled below.
                    string app = key?.GetValue(null) as string;
                    if (app != null && !string.IsNullOrWhiteSpace(app))
                    {
                        app = Environment.ExpandEnvironmentVariables(app.Trim('"'));
                        if (File.Exists(app)) return app;
                    }
                }
            }
            // Unresolved names go back as given, so the extension-only lookup can still give a
            // generic icon.
            return path;
        }
    }
}
