using System;
using System.IO;
using System.Runtime.Versioning;

namespace Keysight.BenchVue.Common.Locator
{
    /// <summary>
    /// This describes one assembly found on disk. ToString gives PathName, so lists and logs show
    /// the full file path.
    /// </summary>
    public class AssemblyInfo
    {
        public string NameWithExtension;
        public string NameWithoutExtension;
        public string PathName;
        public string Path;
        public System.Reflection.AssemblyName AssemblyName;
        public string BenchVueVersion;

        public override string ToString()
        {
            return PathName;
        }
    }

    /// <summary>
    /// Locating static helper functions where Keysight BenchVue Software is installed
    /// </summary>
    internal class BenchVueLocatorHelper
    {
        #region Constants

        public const string KeysightSoftwareRegistryPath = @"SOFTWARE\Keysight"; // the Keysight registry path
        public const string BenchVueRegistryNode = "BenchVue"; // the registry node where keysight installs its Shell
        public const string BenchApplicationPluginsRegistryNode = "ApplicationPlugins"; // the registry node for the application plugins
        public const string BenchConnectivityServiceRegistryNode = "ConnectivityService"; // the registry node where keysight installs its connectivity service
        public const string InstallLocationRegistryValue = "InstallLocation";  // the registry value where the installation location is stored
        public const string CurrentVersionRegistryValue = "CurrentVersion"; //for connectivity service also used for ShellInfo
        public const string AssemblyNameRegistryValue = "AssemblyName";  

        public const string BenchVueLauncherExecutableName = @"Keysight BenchVue Launcher.exe"; 
        public const string BenchVueShellExeName = @"Keysight BenchVue.exe";
        public const string BenchVueShellRelativePathFromRoot = @"Platform\BenchVue\Keysight BenchVue.exe";
        public const string BenchVueServiceExeName = @"Keysight BenchVue Service.exe";
        public const string BenchVueServiceRelativePathFromRoot = @"Platform\Service\Keysight BenchVue Service.exe";

        #endregion


        #region Properties

        /// <summary>
        /// Holds the registry key opening to HKLM\SOFTWARE\Keysight\BenchVue
        /// </summary>
        private static Microsoft.Win32.RegistryKey GetBenchRegistryKey
        {
            get
            {
                // The key stays null when either key is missing or opening fails, so callers must
                // check for null.
                Microsoft.Win32.RegistryKey regKey = null;

                try
                {
                    Microsoft.Win32.RegistryKey localMachine = Microsoft.Win32.Registry.LocalMachine;
                    // Both keys are opened read-only, so no write access to HKLM is needed.
                    Microsoft.Win32.RegistryKey key = localMachine.OpenSubKey(KeysightSoftwareRegistryPath, false);
                    if (key != null)
                    {
                        regKey = key.OpenSubKey(BenchVueRegistryNode, false);
                    }
                }
                catch { }
                return regKey;
            }
        }

        /// <summary>
        /// Is BenchVue Installed
        /// </summary>
        public static bool IsBenchVueInstalled
        {
            get
            {
                bool retVal = false;

                try
                {
                    // Installed means the ConnectivityService key exists and its InstallLocation
                    // names an existing file; any exception also gives false.
                    Microsoft.Win32.RegistryKey key = GetBenchRegistryKey;
                    if (key == null)
                    {
                        return retVal;
                    }

                    Microsoft.Win32.RegistryKey serviceKey = key.OpenSubKey(BenchConnectivityServiceRegistryNode);

                    if (serviceKey == null)
                    {
                        return retVal;
                    }

                    // InstallLocation holds the path of the service file itself, not a folder.
                    // File.Exists is false for a directory, so a folder value reports not
                    // installed.
                    string installValue = serviceKey.GetValue(InstallLocationRegistryValue, "").ToString();  //use a non null value to avoid error
                    if (string.IsNullOrEmpty(installValue))
                    {
                        return retVal;
                    }

                    if (File.Exists(installValue) == false)
                    {
                        return retVal;
                    }

                    retVal = true;
                }
                catch { }

                return retVal;
            }
        }


        /// <summary>
        /// Running means the ConnectivityService AssemblyName value is set and some normalised
        /// process name equals it.
        /// </summary>
        public static bool IsBenchVueServiceRunningFromRegistry
        {
            get
            {
                bool retVal = false;

                try
                {
                    Microsoft.Win32.RegistryKey key = GetBenchRegistryKey;
                    if (key == null)
                    {
                        return retVal;
                    }

                    Microsoft.Win32.RegistryKey serviceKey = key.OpenSubKey(BenchConnectivityServiceRegistryNode);

                    if (serviceKey == null)
                    {
                        return retVal;
                    }

                    // A match needs this value to equal the normalised process name with .exe
                    // appended, ignoring case.
                    string assemblyNameValue = serviceKey.GetValue(AssemblyNameRegistryValue, "").ToString();  //use a non null value to avoid error
                    if (string.IsNullOrEmpty(assemblyNameValue))
                    {
                        return retVal;
                    }

                    //otherwise, we have valid registry - need to look for process separately
                    System.Diagnostics.Process[] processCollection = System.Diagnostics.Process.GetProcesses();

                    // Example of the normalisation: Keysight BenchVue Service.vshost becomes
                    // Keysight BenchVue Service.exe. Any exception, such as from a process that
                    // exits mid-scan, ends the loop and leaves false.
                    foreach (System.Diagnostics.Process process in processCollection)
                    {
                        string processName = process.ProcessName;

                        // The .vshost suffix is stripped so the Visual Studio hosting process
                        // counts as the real one.
                        if (processName.Contains(".vshost"))  //( just if visual studio
                        {
                            processName = processName.Replace(".vshost", "");
                        }

                        // Only " Console" with its leading space is removed; a name holding
                        // Console without that space stays unchanged.
                        if (processName.Contains("Console"))
                        {
                            processName = processName.Replace(" Console", "");
                        }

                        // Process.ProcessName never includes the extension, so .exe is appended
                        // for nearly every process.
                        if (processName.Contains(".exe") == false)  //add .exe back, service exe and assemblyname in registry do not have .exe
                        {
                            processName = processName + ".exe";
                        }

                        // The comparison ignores case, and the first match ends the scan.
                        if (string.Compare(processName, assemblyNameValue, true) == 0) //this is the BenchVue service
                        {
                            retVal = true;
                            break;
                        }

                    }

                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e.Message);
                }


                return retVal;
            }

        }

        /// <summary>
        /// This launches BenchVue, waits 20 seconds and returns the result of 
        /// whether it launched the BenchVue Service
        /// </summary>
        /// <returns>Returns if the ConnectivityService is running</returns>
        public static bool LaunchBenchVue()
        {
            // This blocks the calling thread for 20 s whenever a path is found. The result
            // reflects only the later service check, not whether the shell itself started.
            bool retVal = false;

            // A missing exe makes Process.Start throw, and the catch turns that into false.
            try
            {
                // get BenchVue executable
                string benchVueShellExecutable = GetBenchVueExecutablePath;
                if (string.IsNullOrEmpty(benchVueShellExecutable))
                {
                    return retVal;
                }

                // Launch the application
                System.Diagnostics.Process.Start(benchVueShellExecutable);

                // wait 20 seconds
                System.Threading.Thread.Sleep(20000);

                // test if it is running
                retVal = IsBenchVueServiceRunningFromRegistry;
            }
            catch (Exception) { }

            return retVal;
        }

        /// <summary>
        /// Gets the location of where Keysight BenchVue Service is located.
        /// </summary>
        public static string GetBenchVueServiceDirectoryPath
        {
            get
            {
                // An empty string, never null, is the failure value here and in every path
                // property built on it.
                string retVal = "";

                try
                {
                    Microsoft.Win32.RegistryKey key = GetBenchRegistryKey;
                    if (key == null)
                    {
                        return retVal;
                    }

                    Microsoft.Win32.RegistryKey serviceKey = key.OpenSubKey(BenchConnectivityServiceRegistryNode);

                    if (serviceKey == null)
                    {
                        return retVal;
                    }

                    string installValue = serviceKey.GetValue(InstallLocationRegistryValue, "").ToString();  //use a non null value to avoid error
                    if (string.IsNullOrEmpty(installValue))
                    {
                        return retVal;
                    }

                    if (File.Exists(installValue) == false)
                    {
                        return retVal;
                    }

                    // The service folder is the parent of the InstallLocation file, e.g.
                    // C:\BV\Service\svc.exe gives C:\BV\Service.
                    DirectoryInfo parentInfo = Directory.GetParent(installValue);

                    if (parentInfo != null)
                    {
                        retVal = parentInfo.FullName;
                    }
                }
                catch { }

                return retVal;
            }
        }


        /// <summary>
        /// Gets the installation path of the BenchVue Executable
        /// </summary>
        public static string GetBenchVueExecutablePath
        {
            get
            {
                string retVal = "";

                try
                {
                    retVal = GetBenchVueServiceDirectoryPath;  //get the service directory path
                    if (!string.IsNullOrEmpty(retVal))
                    {
                        // Path.Combine keeps the ".." segment: C:\BV\Service becomes
                        // C:\BV\Service\..\Platform\BenchVue\Keysight BenchVue.exe. The file is
                        // not checked for existence.
                        retVal = System.IO.Path.Combine(retVal, @"..\Platform\BenchVue\Keysight BenchVue.exe");
                    }
                }
                catch { }

                return retVal;
            }
        }


        /// <summary>
        /// Gets the Keysight BenchVue Tools Application Location
        /// </summary>
        public static string GetBenchVueToolDirectoryPath
        {
            get
            {
                string retVal = "";

                try
                {
                    retVal = GetBenchVueServiceDirectoryPath;  //get the service directory path
                    if (!string.IsNullOrEmpty(retVal))
                    {
                        // This gives the Tools folder beside the service folder, neither
                        // normalised nor checked for existence.
                        retVal = System.IO.Path.Combine(retVal, @"..\Tools");
                    }
                }
                catch { }

                return retVal;
            }
        }

        /// <summary>
        /// Gets the Keysight BenchVue Application Location
        /// </summary>
        public static string GetBenchVueApplicationDirectoryPath
        {
            get
            {
                string retVal = "";

                try
                {
                    retVal = GetBenchVueServiceDirectoryPath;  //get the service directory path
                    if (!string.IsNullOrEmpty(retVal))
                    {
                        // This uses the same scheme, giving the Applications folder beside the
                        // service folder.
                        retVal = System.IO.Path.Combine(retVal, @"..\Applications");
                    }
                }
                catch { }

                return retVal;
            }
        }

        /// <summary>
        /// Gets the Keysight BenchVue common directory path
        /// </summary>
        public static string GetBenchVueCommonDirectoryPath
        {
            get
            {
                string retVal = "";

                try
                {
                    retVal = GetBenchVueServiceDirectoryPath;  //get the service directory path
                    if (!string.IsNullOrEmpty(retVal))
                    {
                        // This uses the same scheme, giving the Common folder beside the service
                        // folder.
                        retVal = System.IO.Path.Combine(retVal, @"..\Common");
                    }
                }
                catch { }

                return retVal;

            }
        }

        /// <summary>
        /// Gets the Keysight BenchVue installation directory path 
        /// </summary>
        public static string GetBenchVueDirectoryPath
        {
            get
            {
                string retVal = "";

                try
                {
                    retVal = GetBenchVueServiceDirectoryPath;  //get the service directory path
                    if (!string.IsNullOrEmpty(retVal))
                    {
                        // This gives the parent of the service folder with a trailing separator,
                        // e.g. C:\BV\Service\..\.
                        retVal = System.IO.Path.Combine(retVal, @"..\");
                    }
                }
                catch { }

                return retVal;
            }
        }

        /// <summary>
        /// Checks to see if the Keysight shell is currently running
        /// </summary>
        /// <returns>Returns if the shell process is running</returns>
        public static bool IsBenchVueShellProcessRunning()  //check for shell
        {
            // Unlike the registry check, " Console" is not stripped here, so only the plain or
            // .vshost name matches.
            bool retVal = false;

            try
            {
                System.Diagnostics.Process[] processCollection = System.Diagnostics.Process.GetProcesses();

                foreach (System.Diagnostics.Process process in processCollection)
                {
                    string processName = process.ProcessName;

                    if (processName.Contains(".vshost"))  //( just if visual studio
                    {
                        processName = processName.Replace(".vshost", "");
                    }

                    if (processName.Contains(".exe") == false)  //add .exe back, service exe and assemblyname in registry do not have .exe
                    {
                        processName = processName + ".exe";
                    }

                    if (string.Compare(processName, BenchVueShellExeName, true) == 0)
                    {
                        retVal = true;
                        break;
                    }

                }

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }

            return retVal;
        }


         /// <summary>
        /// Gets the BenchVue Shell Process;
        /// </summary>
        /// <returns>Returns the shell process</returns>
        public static System.Diagnostics.Process GetBenchVueShellProcess()  //check for shell
        {
            // This returns the first match in enumeration order; any exception ends the scan and
            // returns null.
            try
            {
                System.Diagnostics.Process[] processCollection = System.Diagnostics.Process.GetProcesses();

                foreach (System.Diagnostics.Process process in processCollection)
                {
                    string processName = process.ProcessName;

                    if (processName.Contains(".vshost"))  //( just if visual studio
                    {
                        processName = processName.Replace(".vshost", "");
                    }

                    if (processName.Contains(".exe") == false)  //add .exe back, service exe and assemblyname in registry do not have .exe
                    {
                        processName = processName + ".exe";
                    }

                    if (string.Compare(processName, BenchVueShellExeName, true) == 0)
                    {
                        return process;
                    }

                }

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }

           return null;
        }




        /// <summary>
        /// If the ConnectivityService is running
        /// </summary>
        public static bool IsBenchVueServiceProcessRunning()
        {
            // The match is by file name only, so any process named Keysight BenchVue Service
            // counts, wherever its exe lives.
            bool retVal = false;

            try
            {
                System.Diagnostics.Process[] processCollection = System.Diagnostics.Process.GetProcesses();

                foreach (System.Diagnostics.Process process in processCollection)
                {
                    string processName = process.ProcessName;

                    if (processName.Contains(".vshost"))  //( just if visual studio
                    {
                        processName = processName.Replace(".vshost", "");
                    }

                    if (processName.Contains(".exe") == false)  //add .exe back, service exe and assemblyname in registry do not have .exe
                    {
                        processName = processName + ".exe";
                    }

                    if (string.Compare(processName, BenchVueServiceExeName, true) == 0)
                    {
                        retVal = true;
                        break;
                    }
                }

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }

            return retVal;
        }


        /// <summary>
        /// Gets the BenchVue Service Process;
        /// </summary>
        /// <returns>Returns the BenchVue Service</returns>
        public static System.Diagnostics.Process GetBenchVueServiceProcess()
        {
            // Matching is the same as in IsBenchVueServiceProcessRunning; the result is the first
            // match, or null, also when the scan throws.
            try
            {
                System.Diagnostics.Process[] processCollection = System.Diagnostics.Process.GetProcesses();

                foreach (System.Diagnostics.Process process in processCollection)
                {
                    string processName = process.ProcessName;

                    if (processName.Contains(".vshost"))  //( just if visual studio
                    {
                        processName = processName.Replace(".vshost", "");
                    }

                    if (processName.Contains(".exe") == false)  //add .exe back, service exe and assemblyname in registry do not have .exe
                    {
                        processName = processName + ".exe";
                    }

                    if (string.Compare(processName, BenchVueServiceExeName, true) == 0)
                    {
                        return process;
                    }
                }

            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.Message);
            }

            return null;
        }
        #endregion


    }

}
