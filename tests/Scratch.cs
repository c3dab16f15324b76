/*
 * A scratch folder for one test beside the program data folder (/usr/share under Mono), whose
 * parents root owns with mode 0755 wherever the tests run, so they pass the program's folder
 * checks; removed again when the test ends.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace DecoyBell.Tests
{
    internal sealed class Scratch : IDisposable
    {
        public string Root { get; private set; }

        public Scratch()
        {
            Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "DecoyBell.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public string File(string name, string text = "decoy")
        {
            string path = Path.Combine(Root, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Runs a shell command such as chmod or ln and waits for it.
        /// </summary>
        public static void Shell(string command)
        {
            using (Process process = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"" + command + "\"") { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
