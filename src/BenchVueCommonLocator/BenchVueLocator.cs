/*
 * Finds a platform install directory, caches every .exe and .dll under chosen folders beneath it,
 * and answers AppDomain.AssemblyResolve requests from that cache. The shared locator from Instance
 * starts with constructor defaults. OnStartup then applies the JSON config file and command-line
 * switches over them and finds the install directory: first from a running service process,
 * otherwise through the AssemblyResolveType fallback chain. It then optionally checks the
 * executable version and starts missing processes, walks the search folders into AssemblyInfos,
 * and hooks the resolver. Fatal startup problems show a message box and kill the current process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Diagnostics;
using System.Management;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Keysight.BenchVue.Common.Locator
{
    /// <summary>
    /// Instance always creates this base type, and the startup methods change its state without any
    /// locking; only creation through Instance is synchronized.
    /// </summary>
    public class BenchVueLocator
    {
        /// <summary>
        /// Marked volatile so that a thread passing the unlocked first check in Instance sees a
        /// fully constructed object rather than a partly written reference.
        /// </summary>
        private static volatile BenchVueLocator instance;
        private static object syncRoot = new Object();
        /// <summary>
        /// Cleared when FallbackOnAssemblyResolve runs past the end of the fallback order or when
        /// the UserPrompt attempt throws. Once false, it ends the strategy loop in
        /// DetermineBenchVueInstallDir and makes CurrentDomain_AssemblyResolve return null for
        /// every request.
        /// </summary>
        protected bool IsResolveTypeValid = true;
        public bool UnitTest = false;
        /// <summary>
        /// Cache filled by WalkAssemblyFolders in walk order; ResolveAssembly returns the first
        /// matching entry, so files under earlier search paths shadow same-named files under later
        /// ones.
        /// </summary>
        protected List<AssemblyInfo> AssemblyInfos;
        /// <summary>
        /// Ordered roots for the folder walk, built by InitializeAssemblyResolver, by
        /// StartupForUnitTest, or by the default in InitAssemblyResolverManager.
        /// </summary>
        protected string[] AssemblySearchPaths;
        /// <summary>
        /// Path suffixes skipped by DoWalkAssemblyFolderRecursive; set only when IncludePlatform is
        /// true, keeping the shell, service and video folders under Platform out of the cache.
        /// </summary>
        protected string[] IgnoredFolders;

        /// <summary>
        /// Double-checked locking: the outer test avoids taking the lock once the instance exists,
        /// and the inner test stops two threads that both saw null from each creating an instance.
        /// </summary>
        public static BenchVueLocator Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                            instance = new BenchVueLocator();
                    }
                }

                return instance;
            }
        }
        /// <summary>
        /// Sets defaults only; ReadConfigFile and ParseCommandLineArguments override them later in
        /// OnStartup. ConstructAssemblyResolverManager runs first so the Match* flags are in place
        /// before anything else.
        /// </summary>
        protected BenchVueLocator()
        {
            // Assembly Resolver
            ConstructAssemblyResolverManager();
            // Assembly Resolver

            BenchVueVersion = "3.5";
            BenchVuePlatformVersion = "3.5";
            // EnvironmentVariable is also the first entry of the default fallback order below, so
            // a failed attempt steps on to Directory, then Auto, then UserPrompt.
            AssemblyResolveType = AssemblyResolveType.EnvironmentVariable;
            RequiresBenchVueRunning = true;
            RequiresBenchVueServiceRunning = true;
            BenchVueDirectoryEnvVar = "BenchVueInstallDir";
            // Limit on the running folder count kept by SearchDownForBenchVueServiceFromPath
            // during the Auto strategy.
            MaximumSearchFolders = 1000;
            this.LocalAssemblyDirectories = new System.Collections.Generic.List<string>();
            IncludeCommon = true;
            ConfigFilename = "Keysight.BenchVue.Common.Locator.config.json";
            // Used by the Directory strategy; being relative, it is resolved against the entry
            // executable's folder, giving the folder two levels above it.
            BenchVueDirectory = "..\\..\\";
            AllowFallbackResolveType = true;

            AssemblyResolveFallbackOrder = new AssemblyResolveType[]
            {
                AssemblyResolveType.EnvironmentVariable,
                AssemblyResolveType.Directory,
                AssemblyResolveType.Auto,
                AssemblyResolveType.UserPrompt
            };

            // Set default log filename
            Assembly entryAssembly = Assembly.GetEntryAssembly();
            // Without an entry assembly, LogFilename stays null here and is only set if a caller
            // assigns it.
            if (entryAssembly != null)
            {
                // Example: an entry assembly Tool.exe gives Tool.Locator.log inside the Logs
                // folder under the per-user local application data folder.
                string logFilename = Path.GetFileNameWithoutExtension(entryAssembly.Location) + ".Locator.log";
                LogFilename = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Keysight\\BenchVue\\Logs", logFilename);
            }
        }

        /// <summary>
        /// A file name that ReadConfigFile joins to the entry assembly's folder.
        /// </summary>
        public string ConfigFilename { get; set; }
        /// <summary>
        /// ResolveAssembly compares this string for exact equality with each cached file's
        /// folder-derived version when MatchBenchVueVersion is on.
        /// </summary>
        public string BenchVueVersion { get; set; }
        /// <summary>
        /// Either one minimum version or a "min-max" range, checked by CheckExeVersion against the
        /// file version of the executable; neither the config file nor the command line sets it.
        /// </summary>
        public string BenchVuePlatformVersion { get; set; }

        // Set this to true if BenchVueLocator requires that the Keysight BenchVue shell application be running before starting.
        // If the shell is not running, BenchVueLocator will try to start it automatically.
        public bool RequiresBenchVueRunning { get; set; }

        // Set this to true if BenchVueLocator requires that the Keysight BenchVue Service be running before starting.
        // If the service is not running, BenchVueLocator will try to start it automatically.
        public bool RequiresBenchVueServiceRunning { get; set; }

        // This is required if AssemblyResolveType is set to Directory.  Specify a full directory path ending in '\' or a relative path.
        // Example full path: D:\BenchVue Install Dirs\4.0.1\
        // Example relative path: ..\..
        public string BenchVueDirectory { get; set; }
        /// <summary>
        /// The current strategy. FallbackOnAssemblyResolve advances it while
        /// DetermineBenchVueInstallDir runs, so after startup it holds the strategy that succeeded
        /// or the last one tried.
        /// </summary>
        public AssemblyResolveType AssemblyResolveType { get; set; }
        /// <summary>
        /// Strategies in try order. A failing strategy that is last here, or not listed at all,
        /// ends the search for the install directory.
        /// </summary>
        public AssemblyResolveType[] AssemblyResolveFallbackOrder { get; set; }
        // These are auxiliary assembly folders relative to the root.
        // They will be searched first.
        public List<string> LocalAssemblyDirectories { get; set; }
        /// <summary>
        /// Each Include flag adds one subfolder of the install directory to the search paths, in
        /// the order Common, Internal, Platform, after any local directories.
        /// </summary>
        public bool IncludeCommon { get; set; }
        public bool IncludeInternal { get; set; }
        public bool IncludePlatform { get; set; }
        /// <summary>
        /// False while the search paths and cache are being rebuilt; CurrentDomain_AssemblyResolve
        /// resolves nothing until it is true.
        /// </summary>
        public bool IsInitialized { get; private set; }
        /// <summary>
        /// Allow locator to ask for a valid locator path if it can't be found by the installer
        /// </summary>
        public bool AllowFallbackResolveType { get; set; }
        /// <summary>
        /// Off by default, so Log writes nothing until the config file or the LocatorLogEnabled
        /// switch turns it on; earlier messages are not kept.
        /// </summary>
        public bool IsLogEnabled { get; set; } = false;
        public string LogFilename { get; set; }
        /// <summary>
        /// Name of a machine-level environment variable that the EnvironmentVariable strategy reads
        /// as the install directory.
        /// </summary>
        public string BenchVueDirectoryEnvVar { get; set; }
        /// <summary>
        /// Set by DetermineBenchVueInstallDir. The Common, Internal and Platform search folders and
        /// both executable paths are built from it.
        /// </summary>
        protected string BenchVueDirectoryFullPath { get; set; }
        /// <summary>
        /// Threshold compared with the running count of listed child folders in
        /// SearchDownForBenchVueServiceFromPath.
        /// </summary>
        public int MaximumSearchFolders { get; set; }
        
        /// <summary>
        /// The order of steps matters. The config filename must be known before ReadConfigFile, and
        /// command-line switches must be applied after the file so they win. The install directory
        /// must exist before the process checks and the folder walk, and the cache must be filled
        /// before the resolver is attached.
        /// </summary>
        public void OnStartup(string[] commandLineArgs = null)
        {
            try
            {
                // In a XAML designer, nothing is configured and no resolver is attached.
                if (IsInDesignMode) { return; }

                LightLog.Filename = LogFilename;
                Log("-------------- Locator OnStartup -----------------");
                // ConfigFilename is taken from the command line ahead of the full parse because
                // ReadConfigFile needs it first. Keys in the argument map are lowercased, hence
                // the lowercase lookup.
                if ((commandLineArgs != null) && GetCommandLineArgMap(commandLineArgs).TryGetValue("ConfigFilename".ToLowerInvariant(), out string configFilename))
                {
                    ConfigFilename = configFilename;
                }
                ReadConfigFile();
                // Parsing after the file read means a switch overrides the same setting from the
                // config file.
                ParseCommandLineArguments(commandLineArgs);
                Log("BenchVueVersion: " + this.BenchVueVersion);
                Log("BenchVuePlatformVersion: " + this.BenchVuePlatformVersion);
                Log("AssemblyResolveType: " + this.AssemblyResolveType);
                if (this.AssemblyResolveType == AssemblyResolveType.Directory) { Log("BenchVueDirectory: " + this.BenchVueDirectory); }
                if (this.AssemblyResolveType == AssemblyResolveType.EnvironmentVariable) { Log("BenchVueDirectoryEnvVar: " + this.BenchVueDirectoryEnvVar); }
                DetermineBenchVueInstallDir();
                Log(@"Determined BenchVue Directory: " + BenchVueDirectoryFullPath);
                // Every strategy can fail without setting the path; the exception goes to the
                // catch below, which reports it and ends the process.
                if (string.IsNullOrEmpty(this.BenchVueDirectoryFullPath))
                {
                    throw new Exception("Unable to determine BenchVueDirectoryFullPath");
                }
                // Builds a space-separated list only for the log; when the list is empty dirs
                // stays null and nothing is logged.
                string dirs = null;
                foreach (var item in LocalAssemblyDirectories)
                {
                    dirs = dirs + item + " ";
                }
                if (!string.IsNullOrEmpty(dirs))
                {
                    Log("LocalAssemblyDirectories: " + dirs.Trim());
                }
                Log("RequiresBenchVueRunning: " + this.RequiresBenchVueRunning);
                Log("RequiresBenchVueServiceRunning: " + this.RequiresBenchVueServiceRunning);

                // When neither process is required, the version check and the launch are both
                // skipped.
                if (RequiresBenchVueRunning || RequiresBenchVueServiceRunning)
                {
                    CheckBenchVueIsInstalledAndRunning();
                }

                // Uses BenchVueDirectoryFullPath, so it must follow DetermineBenchVueInstallDir.
                InitializeAssemblyResolver();
                Log("Initialized. Assemblies found and cached info " + this.AssemblyInfos.Count);
                // VUE
                AttachAssemblyResolver();
                // VUE
            }
            catch (Exception ex)
            {
                // Any exception from the steps above is logged, shown to the user, and ends the
                // process through ShutdownProcess.
                var msg = "[Locator] There was a problem starting the application: \n\n" + ex.Message;
                Log(msg);
                MessageBox.Show(msg);
                this.ShutdownProcess();
            }
            // VUE
            Log("Successfully attached.");
            // VUE
        }
        /// <summary>
        /// Test startup: reads the config file but skips the command line, the install-directory
        /// search and the process checks. Unless search paths already exist, it caches only
        /// assemblies in this assembly's own folder, so the Include flags have no effect. Entry
        /// assembly details used by ResolveAssembly are not recorded here.
        /// </summary>
        public void StartupForUnitTest()
        {
            UnitTest = true;
            ReadConfigFile();
            // Assigned after the config read, so a config value cannot turn it back on.
            this.RequiresBenchVueRunning = false;

            string location = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string directory = Path.GetDirectoryName(location);

            // A search path list that is already built is kept rather than replaced.
            if (this.AssemblySearchPaths == null)
            {
                AssemblySearchPaths = new string[] { directory };
            }

            WalkAssemblyFolders();
            IsInitialized = true;
            AttachAssemblyResolver();
        }
        /// <summary>
        /// Two passes over the same tokens: first legacy name=value tokens, then dash switches
        /// whose value is the next token. The second pass runs later, so -AssemblyResolveType
        /// overrides LocatorAssemblyResolveType= when both appear.
        /// </summary>
        protected void ParseCommandLineArguments(string[] commandLineArgs = null)
        {
            if ((commandLineArgs != null) && (commandLineArgs.Length > 0))
            {
                string dumpStr = null;
                foreach (var item in commandLineArgs)
                {
                    dumpStr = dumpStr + " " + item.Replace("{", "\\{").Replace("}", "\\}");
                }
                Log("Parsing commandline arguments: " + dumpStr);
                string[] nameValue;
                foreach (var item in commandLineArgs)
                {
                    try
                    {
                        // Example: LocatorAssemblyResolveType=Directory sets the strategy. A value
                        // that itself contains '=' splits into more than two parts and is ignored.
                        // Each token has its own try, so a bad token is logged and the rest are
                        // still read.
                        if (item.Contains("="))
                        {
                            nameValue = item.Split('=');
                            if (nameValue.Length == 2)
                            {
                                string name = nameValue[0];
                                string value = nameValue[1];
                                if (name.ToLowerInvariant() == "LocatorAssemblyResolveType".ToLowerInvariant())
                                {
                                    // Enum.Parse with this overload is case-sensitive and throws
                                    // on an unknown name; the per-token catch logs that.
                                    this.AssemblyResolveType = (AssemblyResolveType)Enum.Parse(typeof(AssemblyResolveType), value);
                                }
                                else if (name.ToLowerInvariant() == "LocatorBenchVueDirectory".ToLowerInvariant())
                                {
                                    this.BenchVueDirectory = value;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("Exception parsing legacy commandline arg: " + item + " " + ex.Message);
                    }
                }

                try
                {
                    // All switch checks share one try, so an exception in one skips every check
                    // after it; the AssemblyResolveType parse comes last.
                    var parameters = GetCommandLineArgMap(commandLineArgs);
                    if (parameters.ContainsKey("BenchVueVersion".ToLowerInvariant()))
                    {
                        BenchVueVersion = parameters["BenchVueVersion".ToLowerInvariant()];
                    }

                    if (parameters.ContainsKey("IncludeCommon".ToLowerInvariant()))
                    {
                        // Values are read through ToBoolean, so only true, t or 1 (any case)
                        // enable a flag.
                        IncludeCommon = ToBoolean(parameters["IncludeCommon".ToLowerInvariant()]);
                    }

                    if (parameters.ContainsKey("IncludePlatform".ToLowerInvariant()))
                    {
                        IncludePlatform = ToBoolean(parameters["IncludePlatform".ToLowerInvariant()]);
                    }

                    if (parameters.ContainsKey("RequiresBenchVueRunning".ToLowerInvariant()))
                    {
                        RequiresBenchVueRunning = ToBoolean(parameters["RequiresBenchVueRunning".ToLowerInvariant()]);
                    }

                    if (parameters.ContainsKey("RequiresBenchVueServiceRunning".ToLowerInvariant()))
                    {
                        RequiresBenchVueServiceRunning = ToBoolean(parameters["RequiresBenchVueServiceRunning".ToLowerInvariant()]);
                    }

                    if (parameters.ContainsKey("AllowFallbackResolveType".ToLowerInvariant()))
                    {
                        AllowFallbackResolveType = ToBoolean(parameters["AllowFallbackResolveType".ToLowerInvariant()]);
                    }

                    if (parameters.ContainsKey("BenchVueDirectory".ToLowerInvariant()))
                    {
                        BenchVueDirectory = parameters["BenchVueDirectory".ToLowerInvariant()];
                    }

                    if (parameters.ContainsKey("ConfigFilename".ToLowerInvariant()))
                    {
                        ConfigFilename = parameters["ConfigFilename".ToLowerInvariant()];
                    }

                    if (parameters.ContainsKey("LocatorLogEnabled".ToLowerInvariant()))
                    {
                        IsLogEnabled = ToBoolean(parameters["LocatorLogEnabled".ToLowerInvariant()]);
                    }

                    if (parameters.ContainsKey("BenchVueDirectoryEnvVar".ToLowerInvariant()))
                    {
                        BenchVueDirectoryEnvVar = parameters["BenchVueDirectoryEnvVar".ToLowerInvariant()];
                    }

                    // Appends to the list instead of replacing it, so this directory is searched
                    // after any from the config file. The map keeps only the last value of a
                    // repeated switch, so only one directory per run comes from here.
                    if (parameters.ContainsKey("LocalAssemblyDirectories".ToLowerInvariant()))
                    {
                        string dir = parameters["LocalAssemblyDirectories".ToLowerInvariant()];
                        AddLocalAssemblyDirectory(dir);
                    }

                    if (parameters.ContainsKey("AssemblyResolveType".ToLowerInvariant()))
                    {
                        string val = parameters["AssemblyResolveType".ToLowerInvariant()];
                        this.AssemblyResolveType = (AssemblyResolveType)Enum.Parse(typeof(AssemblyResolveType), val);
                    }
                }
                catch (Exception ex)
                {
                    Log("Exception parsing commandline: " + ex.Message);

                }
            }
        }
        /// <summary>
        /// Turns "-name value" pairs into a dictionary with lowercased names. Any number of leading
        /// dashes is stripped, so --Name and -name share a key. A switch with no following value,
        /// or one followed by another switch, is dropped, and a repeated switch keeps its last
        /// value. Example: {"-ConfigFilename", "my.json", "-x"} gives {"configfilename":
        /// "my.json"}.
        /// </summary>
        protected static Dictionary<string, string> GetCommandLineArgMap(string[] args)
        {
            Dictionary<string, string> map = new Dictionary<string, string>();

            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                string trimmedArg = arg.Trim();
                // Tokens starting with '{', or with a quote then '{', are never read as names,
                // though GetValueFromNextArgument can still return one as the value of the switch
                // before it.
                if ((trimmedArg.StartsWith("{")) ||
                    ((trimmedArg.StartsWith("\"")) && ((trimmedArg.Length > 1) && (trimmedArg[1] == '{'))))
                {
                    // Probably a resolver function.  Skip it.
                }
                else if (trimmedArg.StartsWith("-"))
                {
                    var key = trimmedArg.TrimStart('-').ToLowerInvariant();
                    string value = GetValueFromNextArgument(args, i);
                    if (!string.IsNullOrEmpty(value))
                    {
                        if (!map.ContainsKey(key))
                        {
                            map.Add(key, value);
                        }
                        else
                        {
                            map[key] = value;
                        }
                    }
                }
            }
            return map;
        }
        /// <summary>
        /// Returns the value of the first -key switch that has a value, converted with the
        /// TypeConverter of T; default(T) when none is found. The key comparison is case-sensitive,
        /// unlike GetCommandLineArgMap, and conversion exceptions reach the caller.
        /// </summary>
        protected static T GetKeywordValue<T>(string key, string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];

                string trimmedArg = arg.Trim();
                if ((trimmedArg.StartsWith("{")) ||
                    ((trimmedArg.StartsWith("\"")) && ((trimmedArg.Length > 1) && (trimmedArg[1] == '{'))))
                {
                    // Probably a resolver function.  Skip it.
                }
                else if (trimmedArg.StartsWith("-"))
                {
                    var actualKey = trimmedArg.TrimStart('-');
                    string actualValue = null;
                    if (actualKey == key)
                    {
                        actualValue = GetValueFromNextArgument(args, i);
                        if (!string.IsNullOrEmpty(actualValue))
                        {
                            TypeConverter tc = TypeDescriptor.GetConverter(typeof(T));
                            T tValue = (T)tc.ConvertFromString(actualValue);
                            return tValue;
                        }
                    }
                }
            }
            return default(T);
        }
        /// <summary>
        /// Returns the token after currentIndex unless it is past the end or starts with '-' after
        /// trimming, so a value such as -5 cannot be passed this way.
        /// </summary>
        protected static string GetValueFromNextArgument(string[] args, int currentIndex)
        {
            string value = null;
            if (currentIndex + 1 < args.Length)
            {
                string nextArg = args[currentIndex + 1];
                if (!nextArg.Trim().StartsWith("-"))
                {
                    value = nextArg;
                }
            }
            return value;
        }
        /// <summary>
        /// Reads the JSON config file beside the entry assembly, or beside this assembly when there
        /// is no entry assembly, and overrides each property whose key is present. Every value is
        /// cast to string, so booleans must be written as JSON strings. A JSON true or a number
        /// throws InvalidCastException, and the single catch then logs it, leaving the keys checked
        /// later unapplied. Keys are applied in this code's order, not file order.
        /// </summary>
        protected void ReadConfigFile()
        {
            Assembly callingAssembly = Assembly.GetEntryAssembly();
            if (callingAssembly == null) callingAssembly = Assembly.GetExecutingAssembly();
            string location = callingAssembly.Location;
            string directory = Path.GetDirectoryName(location);
            string filename = Path.Combine(directory, ConfigFilename);

            if (System.IO.File.Exists(filename))
            {
                Log("Reading config file: " + filename);
                try
                {
                    var text = System.IO.File.ReadAllText(filename);
                    System.Web.Script.Serialization.JavaScriptSerializer sz = new System.Web.Script.Serialization.JavaScriptSerializer();
                    // DeserializeObject produces Dictionary<string, object> for JSON objects and
                    // object[] for arrays; the casts below depend on that.
                    System.Collections.Generic.Dictionary<string, object> keyValuePairs = (System.Collections.Generic.Dictionary<string, object>)sz.DeserializeObject(text);

                    // Check for validity
                    bool isHeaderValid = true;
                    // A Header whose Type differs from the expected marker makes the whole file
                    // ignored; a missing Header or Type is accepted. Version is parsed and
                    // discarded, so a malformed one throws before any setting is applied.
                    if (keyValuePairs.ContainsKey("Header"))
                    {
                        Dictionary<string, object> header = (Dictionary<string, object>)keyValuePairs["Header"];

                        if (header.ContainsKey("Type"))
                        {
                            string type = (string)header["Type"];
                            isHeaderValid = type.ToLowerInvariant() == "Keysight.BenchVue.Common.Locator.config".ToLowerInvariant();
                        }
                        if (header.ContainsKey("Version"))
                        {
                            string version = (string)header["Version"];
                            System.Version v = new System.Version(version);
                        }
                    }

                    if (isHeaderValid)
                    {
                        if (keyValuePairs.ContainsKey("BenchVueVersion"))
                        {
                            BenchVueVersion = (string)keyValuePairs["BenchVueVersion"];
                        }
                        if (keyValuePairs.ContainsKey("IncludeCommon"))
                        {
                            IncludeCommon = ToBoolean((string)keyValuePairs["IncludeCommon"]);
                        }
                        if (keyValuePairs.ContainsKey("IncludeInternal"))
                        {
                            IncludeInternal = ToBoolean((string)keyValuePairs["IncludeInternal"]);
                        }
                        if (keyValuePairs.ContainsKey("IncludePlatform"))
                        {
                            IncludePlatform = ToBoolean((string)keyValuePairs["IncludePlatform"]);
                        }
                        if (keyValuePairs.ContainsKey("RequiresBenchVueRunning"))
                        {
                            RequiresBenchVueRunning = ToBoolean((string)keyValuePairs["RequiresBenchVueRunning"]);
                        }
                        if (keyValuePairs.ContainsKey("RequiresBenchVueServiceRunning"))
                        {
                            RequiresBenchVueServiceRunning = ToBoolean((string)keyValuePairs["RequiresBenchVueServiceRunning"]);
                        }
                        if (keyValuePairs.ContainsKey("AllowFallbackResolveType"))
                        {
                            AllowFallbackResolveType = ToBoolean((string)keyValuePairs["AllowFallbackResolveType"]);
                        }
                        if (keyValuePairs.ContainsKey("BenchVueDirectory"))
                        {
                            BenchVueDirectory = (string)keyValuePairs["BenchVueDirectory"];
                        }
                        // This file has already been read, so a new ConfigFilename affects only
                        // later readers such as GetConfigFilePath.
                        if (keyValuePairs.ContainsKey("ConfigFilename"))
                        {
                            ConfigFilename = (string)keyValuePairs["ConfigFilename"];
                        }
                        if (keyValuePairs.ContainsKey("IsLogEnabled"))
                        {
                            IsLogEnabled = ToBoolean((string)keyValuePairs["IsLogEnabled"]);
                        }
                        if (keyValuePairs.ContainsKey("BenchVueDirectoryEnvVar"))
                        {
                            BenchVueDirectoryEnvVar = (string)keyValuePairs["BenchVueDirectoryEnvVar"];
                        }
                        if (keyValuePairs.ContainsKey("AssemblyResolveType"))
                        {
                            string val = (string)keyValuePairs["AssemblyResolveType"];
                            this.AssemblyResolveType = (AssemblyResolveType)Enum.Parse(typeof(AssemblyResolveType), val);
                        }

                        // Replaces the default order completely. Each element must be a string
                        // naming an AssemblyResolveType exactly, or Enum.Parse throws.
                        if (keyValuePairs.ContainsKey("AssemblyResolveFallbackOrder"))
                        {
                            // VUE - Deserialize with System.dll
                            object[] fallbackOrderObj = (object[])keyValuePairs["AssemblyResolveFallbackOrder"];
                            
                            List<AssemblyResolveType> assemblyResolveTypes = new List<AssemblyResolveType>();
                            foreach (var item in fallbackOrderObj)
                            {
                                AssemblyResolveType assemblyResolveType = (AssemblyResolveType)Enum.Parse(typeof(AssemblyResolveType), (string)item);
                                assemblyResolveTypes.Add(assemblyResolveType);
                            }

                            AssemblyResolveFallbackOrder = assemblyResolveTypes.ToArray();
                        }

                        // Unlike the command-line switch, the config list clears existing entries
                        // first.
                        if (keyValuePairs.ContainsKey("LocalAssemblyDirectories"))
                        {
                            object[] dirs = (object[])keyValuePairs["LocalAssemblyDirectories"];
                            ClearLocalAssemblyDirectories();
                            foreach (object item in dirs)
                            {
                                var dir = (string)item;
                                AddLocalAssemblyDirectory(dir);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log("Exception reading Locator config file: " + ex.Message);
                }
            }
            else
            {
                Log("Config file not found: " + filename);
            }
        }
        /// <summary>
        /// Case-insensitive. Only "true", "t" and "1" give true; anything else, including "yes",
        /// gives false, and a null value throws.
        /// </summary>
        protected bool ToBoolean(string value)
        {
            switch (value.ToLower())
            {
                case "true":
                    return true;
                case "t":
                    return true;
                case "1":
                    return true;
                case "0":
                    return false;
                case "false":
                    return false;
                case "f":
                    return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Builds AssemblySearchPaths from BenchVueDirectoryFullPath and the Include flags, then
        /// fills the cache. The search order is local directories, then Common, Internal and
        /// Platform. ResolveAssembly returns the first match, so local copies shadow installed
        /// ones.
        /// </summary>
        protected void InitializeAssemblyResolver()
        {
            IsInitialized = false;


            List<string> localFullPaths = new List<string>();
            List<string> paths = new List<string>();

            string dir;
            // Each local directory is combined with the entry executable's folder; an absolute
            // entry replaces that base through Path.Combine. Folders that do not exist are dropped
            // without a log entry.
            foreach (var subItem in this.LocalAssemblyDirectories)
            {
                dir = Path.Combine(EntryExeDirectory, subItem);
                if (Directory.Exists(dir))
                {
                    localFullPaths.Add(dir);
                }
            }

            // Will be searched in order listed
            List<string> dirs = new List<string>();
            dirs.AddRange(localFullPaths);
            if (IncludeCommon)
            {
                dirs.Add(Path.Combine(BenchVueDirectoryFullPath, "Common"));
            }
            if (IncludeInternal)
            {
                dirs.Add(Path.Combine(BenchVueDirectoryFullPath, "Internal"));
            }
            if (IncludePlatform)
            {
                // The shell, service and video folders are excluded while the rest of Platform is
                // walked.
                this.IgnoredFolders = new string[]
                {               
                    Path.Combine("Platform", "BenchVue"),
                    Path.Combine("Platform", "Service"),
                    Path.Combine("Platform", "Video") 
                };

                dirs.Add(Path.Combine(BenchVueDirectoryFullPath, "Platform"));
            }
            this.AssemblySearchPaths = dirs.ToArray();

            // AssemblySearchPaths is never null at this point, so the default Common path in
            // InitAssemblyResolverManager is not used.
            InitAssemblyResolverManager();

            IsInitialized = true;
        }

        /// <summary>
        /// Needs an entry assembly; without one, Assembly.GetEntryAssembly() is null and reading
        /// Location throws.
        /// </summary>
        public string EntryExeDirectory
        {
            get
            {
                return Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            }
        }
        /// <summary>
        /// Only one executable is ever checked or launched: the shell when RequiresBenchVueRunning
        /// is true, otherwise the service. The wait loop then polls each required process, so a
        /// required service must start without its own launch here when the shell is the one
        /// started.
        /// </summary>
        protected void CheckBenchVueIsInstalledAndRunning()
        {
            bool isBenchVueShellRunning = false;
            bool isBenchVueServiceRunning = false;
            string exePath = GetBenchVueOrServiceExePath(BenchVueDirectoryFullPath, RequiresBenchVueRunning);

            // Errors while reading or parsing versions are logged and ignored. A version outside
            // the range still ends the process inside CheckExeVersion.
            if (File.Exists(exePath))
            {
                try
                {
                    CheckExeVersion(exePath);
                }
                catch (Exception)
                {
                    Log("Error checking the exe version.");
                }
            }

            if (RequiresBenchVueRunning) isBenchVueShellRunning = Locator.BenchVueLocatorHelper.IsBenchVueShellProcessRunning();
            if (RequiresBenchVueServiceRunning) isBenchVueServiceRunning = Locator.BenchVueLocatorHelper.IsBenchVueServiceProcessRunning();

            bool found = false;
            bool launch = false;
            if ((RequiresBenchVueRunning && !isBenchVueShellRunning) || (RequiresBenchVueServiceRunning && !isBenchVueServiceRunning))
            {
                exePath = GetBenchVueOrServiceExePath(BenchVueDirectoryFullPath, RequiresBenchVueRunning);
                if (File.Exists(exePath))
                {
                    found = true;
                    launch = true;
                }

                // With no executable there is nothing to launch, so the user is told and the
                // process ends.
                if (found == false)
                {
                    Log("BenchVue path does not exist: " + exePath);
                    MessageBox.Show(Locator.Resources.Strings.Strings.NotInstalled);
                    ShutdownProcess();
                }
                if (launch == true)
                {
                    Log("Launching BenchVue: " + exePath);
                    // Launch BenchVue
                    ProcessStartInfo info = new ProcessStartInfo(exePath);
                    // Starts the executable with its own folder as the working directory, so paths
                    // relative to it work.
                    info.WorkingDirectory = Path.GetDirectoryName(exePath);
                    Process.Start(info);

                    // Wait for BenchVue and BenchVue Service processes to start up
                    TimeSpan maxWaitTime = TimeSpan.FromSeconds(30); // change this to determine max wait time
                    TimeSpan waitInterval = TimeSpan.FromSeconds(1); // change this to determine how often to check the process id
                    TimeSpan elapsedWaitTime = TimeSpan.FromSeconds(0);
                    DateTime before = DateTime.Now;
                    bool serviceWasRunning = false;
                    bool shellWasRunning = false;
                    bool startUpError = false;
                    // Polls about once a second for up to about 30 seconds. A required process
                    // seen running and then gone counts as a startup error. A process that never
                    // appears just lets the loop time out, and startup continues.
                    do
                    {
                        // Check if process is running
                        bool nowRunning;
                        if (RequiresBenchVueServiceRunning)
                        {
                            nowRunning = Keysight.BenchVue.Common.Locator.BenchVueLocatorHelper.IsBenchVueServiceProcessRunning();
                            // if running, then stopped
                            if (serviceWasRunning && !nowRunning)
                            {
                                startUpError = true;
                                break;
                            }
                            serviceWasRunning = nowRunning;
                        }

                        if (RequiresBenchVueRunning)
                        {
                            nowRunning = Keysight.BenchVue.Common.Locator.BenchVueLocatorHelper.IsBenchVueShellProcessRunning();
                            // if running, then stopped
                            if (shellWasRunning && !nowRunning)
                            {
                                startUpError = true;
                                break;
                            }
                            shellWasRunning = nowRunning;
                        }

                        // Stop waiting once every required process is running
                        if ((RequiresBenchVueRunning && shellWasRunning && RequiresBenchVueServiceRunning && serviceWasRunning) ||
                            (RequiresBenchVueRunning && shellWasRunning && !RequiresBenchVueServiceRunning) ||
                            (!RequiresBenchVueRunning && RequiresBenchVueServiceRunning && serviceWasRunning))
                            break;
                        // update elapsed wait time
                        elapsedWaitTime = DateTime.Now - before;
                        // wait till next check
                        System.Threading.Thread.Sleep(waitInterval);
                    }
                    while (elapsedWaitTime < maxWaitTime);


                    // Only the running-then-stopped case reaches here with startUpError set.
                    if (startUpError)
                    {
                        MessageBox.Show(Locator.Resources.Strings.Strings.UnableToStartBenchVue);
                        ShutdownProcess();
                    }
                }
            }
        }
        protected void CheckExeVersion(string exePath)
        {
            if (!string.IsNullOrEmpty(BenchVuePlatformVersion))
            {
                string minVersionString = null;
                string maxVersionString = null;

                // Parse out min and max version strings
                if (!BenchVuePlatformVersion.Contains("-"))
                {
                    minVersionString = BenchVuePlatformVersion;

                }
                else
                {
                    // More than one dash, as in "1-2-3", throws;
                    // CheckBenchVueIsInstalledAndRunning logs it and continues.
                    var versionRange = BenchVuePlatformVersion.Split('-');
                    if (versionRange.Length == 2)
                    {
                        minVersionString = versionRange[0];
                        maxVersionString = versionRange[1];
                    }
                    else
                    {
                        //invalid string
                        throw new Exception("Unexpected version string: " + BenchVuePlatformVersion);
                    }
                }

                // Grab the assembly version of the specified .exe file
                if (!File.Exists(exePath))
                {
                    throw new Exception("File not found when checking version: " + exePath);
                }

                FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(exePath);
                // The Version constructor throws if FileVersion is null or is not purely dotted
                // numbers, for example if it has a text suffix.
                Version exeVersion = new Version(versionInfo.FileVersion);

                // Determining min and max version values
                Version minVersion = null;
                Version maxVersion = null;
                // An empty part, as in "2.0-", leaves that bound null, so it is not checked.
                if (!string.IsNullOrEmpty(minVersionString)) { minVersion = new Version(minVersionString); }
                if (!string.IsNullOrEmpty(maxVersionString)) { maxVersion = new Version(maxVersionString); }

                if (exeVersion != null)
                {
                    if ((minVersion != null) && (exeVersion < minVersion))
                    {
                        string versionMessage = string.Format(Locator.Resources.Strings.Strings.BenchVueMinRequired, minVersionString);
                        Log(versionMessage);
                        MessageBox.Show(versionMessage, Locator.Resources.Strings.Strings.BenchVueMinRequiredCaption);
                        this.ShutdownProcess();
                    }

                    if ((maxVersion != null) && (exeVersion > maxVersion))
                    {
                        string versionMessage = string.Format(Locator.Resources.Strings.Strings.BenchVueRequired);
                        Log(versionMessage);
                        MessageBox.Show(versionMessage, Locator.Resources.Strings.Strings.BenchVueRequiredCaption);
                        this.ShutdownProcess();
                    }
                }
            }
        }
        /// <summary>
        /// Kill ends the whole process at once, without running the application's normal shutdown
        /// code.
        /// </summary>
        protected void ShutdownProcess()
        {
            Process.GetCurrentProcess().Kill();
        }
        /// <summary>
        /// Get either BenchVue or BenchVueService executable path.  If shell == true, then BenchVue path is returned.
        /// </summary>
        /// <param name="benchVueInstallDir"></param>
        /// <param name="shell"></param>
        /// <returns></returns>
        protected string GetBenchVueOrServiceExePath(string benchVueInstallDir, bool shell)
        {
            string exePath = null;

            if (shell)
            {
                // The shell and service sit in the same Platform subfolders that IgnoredFolders
                // keeps out of the assembly walk.
                exePath = Path.Combine(benchVueInstallDir, "Platform\\BenchVue\\Keysight BenchVue.exe");
            }
            else
            {
                exePath = Path.Combine(benchVueInstallDir, "Platform\\Service\\Keysight BenchVue Service.exe");
            }

            return exePath;
        }

        /// <summary>
        /// Prefers the folder two levels above a running service executable. The
        /// AssemblyResolveType strategies are tried only when no service is running or the probe
        /// throws. An empty executable path makes GetDirectoryName throw, which also leads to the
        /// strategies. A running service whose derived folder does not exist leaves the path unset
        /// without trying strategies, and OnStartup then fails.
        /// </summary>
        protected void DetermineBenchVueInstallDir()
        {
            bool tryUsingAssemblyResolverType = false;

            try
            {
                // Try to find a running service process
                // This is preferred since it indicates that BenchVue may have been installed by a user
                // using a non-administrator installation.
                bool isBenchVueServiceProcessRunning = BenchVueLocatorHelper.IsBenchVueServiceProcessRunning();
                if (!isBenchVueServiceProcessRunning)
                {
                    Log("Unable to find Keysight BenchVue Service process running.  Will search for BenchVue directory.");
                    tryUsingAssemblyResolverType = true;
                }
                else
                {
                    // Found a running service process. Calculate BenchVue directory based on running service process.
                    Log("Found Keysight BenchVue Service process running.  Using running service process BenchVue directory for assembly resolution. ");
                    Process serviceProcess = BenchVueLocatorHelper.GetBenchVueServiceProcess();
                    string serviceProcessFileName = GetProcessExecutablePath(serviceProcess);

                    if (string.IsNullOrEmpty(serviceProcessFileName))
                    {
                        Log("Error: Keysight BenchVue Service process filename is empty.");
                    }
                    Log("Keysight BenchVue Service process filename: " + serviceProcessFileName);

                    string serviceProcessDirectory = Path.GetDirectoryName(serviceProcessFileName);
                    // Example: a service at D:\X\Platform\Service\svc.exe gives
                    // D:\X\Platform\Service\..\..\, which names D:\X without being normalized.
                    string installDir = Path.Combine(serviceProcessDirectory, "..\\..\\");

                    if (Directory.Exists(installDir))
                    {
                        this.BenchVueDirectoryFullPath = installDir;
                    }
                    else
                    {
                        Log("Unable to find BenchVue directory based on running BenchVue process: " + installDir);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex.ToString());
                tryUsingAssemblyResolverType = true;
            }

            if (tryUsingAssemblyResolverType)
            {
                string directory = null;
                // Each pass runs the current strategy. On failure, FallbackOnAssemblyResolve
                // changes AssemblyResolveType, so a later if block in the same pass runs when the
                // next strategy appears further down this code. Success leaves the loop with
                // break, IsResolveTypeValid turning false stops it, and with fallback disabled
                // only one pass is made.
                while (IsResolveTypeValid)
                {
                    if (this.AssemblyResolveType == AssemblyResolveType.Auto)
                    {
                        try
                        {
                            Log("Trying AssemblyResolveType.Auto");
                            // Searches outward from the process's current directory for the folder
                            // holding the service executable; a search exception is caught below
                            // and treated as a failure.
                            directory = SearchForBenchVueServiceFromPath(Environment.CurrentDirectory);

                            if (!string.IsNullOrEmpty(directory))
                            {
                                // Two levels up from the service folder, matching the layout used
                                // for a running service.
                                string installDir = Path.Combine(directory, "..\\..\\");
                                if (Directory.Exists(installDir))
                                {
                                    this.BenchVueDirectoryFullPath = installDir;
                                    break;
                                }
                                else
                                {
                                    Log("Unable to find BenchVue directory based on running BenchVue process: " + installDir);
                                }
                            }
                            else
                            {
                                FallbackOnAssemblyResolve();
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(ex.ToString());
                            FallbackOnAssemblyResolve();
                        }
                    }
                    if (this.AssemblyResolveType == AssemblyResolveType.EnvironmentVariable)
                    {
                        try
                        {
                            Log("Trying AssemblyResolveType.EnvironmentVariable");
                            // Reads only the machine-level variable, not user or process
                            // variables.
                            directory = Environment.GetEnvironmentVariable(this.BenchVueDirectoryEnvVar, EnvironmentVariableTarget.Machine);
                            if (string.IsNullOrEmpty(directory) ||
                                !Directory.Exists(directory))
                            {
                                Log("EnvironmentVariable: Unable to find directory");
                                FallbackOnAssemblyResolve();
                            }
                            else
                            {
                                this.BenchVueDirectoryFullPath = directory;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(ex.ToString());
                            FallbackOnAssemblyResolve();
                        }
                    }
                    if (this.AssemblyResolveType == AssemblyResolveType.Directory)
                    {
                        try
                        {
                            Log("Trying AssemblyResolveType.Directory");
                            if (string.IsNullOrEmpty(this.BenchVueDirectory))
                                throw new Exception("BenchVueDirectory: BenchVueDirectory is not set.");

                            string exeDirPath;
                            // A relative BenchVueDirectory is resolved against the entry
                            // executable's folder: the default ..\..\ from C:\A\B\bin gives
                            // C:\A\B\bin\..\..\, which names C:\A.
                            if (!Path.IsPathRooted(this.BenchVueDirectory))
                                exeDirPath = Path.Combine(EntryExeDirectory, this.BenchVueDirectory);
                            else
                                exeDirPath = this.BenchVueDirectory;

                            if (!Directory.Exists(exeDirPath))
                            {
                                Log("Directory: Unable to find common directory. " + exeDirPath);
                                FallbackOnAssemblyResolve();
                            }
                            else
                            {
                                this.BenchVueDirectoryFullPath = exeDirPath;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Log(ex.ToString());
                            FallbackOnAssemblyResolve();

                        }
                    }
                    if (this.AssemblyResolveType == AssemblyResolveType.UserPrompt)
                    {
                        try
                        {
                            Log("Trying AssemblyResolveType.UserPrompt");

                            // Cancel at either dialog, or a folder that does not exist, falls
                            // through to FallbackOnAssemblyResolve. UserPrompt is last in the
                            // default order, so that ends the search.
                            var result = System.Windows.MessageBox.Show(Locator.Resources.Strings.Strings.UnableToFindBenchVueLocatePrompt, Locator.Resources.Strings.Strings.UnableToFindBenchVueLocatePromptCaption, System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning, MessageBoxResult.OK);

                            if (result == MessageBoxResult.OK)
                            {

                                System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();

                                if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                                {
                                    if (!string.IsNullOrEmpty(dlg.SelectedPath) &&
                                         Directory.Exists(dlg.SelectedPath))
                                    {
                                        this.BenchVueDirectoryFullPath = dlg.SelectedPath;
                                        break;
                                    }
                                }
                            }
                            FallbackOnAssemblyResolve();
                        }
                        catch (Exception ex)
                        {
                            // Unlike the other strategies, an exception here turns resolution off
                            // at once instead of moving to the next strategy.
                            Log(ex.ToString());
                            IsResolveTypeValid = false;
                        }
                    }
                    // With fallback disabled, FallbackOnAssemblyResolve never changes the
                    // strategy, so one pass is all that runs.
                    if (!AllowFallbackResolveType)
                    {
                        break;
                    }

                }
            }
        }
        /// <summary>
        /// Returns the folder that holds the service executable, or null when none is found.
        /// </summary>
        protected string SearchForBenchVueServiceFromPath(string currentPath)
        {
            string benchVueServiceDirectory = SearchDownForBenchVueServiceFromPath(currentPath, currentPath, 0);
            if (benchVueServiceDirectory != null)
            {
                return benchVueServiceDirectory;
            }
            return null;
        }
        /// <summary>
        /// Depth-first search of currentPath and all its descendants, skipping the child equal to
        /// lastPath. Children are visited in the reverse of the order Directory.GetDirectories
        /// returns. foldersSearchedCount is passed by value, so increments here do not reach the
        /// caller. An unreadable folder throws out of the whole search.
        /// </summary>
        protected string SearchUpForBenchVueServiceFromPath(string currentPath, string lastPath, int foldersSearchedCount)
        {
            if (!Directory.Exists(currentPath))
            {
                throw new Exception("Directory not found " + currentPath);
            }
            if (IsBenchVueServiceInFolder(currentPath))
            {
                return currentPath;
            }

            // Get all child directories and search
            var childDirs = Directory.GetDirectories(currentPath);
            //
            // Iterate through the list in reverse order so that the 
            // last modified directories are checked first.
            for (int i = childDirs.Length - 1; i >= 0; i--)
            {
                var dir = childDirs[i];
                // Skips the branch the search has just come from, so a subtree already searched is
                // not searched again.
                if (string.IsNullOrEmpty(lastPath) || lastPath != dir)
                {
                    string benchVueServiceDirectory = SearchUpForBenchVueServiceFromPath(dir, currentPath, foldersSearchedCount);
                    if (benchVueServiceDirectory != null)
                    {
                        return benchVueServiceDirectory;
                    }
                }
            }

            foldersSearchedCount += childDirs.Length;
            if (foldersSearchedCount > MaximumSearchFolders)
            {
                return null;
            }
            return null;
        }
        /// <summary>
        /// Walks toward the root: it checks currentPath, fully searches each child subtree except
        /// the one it came from (lastPath), then repeats on the parent. Example: starting at C:\a\b
        /// it checks b and its subtrees, then C:\a and a's other children, and so on upward.
        /// </summary>
        protected string SearchDownForBenchVueServiceFromPath(string currentPath, string lastPath, int foldersSearchedCount)
        {
            if (!Directory.Exists(currentPath))
            {
                throw new Exception("Directory not found " + currentPath);
            }

            if (IsBenchVueServiceInFolder(currentPath))
            {
                return currentPath;
            }

            string benchVueServiceDirectory;
            // Search Up from current directory because it's faster than searching down.
            // It's faster than searching down because most child folders don't have any child folders.
            // This method searches down recursively through all child folders.
            // The navigate up search method recursively only a few child folders up, which is faster.
            var childDirs = Directory.GetDirectories(currentPath);
            // Same reverse order over the listed children as in
            // SearchUpForBenchVueServiceFromPath.
            for (int i = childDirs.Length - 1; i >= 0; i--) // search last modified first
            {
                var dir = childDirs[i];
                if (string.IsNullOrEmpty(lastPath) || lastPath != dir)
                {
                    benchVueServiceDirectory = SearchUpForBenchVueServiceFromPath(dir, currentPath, foldersSearchedCount);
                    if (benchVueServiceDirectory != null)
                    {
                        return benchVueServiceDirectory;
                    }
                }
            }
            // The count includes only children listed at this level and the levels below it on the
            // way up, not folders visited inside subtrees. Once it exceeds MaximumSearchFolders,
            // the upward walk stops with null.
            foldersSearchedCount += childDirs.Length;
            if (foldersSearchedCount > MaximumSearchFolders)
            {
                return null;
            }


            // Go to the parent folder and search
            var parentDir = Directory.GetParent(currentPath);
            if (parentDir.Root == parentDir)
            {
                return null;
            }
            string parentPath = parentDir.FullName;
            // Passing currentPath as lastPath stops the parent from searching this folder's
            // subtree again.
            return SearchDownForBenchVueServiceFromPath(parentPath, currentPath, foldersSearchedCount);
        }
        /// <summary>
        /// Exact, case-sensitive comparison of file names, with no search below path.
        /// </summary>
        protected bool IsBenchVueServiceInFolder(string path)
        {
            string[] files = Directory.GetFiles(path);
            foreach (var item in files)
            {
                if (Path.GetFileName(item) == "Keysight BenchVue Service.exe")
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// MainModule can throw, for example without access rights or when a 32-bit process reads a
        /// 64-bit one. The fallback asks WMI for every process's ExecutablePath and picks the one
        /// with the same id. Returns an empty string when neither finds a path.
        /// </summary>
        protected string GetProcessExecutablePath(Process process)
        {
            try
            {
                return process.MainModule.FileName;
            }
            catch
            {
                string query = "SELECT ExecutablePath, ProcessID FROM Win32_Process";
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);

                foreach (ManagementObject item in searcher.Get())
                {
                    object id = item["ProcessID"];
                    object path = item["ExecutablePath"];

                    // WMI leaves ExecutablePath null for processes it cannot read, so those rows
                    // are skipped.
                    if (path != null)
                    {
                        if (id.ToString() == process.Id.ToString())
                        {
                            return path.ToString();
                        }
                    }
                }
            }

            return "";
        }
        /// <summary>
        /// Reads the default value of the WPF design-mode property, which is true inside a XAML
        /// designer and false at run time.
        /// </summary>
        protected bool IsInDesignMode
        {
            get
            {
                return (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(DependencyObject)).DefaultValue;
            }
        }
        /// <summary>
        /// Formats the message with args, prefixes it with the local date and time, and writes it
        /// only when IsLogEnabled is on. Any exception, including a formatting error, is swallowed.
        /// </summary>
        protected void Log(string message, params object[] args)
        {
            try
            {
                string msg = string.Format("{0} {1} {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToLongTimeString(), string.Format(message, args));
                // Add timestamp
                if (IsLogEnabled)
                {
                    LightLog.Log(msg);
                }
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        /// <summary>
        /// Each call adds another registration.
        /// </summary>
        public void AttachAssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }
        /// <summary>
        /// Removal works with a new delegate because delegates with the same target and method
        /// compare equal; one call removes one registration.
        /// </summary>
        public void DettachAssemblyResolver()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= new ResolveEventHandler(CurrentDomain_AssemblyResolve);
        }
        protected Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            if (IsInDesignMode)
            { return null; } // Assembly resolver doesn't work in design mode

            if (!IsResolveTypeValid)
            {
                Log("No assembly resolver setup");
                return null;
            }

            string assemblyFullPath = null;
            string assemblyNameWithExtension = args.Name;
            try
            {
                if (IsInitialized)
                {
                    //--------- Code to resolve assemblies ------
                    AssemblyInfo info = ResolveAssembly(assemblyNameWithExtension);
                    if (info != null)
                    {
                        assemblyFullPath = info.PathName;
                    }
                    if (!string.IsNullOrEmpty(assemblyFullPath))
                    {
                        // Log for debugging purposes
                        Log("\r\n     Resolving: " + assemblyNameWithExtension + "\r\n         Found: " + (info.AssemblyName != null ? info.AssemblyName.FullName : "(AssemblyName is null)") + "\r\n          File: " + assemblyFullPath);
                        // LoadFile loads from this exact path, and the loaded assembly's own
                        // dependencies come back through this same handler.
                        var assembly = Assembly.LoadFile(assemblyFullPath);
                        return assembly;
                    }
                    bool isResourceFile = assemblyNameWithExtension.ToLowerInvariant().Contains(".resources");
                    if (!isResourceFile)
                    {
                        Log((!isResourceFile ? "***** " : "") + "Unable to resolve " + assemblyNameWithExtension);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here, such as a file that cannot be read as an assembly, are logged and
                // the request returns null.
                Log(ex.Message);
            }

            return null;
        }
        /// <summary>
        /// Moves AssemblyResolveType to the entry after its first occurrence in
        /// AssemblyResolveFallbackOrder. Example with the default order: EnvironmentVariable
        /// becomes Directory, while UserPrompt, being last, sets IsResolveTypeValid to false. A
        /// type that is not in the order also sets it false.
        /// </summary>
        protected void FallbackOnAssemblyResolve()
        {
            if (!AllowFallbackResolveType) return;
            if (AssemblyResolveFallbackOrder == null) return;

            int index = -1;

            for (int i = 0; i < AssemblyResolveFallbackOrder.Length; i++)
            {
                if (AssemblyResolveFallbackOrder[i] == this.AssemblyResolveType)
                {
                    index = i + 1;
                    break;
                }
            }

            if ((index >= 0) && (index < (AssemblyResolveFallbackOrder.Length)))
            {
                this.AssemblyResolveType = AssemblyResolveFallbackOrder[index];
            }
            else
            {
                IsResolveTypeValid = false;
            }
        }
        /// <summary>
        /// No duplicate check; each call adds one entry, even for a path already in the list.
        /// </summary>
        public void AddLocalAssemblyDirectory(string directory)
        {
            this.LocalAssemblyDirectories.Add(directory);
        }
        public void RemoveLocalAssemblyDirectory(string directory)
        {
            this.LocalAssemblyDirectories.Remove(directory);
        }
        public void ClearLocalAssemblyDirectories()
        {
            this.LocalAssemblyDirectories.Clear();
        }


        /// <summary>
        /// Entry assembly data captured by InitAssemblyResolverManager and handed to the
        /// four-argument ResolveAssembly.
        /// </summary>
        protected string CurrentAssemblyFullName { get; set; }
        protected PortableExecutableKinds CurrentAssemblyPortableExecutableKind { get; set; }
        protected ImageFileMachine CurrentAssemblyImageFileMachine { get; set; }
        /// <summary>
        /// The Match* flags choose which parts of an assembly name ResolveAssembly compares.
        /// </summary>
        protected bool MatchVersion { get; set; }
        protected bool MatchBenchVueVersion { get; set; }
        protected bool MatchCulture { get; set; }
        protected bool MatchPublicKey { get; set; }

        /// <summary>
        /// Runs first in the constructor. Assembly version matching is off; culture, public key and
        /// the folder-derived version are matched.
        /// </summary>
        private void ConstructAssemblyResolverManager()
        {
            MatchBenchVueVersion = true;
            MatchVersion = false;
            MatchCulture = true;
            MatchPublicKey = true;
        }
        /// <summary>
        /// When no search paths exist, it uses the Common folder two levels above the entry
        /// executable. It then records the entry assembly's name and PE kind and walks the folders.
        /// It requires an entry assembly.
        /// </summary>
        protected void InitAssemblyResolverManager()
        {
            if (this.AssemblySearchPaths == null)
            {
                string directory = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "..\\..\\");
                this.AssemblySearchPaths = new string[] { Path.Combine(directory, "Common") };
            }

            Assembly currentLoadedAssembly = Assembly.GetEntryAssembly();
            CurrentAssemblyFullName = currentLoadedAssembly.FullName;
            Module currentModule = currentLoadedAssembly.ManifestModule;

            PortableExecutableKinds peKind;
            ImageFileMachine machine;
            // The PE kind and machine describe the entry module; they are stored for
            // ResolveAssembly.
            currentModule.GetPEKind(out peKind, out machine);

            CurrentAssemblyPortableExecutableKind = peKind;
            CurrentAssemblyImageFileMachine = machine;

            WalkAssemblyFolders();
        }
        /// <summary>
        /// Rebuilds the cache from scratch. A failing root is logged and the remaining roots are
        /// still walked.
        /// </summary>
        protected void WalkAssemblyFolders()
        {
            AssemblyInfos = new List<AssemblyInfo>();
            foreach (var searchPath in this.AssemblySearchPaths)
            {
                try
                {
                    DoWalkAssemblyFolderRecursive(searchPath);
                }
                catch (Exception ex)
                {
                    Log(ex.ToString());
                }
            }
        }
        /// <summary>
        /// Caches every .exe and .dll under path and its subfolders without loading them;
        /// AssemblyName is read later, on demand, in ResolveAssembly. A failing subfolder is logged
        /// and skipped.
        /// </summary>
        protected void DoWalkAssemblyFolderRecursive(string path)
        {

            bool ignore = false;
            if (this.IgnoredFolders != null)
            {
                foreach (string item in this.IgnoredFolders)
                {
                    // The suffix test ignores case and does not check segment boundaries, so a
                    // path ending in MyPlatform\BenchVue is also skipped.
                    if (path.ToLowerInvariant().EndsWith(item.ToLowerInvariant()))
                    {
                        ignore = true;
                        break;
                    }
                }
            }
            if (Directory.Exists(path) && !ignore)
            {
                var files = Directory.GetFiles(path);
                foreach (var item in files)
                {
                    string ext = Path.GetExtension(item).ToLowerInvariant();
                    if (ext == ".exe" || ext == ".dll")
                    {
                        AssemblyInfo info = new AssemblyInfo();
                        info.NameWithExtension = Path.GetFileName(item);
                        info.NameWithoutExtension = Path.GetFileNameWithoutExtension(item);
                        info.Path = path;
                        info.PathName = item;
                        info.AssemblyName = null;

                        try
                        {
                            // The version comes from the folder path. On failure it stays null,
                            // which ResolveAssembly accepts for any requested version.
                            info.BenchVueVersion = GetBenchVueVersion(path);
                        }
                        catch (Exception)
                        {
                        }

                        AssemblyInfos.Add(info);
                    }

                }

                var subDirectories = Directory.GetDirectories(path);
                foreach (var subDirectory in subDirectories)
                {
                    try
                    {
                        DoWalkAssemblyFolderRecursive(subDirectory);
                    }
                    catch (Exception ex)
                    {
                        Log(ex.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Returns the name of the folder directly below the first segment named Common, or
        /// Internal if no Common segment gives a result. Example: C:\Inst\Common\X\lib gives X. The
        /// walk root C:\Inst\Common itself gives null, so files directly in Common carry no
        /// version.
        /// </summary>
        protected string GetBenchVueVersion(string path)
        {
            //If the same Locator is included with different versions of BenchVue - Then we will need to implement the following logic:
            //Determine BenchVue version by examining the path.
            string benchVueVersion = null;

            string[] folderNames = new string[] { "common", "internal" };
            foreach (var folderName in folderNames)
            {
                if (path.ToLowerInvariant().Contains(folderName))
                {
                    bool foundFolderName = false;
                    string assembledPath = "";
                    // Each step jumps i to the next separator and takes the prefix up to it, so
                    // assembledPath grows one segment at a time; when no separator is left, the
                    // whole path is used.
                    for (int i = 0; i < path.Length; i++)
                    {
                        i = path.IndexOf(Path.DirectorySeparatorChar, i);
                        if (i < 0) { i = path.Length; }
                        assembledPath = path.Substring(0, i);
                        string[] splitPath = assembledPath.Split(Path.DirectorySeparatorChar);

                        if (splitPath != null)
                        {
                            if (foundFolderName == true)
                            {
                                // The segment after the Common or Internal folder is taken as the
                                // version only if it names a directory.
                                var attributes = File.GetAttributes(assembledPath);
                                if ((attributes & FileAttributes.Directory) != 0)
                                {
                                    //It is a folder
                                    benchVueVersion = splitPath.Last();
                                    break;
                                }
                                else
                                {
                                    //It isn't a folder. Keep looking.
                                    foundFolderName = false;
                                }
                            }
                        }

                        if (splitPath != null)
                        {
                            if (splitPath.Last().ToLowerInvariant() == folderName)
                            {
                                foundFolderName = true;
                            }
                        }
                    }
                }
                if (benchVueVersion != null) break;
            }
            return benchVueVersion;
        }
        protected AssemblyInfo ResolveAssembly(string assemblyFullName)
        {
            return ResolveAssembly(this.CurrentAssemblyFullName, this.CurrentAssemblyPortableExecutableKind, this.CurrentAssemblyImageFileMachine, assemblyFullName);
        }
        /// <summary>
        /// Scans the cache in order and returns the first entry whose file name without extension
        /// equals the requested simple name, ignoring case, and that passes the checks below.
        /// Version, culture and public key are compared only when enabled and present in the
        /// request. With the default settings MatchVersion is off, so the first branch below is
        /// always taken.
        /// </summary>
        protected AssemblyInfo ResolveAssembly(string currentAssemblyFullName, PortableExecutableKinds currentAssemblyProcessorType, ImageFileMachine currentAssemblyImageFileMachine, string assemblyFullName)
        {
            bool matchVersion = MatchVersion;
            bool matchCulture = MatchCulture;
            bool matchPublicKey = MatchPublicKey;

            // If the requested name does not specify a Version, CultureInfo or public key, then don't compare those fields.

            var requestedAssemblyName = new System.Reflection.AssemblyName(assemblyFullName);

            // Example: a bare request "Foo" has no version, culture or key, so only the name, the
            // folder version and the architecture are compared.
            if (requestedAssemblyName.Version == null)
                matchVersion = false;

            if (requestedAssemblyName.CultureInfo == null)
                matchCulture = false;

            // A display name carrying only a PublicKeyToken leaves GetPublicKey null, so in that
            // case the key is not compared.
            if (requestedAssemblyName.GetPublicKey() == null)
                matchPublicKey = false;

            bool match = false;

            foreach (var item in this.AssemblyInfos)
            {
                if (String.Compare(requestedAssemblyName.Name, item.NameWithoutExtension, true) == 0)
                {
                    // Reads the file's AssemblyName once and keeps it on the cache entry. A file
                    // that is not a managed assembly throws here, and that ends this lookup in the
                    // handler's catch.
                    if (item.AssemblyName == null) { item.AssemblyName = System.Reflection.AssemblyName.GetAssemblyName(item.PathName); }
                    AssemblyName candidateAssemblyName = item.AssemblyName;

                    //first check if the BenchVue version matches
                    bool benchVueVersionMatch = true;
                    // An entry with no folder version, such as a file directly in a search root,
                    // passes this check.
                    if (this.MatchBenchVueVersion && !string.IsNullOrEmpty(item.BenchVueVersion))
                    {
                        benchVueVersionMatch = this.BenchVueVersion == item.BenchVueVersion;
                    }
                    if (!benchVueVersionMatch)
                    {
                        continue;
                    }

                    if (!matchVersion || !matchCulture || !matchPublicKey)
                    {
                        // Check if the requested assembly matches the candidate assembly
                        bool isSameVersion = matchVersion ? requestedAssemblyName.Version.Equals(candidateAssemblyName.Version) : true;
                        bool isSameCulture = matchCulture ? requestedAssemblyName.CultureInfo.Equals(candidateAssemblyName.CultureInfo) : true;
                        bool isSameKeyPair = matchPublicKey ? requestedAssemblyName.GetPublicKey().SequenceEqual(candidateAssemblyName.GetPublicKey()) : true;
                        match = isSameVersion && isSameCulture && isSameKeyPair;

                        // Check if the architecture of the assembly is compatible with the current process
                        bool architectureMatches = false;
                        // A 64-bit process accepts Amd64, MSIL and IA64 candidates; a 32-bit
                        // process accepts X86 and MSIL.
                        if (Environment.Is64BitProcess)
                        {
                            if (candidateAssemblyName.ProcessorArchitecture == ProcessorArchitecture.Amd64 ||
                                candidateAssemblyName.ProcessorArchitecture == ProcessorArchitecture.MSIL ||
                                candidateAssemblyName.ProcessorArchitecture == ProcessorArchitecture.IA64)
                            {
                                architectureMatches = true;
                            }
                        }
                        else
                        {
                            if (candidateAssemblyName.ProcessorArchitecture == ProcessorArchitecture.X86 ||
                                candidateAssemblyName.ProcessorArchitecture == ProcessorArchitecture.MSIL)
                            {
                                architectureMatches = true;
                            }
                        }

                        match = match && architectureMatches;
                    }
                    else
                    {
                        // name, version, and culture must match exactly.
                        match = candidateAssemblyName.Equals(requestedAssemblyName);
                    }

                    if (match)
                    {
                        return item;
                    }
                }
            }
            return null;
        }
    }
}
