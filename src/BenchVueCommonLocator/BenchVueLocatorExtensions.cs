/*
 * Builds the path of the config file the locator reads: ConfigFilename joined to the entry
 * assembly's folder. It needs an entry assembly.
 */
using System.IO;
using System.Reflection;

namespace Keysight.BenchVue.Common.Locator
{
    public static class BenchVueLocatorExtensions
    {
        public static string GetConfigFilePath(this BenchVueLocator locator)
        {
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            string entryAssemblyDir = Path.GetDirectoryName(entryAssembly.Location);
            string configPath = Path.Combine(entryAssemblyDir, locator.ConfigFilename);
            return configPath;
        }
    }
}
