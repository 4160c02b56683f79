using System;
using System.IO;
using BackupClient.Oem;

// Generates the OEM build files of a project folder from an OEM.xml and lists the files written.
// Usage: OemExample.exe <OEM.xml> <project folder>
class Program
{
    static void Main(string[] args)
    {
        // Trailing separators are trimmed so the Substring below skips exactly one separator; for
        // example, C:\proj\ becomes C:\proj.
        string projectDirectory = Path.GetFullPath(args[1]).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        OemFactory.Configure(args[0], projectDirectory);

        foreach (string file in Directory.GetFiles(projectDirectory, "*", SearchOption.AllDirectories))
        {
            Console.WriteLine(file.Substring(projectDirectory.Length + 1));
        }
    }
}
