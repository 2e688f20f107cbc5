using System.Linq;
using System.Runtime.Serialization.Json;



namespace Keysight.BenchVue.Common.Locator
{
    /// <summary>
    /// Shape of the locator config JSON. Flag members are strings to match ReadConfigFile, which
    /// casts every flag value to string before ToBoolean.
    /// </summary>
    public class BenchVueLocatorConfig
    {
        public string Filename { get; set; }
        public string BenchVueVersion { get; set; }
        public string BenchVuePlatformVersion { get; set; }
        // Prior to the migration from JSON.net to System.dll, this was a boolean value.
        //  * Do not use a boolean value because it's not supported.
        public string IncludeCommon { get; set; }
        public string IncludePlatform { get; set; }
        public string RequiresBenchVueRunning { get; set; }
        public string RequiresBenchVueServiceRunning { get; set; }
        public string AllowFallbackResolveType { get; set; }
        public string BenchVueDirectory { get; set; }
        /// <summary>
        /// Written in the file as the enum name, which Enum.Parse reads case-sensitively.
        /// </summary>
        public AssemblyResolveType AssemblyResolveType { get; set; }
        public AssemblyResolveType[] AssemblyResolveFallbackOrder { get; set; }
        public string[] LocalAssemblyDirectories { get; set; }

        public string Validate()
        {
            return null;
        }
    }
}
