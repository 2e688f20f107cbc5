using System;
using System.IO;

namespace Keysight.BenchVue.Common.Locator
{
    // Appends the locator's log messages to a file, one line each
    public static class LightLog
    {
        public static string Filename { get; set; }

        public static void Log(string message)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Filename));
            File.AppendAllText(Filename, message + Environment.NewLine);
        }
    }
}
