/*
 * Helpers that find the repository, build a throwaway service folder and start processes in it.
 * Make copies every .dll and the service exe from the test output folder into a new temp folder
 * and writes the test's scale.txt there. Start then runs a program with that folder as its working
 * directory, with stdin and stdout redirected so tests can feed and read it.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace ScaleSerialService.Tests
{
    // A folder holding the built exe and its libraries beside a scale.txt of the test's, as the exe is installed.
    static class ServiceFolder
    {
        public static string RepositoryRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder to the first ancestor holding a stubs folder.
            while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                dir = dir.Parent;
            return dir.FullName;
        }

        public static string Make(string settings)
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call gets a folder of
            // its own.
            string dir = Path.Combine(Path.GetTempPath(), "scaleserial-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                if (file.EndsWith(".dll") || file.EndsWith("ScaleSerialService.exe"))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            // Tests write settings with \n; each becomes \r\n, so scale.txt has CRLF endings.
            File.WriteAllText(Path.Combine(dir, "scale.txt"), settings.Replace("\n", "\r\n"));
            return dir;
        }

        public static Process Start(string dir, string program, string arguments)
        {
            // UseShellExecute must be false for the redirection to be allowed.
            var info = new ProcessStartInfo(program, arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            return Process.Start(info);
        }
    }
}
