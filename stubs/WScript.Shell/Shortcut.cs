// Stand-in for the Windows Script Host shortcut object and its .lnk file. Here a shortcut file is
// plain text, one Name=Value line each; a missing file or line reads as empty.
using System.IO;

namespace WScript
{
    public class Shortcut
    {
        private readonly string _path;

        public Shortcut(string path)
        {
            _path = path;
            if (!File.Exists(path))
            {
                return;
            }
            foreach (string line in File.ReadAllLines(path))
            {
                int split = line.IndexOf('=');
                if (split < 0)
                {
                    continue;
                }
                string value = line.Substring(split + 1);
                switch (line.Substring(0, split))
                {
                    case "TargetPath": TargetPath = value; break;
                    case "Arguments": Arguments = value; break;
                    case "WorkingDirectory": WorkingDirectory = value; break;
                    case "IconLocation": IconLocation = value; break;
                }
            }
        }

        public string TargetPath { get; private set; } = "";

        public string Arguments { get; private set; } = "";

        public string WorkingDirectory { get; private set; } = "";

        public string IconLocation { get; set; } = "";

        public void Save()
        {
            File.WriteAllLines(_path, new[]
            {
                "TargetPath=" + TargetPath,
                "Arguments=" + Arguments,
                "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation,
            });
        }
    }
}
