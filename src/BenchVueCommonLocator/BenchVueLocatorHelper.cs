using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Security;

namespace Keysight.BenchVue.Common.Locator
{
    // This class helps the BenchVue Locator dynamically find the BenchVue locations
    public class BenchVueLocatorHelper
    {
        #region Find install Dir
        /// <summary>
        /// Determines install dir based on the commmuncation folder - based on the process listed in the service
        /// </summary>
        /// <returns></returns>
        public static string DetermineBenchVueFromCurrentlyRunningService(int pid)
        {
            //Find running path to service
            Process serviceProcess = BenchVueLocatorHelper.GetBenchVueServiceProcess(pid);
            // pid must belong to a running process named Keysight BenchVue Service. For any other
            // id, GetBenchVueServiceProcess returns null and this line throws.
            string serviceProcessFileName = serviceProcess.MainModule.FileName;

            // Breakup the string or do whatever is necessary here
            string installDir = Path.Combine(Path.GetDirectoryName(serviceProcessFileName), "..\\..\\");

            return installDir;
        }
        #endregion

        #region Check if running
        public static bool IsBenchVueShellProcessRunning()
        {
            var processes = Process.GetProcessesByName("Keysight BenchVue");

            if (processes.Length > 0)
                return true;

            return false;
        }
        public static bool IsBenchVueServiceProcessRunning()
        {
            return GetBenchVueServiceProcess() != null;
        }

        public static Process GetBenchVueShellProcess()
        {
            Process[] processes = Process.GetProcessesByName("Keysight BenchVue");

            // When several instances run, the first one the system lists is returned.
            if (processes.Length > 0)
                return processes[0];

            return null;
        }
        public static Process GetBenchVueServiceProcess()
        {
            Process[] processes = Process.GetProcessesByName("Keysight BenchVue Service");
            if (processes.Length > 0)
                return processes[0];

            return null;
        }
        

        /// <summary>
        /// Only processes with the service name are checked, so the pid of any other process yields
        /// null.
        /// </summary>
        public static Process GetBenchVueServiceProcess(int pid)
        {
            Process[] processes = Process.GetProcessesByName("Keysight BenchVue Service");

            foreach (Process p in processes)
            {

                if (p.Id == pid)
                {
                    return p;
                }
            }

            return null;
        }

        #endregion
    }
}
