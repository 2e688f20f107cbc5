using System.IO;
using System.Reflection;

namespace Keysight.BenchVue.Common.Locator
{
    public class AssemblyInfo
    {
        public string NameWithExtension { get; set; }
        public string NameWithoutExtension { get; set; }
        public string Path { get; set; }
        public string PathName { get; set; }
        public AssemblyName AssemblyName { get; set; }
        public string BenchVueVersion { get; set; }
        public AssemblyInfo()
        {

        }
    }
}
