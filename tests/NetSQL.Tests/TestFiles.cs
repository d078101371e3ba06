using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NetSQL.Tests
{
    /// <summary>
    /// Helpers for the tests: a fresh temporary folder, StorageTests' field types filled once, and
    /// the start program run as a process.
    /// </summary>
    internal static class TestFiles
    {
        static readonly object s_Lock = new object();

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "netsql-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string NewTableFile()
        {
            return Path.Combine(NewFolder(), "table.dat");
        }

        /// <summary>
        /// StorageTests.InitializeFieldTypes may run once a process, as Program.Main runs it.
        /// </summary>
        public static void InitializeFieldTypes()
        {
            lock (s_Lock)
            {
                if (StorageTests.FieldBaseByType.Count == 0)
                {
                    new StorageTests().InitializeFieldTypes();
                }
            }
        }

        /// <summary>
        /// Starts the program with the given driver names in folder; returns the process, whose
        /// standard output is redirected.
        /// </summary>
        public static Process StartProgram(string folder, params string[] drivers)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet");
            info.ArgumentList.Add(typeof(TableBase).Assembly.Location);
            foreach (string driver in drivers)
            {
                info.ArgumentList.Add(driver);
            }
            info.WorkingDirectory = folder;
            info.RedirectStandardOutput = true;
            return Process.Start(info);
        }
    }
}
