/*
 * Tests the BenchVue locator through a subclass that exposes its protected members to xUnit. Each
 * test works under its own temporary folder, built with CreateFile or direct file calls and
 * removed recursively in Dispose. The tests cover log output, the config file and command-line
 * settings, the fallback between resolve types, finding the BenchVue service on disk and from a
 * running process, and how assemblies are picked from the walked folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Keysight.BenchVue.Common.Locator.Tests
{
    // Reaches the locator's protected members
    public class TestLocator : BenchVueLocator
    {
        public void WriteLog(string message, params object[] args) { Log(message, args); }
        public void ReadConfig() { ReadConfigFile(); }
        public void ParseArguments(params string[] args) { ParseCommandLineArguments(args); }
        /// <summary>
        /// Returns IsResolveTypeValid after the fallback step, so a test can tell whether a next
        /// resolve type was found or the order was exhausted.
        /// </summary>
        public bool Fallback() { FallbackOnAssemblyResolve(); return IsResolveTypeValid; }
        public string SearchService(string path) { return SearchForBenchVueServiceFromPath(path); }
        /// <summary>
        /// The search paths are assigned before the walk, so the walk catalogues exactly the
        /// folders the test passes in.
        /// </summary>
        public void Walk(params string[] searchPaths) { AssemblySearchPaths = searchPaths; WalkAssemblyFolders(); }
        public AssemblyInfo Resolve(string name) { return ResolveAssembly(name); }
    }

    public class BenchVueLocatorTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new class instance for every test, so each test gets a fresh folder. The
        /// "N" format writes the GUID as 32 hex digits with no hyphens.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "Locator" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            // The existence check is needed because several tests never create the folder, and
            // Directory.Delete throws on a missing path.
            if (Directory.Exists(root)) Directory.Delete(root, true);
        }

        /// <summary>
        /// Parent folders are created first, so a nested relative path such as "a/b/c.json" works
        /// in an empty root. The text defaults to empty, which is enough for tests that only need
        /// the file to exist.
        /// </summary>
        private string CreateFile(string relativePath, string text = "")
        {
            string path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void LogAppendsLineToFileInNewFolder()
        {
            var locator = new TestLocator { IsLogEnabled = true, LogFilename = Path.Combine(root, "Logs", "App.Locator.log") };
            // LightLog is static and reads its own Filename, so it is pointed at the same path the
            // locator was given. The Logs folder does not exist yet; LightLog creates it.
            LightLog.Filename = locator.LogFilename;

            locator.WriteLog("Resolving {0}", "Common");

            // Only the end of the line is checked, because the line carries a prefix before the
            // space. The {0} argument is substituted, so "Resolving {0}" with "Common" becomes
            // "Resolving Common".
            Assert.EndsWith(" Resolving Common", File.ReadAllLines(locator.LogFilename).Single());
        }

        [Fact]
        public void ConfigFileSetsSettingsOnlyWithLocatorHeader()
        {
            // The text has no opening brace; it is appended after a header object, and its closing
            // brace ends the JSON.
            const string settings = @"""BenchVueVersion"": ""4.0"", ""IncludePlatform"": ""true"", ""RequiresBenchVueRunning"": ""false"",
                ""AssemblyResolveType"": ""Directory"", ""AssemblyResolveFallbackOrder"": [""Directory"", ""UserPrompt""],
                ""LocalAssemblyDirectories"": [""Lib""] }";
            // The header type here is not the locator's, so the asserts that follow expect the
            // defaults (3.5, false, EnvironmentVariable) to stay unchanged.
            var locator = new TestLocator { ConfigFilename = CreateFile("other.json", @"{ ""Header"": { ""Type"": ""Other.config"" }, " + settings) };
            locator.ReadConfig();
            Assert.Equal("3.5", locator.BenchVueVersion);
            Assert.False(locator.IncludePlatform);
            Assert.Equal(AssemblyResolveType.EnvironmentVariable, locator.AssemblyResolveType);

            locator.ConfigFilename = CreateFile("locator.json", @"{ ""Header"": { ""Type"": ""Keysight.BenchVue.Common.Locator.config"", ""Version"": ""1.0"" }, " + settings);
            locator.ReadConfig();

            Assert.Equal("4.0", locator.BenchVueVersion);
            Assert.True(locator.IncludePlatform);
            Assert.False(locator.RequiresBenchVueRunning);
            Assert.Equal(AssemblyResolveType.Directory, locator.AssemblyResolveType);
            Assert.Equal(new[] { AssemblyResolveType.Directory, AssemblyResolveType.UserPrompt }, locator.AssemblyResolveFallbackOrder);
            Assert.Equal(new[] { "Lib" }, locator.LocalAssemblyDirectories);
        }

        [Fact]
        public void CommandLineSetsSettings()
        {
            var locator = new TestLocator();
            // Mixes a name=value argument with -name value pairs, and passes "1" where the test
            // expects a true flag.
            locator.ParseArguments("LocatorBenchVueDirectory=/opt/BenchVue", "-BenchVueVersion", "4.0", "-IncludePlatform", "1", "-AssemblyResolveType", "Directory");

            Assert.Equal("/opt/BenchVue", locator.BenchVueDirectory);
            Assert.Equal("4.0", locator.BenchVueVersion);
            Assert.True(locator.IncludePlatform);
            Assert.Equal(AssemblyResolveType.Directory, locator.AssemblyResolveType);

            locator = new TestLocator();
            // "Registry" is passed, and the test expects the resolve type to stay at
            // EnvironmentVariable.
            locator.ParseArguments("-BenchVueVersion", "4.0", "-AssemblyResolveType", "Registry");

            Assert.Equal("4.0", locator.BenchVueVersion);
            Assert.Equal(AssemblyResolveType.EnvironmentVariable, locator.AssemblyResolveType);
        }

        [Fact]
        public void FallbackMovesToNextResolveTypeAndEndsAfterLast()
        {
            var locator = new TestLocator();
            // From the default type, the fallback is expected to succeed and move to Directory.
            // UserPrompt is treated as last, so a fallback from it returns false.
            Assert.True(locator.Fallback());
            Assert.Equal(AssemblyResolveType.Directory, locator.AssemblyResolveType);

            locator.AssemblyResolveType = AssemblyResolveType.UserPrompt;
            Assert.False(locator.Fallback());
            Assert.Equal(AssemblyResolveType.UserPrompt, locator.AssemblyResolveType);

            locator.AssemblyResolveType = AssemblyResolveType.EnvironmentVariable;
            // With fallback disallowed, the resolve type must not change.
            locator.AllowFallbackResolveType = false;
            locator.Fallback();
            Assert.Equal(AssemblyResolveType.EnvironmentVariable, locator.AssemblyResolveType);
        }

        [Fact]
        public void AutoSearchFindsServiceFolderBelowPath()
        {
            string service = CreateFile(Path.Combine("BenchVue", "Platform", "Service", "Keysight BenchVue Service.exe"));

            Assert.Equal(Path.GetDirectoryName(service), new TestLocator().SearchService(root));
        }

        [Fact]
        public void RunningServiceGivesInstallFolder()
        {
            string service = Path.Combine(root, "BenchVue", "Platform", "Service", "Keysight BenchVue Service.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(service));
            // Copying /bin/sleep under the service's file name gives a real process with that
            // name, so this test needs a system where /bin/sleep exists.
            File.Copy("/bin/sleep", service);
            using (Process process = Process.Start(service, "30"))
            {
                try
                {
                    Assert.True(BenchVueLocatorHelper.IsBenchVueServiceProcessRunning());
                    Assert.Equal(process.Id, BenchVueLocatorHelper.GetBenchVueServiceProcess(process.Id).Id);
                    // GetFullPath and TrimEnd('/') normalise the returned folder, so a trailing
                    // separator or relative segment does not break the comparison.
                    Assert.Equal(Path.Combine(root, "BenchVue"), Path.GetFullPath(BenchVueLocatorHelper.DetermineBenchVueFromCurrentlyRunningService(process.Id)).TrimEnd('/'));
                }
                finally
                {
                    // Killing in finally stops the 30-second sleep even when an assert fails.
                    process.Kill();
                }
            }
        }

        [Fact]
        public void ResolveAssemblyTakesCopyOfBenchVueVersion()
        {
            string assembly = typeof(BenchVueLocator).Assembly.Location;
            foreach (var version in new[] { "3.5", "4.0" })
            {
                Directory.CreateDirectory(Path.Combine(root, "Common", version));
                File.Copy(assembly, Path.Combine(root, "Common", version, Path.GetFileName(assembly)));
            }
            var locator = new TestLocator();
            locator.Walk(Path.Combine(root, "Common"));

            // With both 3.5 and 4.0 copies catalogued, the test expects the 3.5 folder by default.
            // Path is a folder here, unlike PathName in the last test.
            Assert.Equal(Path.Combine(root, "Common", "3.5"), locator.Resolve("Keysight.BenchVue.Common.Locator").Path);
            locator.BenchVueVersion = "4.0";
            Assert.Equal(Path.Combine(root, "Common", "4.0"), locator.Resolve("Keysight.BenchVue.Common.Locator").Path);
        }

        [Fact]
        public void ResolveAssemblyMatchesCultureAndPublicKeyWhenRequested()
        {
            var locator = new TestLocator();
            locator.Walk(Path.GetDirectoryName(typeof(Xunit.Abstractions.ITest).Assembly.Location));
            byte[] otherKey = typeof(Xunit.Abstractions.ITest).Assembly.GetName().GetPublicKey();
            // XOR with 1 flips the lowest bit of the last byte, giving a key that differs from the
            // real one in one bit.
            otherKey[otherKey.Length - 1] ^= 1;

            Assert.Null(locator.Resolve("xunit.abstractions, Culture=fr"));
            // BitConverter writes hex pairs joined by hyphens, such as "0A-1B", and Replace turns
            // that into "0A1B".
            Assert.Null(locator.Resolve("xunit.abstractions, PublicKey=" + BitConverter.ToString(otherKey).Replace("-", "")));
            // A bare name with no culture or key is expected to match.
            Assert.NotNull(locator.Resolve("xunit.abstractions"));
        }

        [Fact]
        public void StartupForUnitTestCataloguesLibraryFolder()
        {
            var locator = new TestLocator();
            locator.StartupForUnitTest();
            // The resolver is detached right after startup, and the test then queries the
            // catalogue through Resolve.
            locator.DettachAssemblyResolver();

            Assert.True(locator.IsInitialized);
            string library = typeof(BenchVueLocator).Assembly.Location;
            Assert.Equal(library, locator.Resolve("Keysight.BenchVue.Common.Locator").PathName);
        }
    }
}
