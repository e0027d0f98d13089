/*
 * Reports whether the taskbar pin folder under roaming application data holds a .lnk whose target
 * equals the running executable's path, compared ignoring case. Each shortcut is read through a
 * late-bound shell COM object that is released afterwards. A shortcut that fails to read is
 * skipped, but a failure outside that loop makes IsPinned answer true.
 */
using System;
using System.IO;

namespace RetroStart
{
    // Looks for a shortcut to this executable in the user's taskbar pin
    // folder. Candidates are matched by target path rather than by name.
    static class TaskbarPin
    {
        public static bool IsPinned()
        {
            try
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar");
                if (!Directory.Exists(folder))
                    return false;
                string exe = System.Windows.Forms.Application.ExecutablePath;
                foreach (string lnk in Directory.GetFiles(folder, "*.lnk"))
                {
                    try
                    {
                        if (string.Equals(GetShortcutTarget(lnk), exe, StringComparison.OrdinalIgnoreCase))
                            return true;
                    }
                    catch { }
                }
                return false;
            }
            catch { return true; }
        }

        static string GetShortcutTarget(string lnkPath)
        {
            Type shellType = App.ShellType();
            if (shellType == null)
                return null;
            object shell = Activator.CreateInstance(shellType);
            if (shell == null)
                return null;
            object shortcut = null;
            try
            {
                // Dynamic dispatch resolves CreateShortcut and TargetPath at run time, so no
                // compile-time interop reference is needed.
                shortcut = ((dynamic)shell).CreateShortcut(lnkPath);
                object target = shortcut == null ? null : ((dynamic)shortcut).TargetPath;
                return target as string;
            }
            finally
            {
                // The shortcut is released before the shell that created it, and both are released
                // even when reading the target throws.
                if (shortcut != null)
                    App.ReleaseShellObject(shortcut);
                App.ReleaseShellObject(shell);
            }
        }
    }
}
