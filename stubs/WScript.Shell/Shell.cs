// Stand-in for the Windows Script Host shell object (ProgID WScript.Shell): only the
// CreateShortcut call that RetroStart makes.
namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }
}
