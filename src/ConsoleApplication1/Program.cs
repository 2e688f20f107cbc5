/*
 * Forwards the command-line arguments unchanged to BenchVueLocator.Instance.OnStartup and does
 * nothing else.
 */
using Keysight.BenchVue.Common.Locator;

namespace ConsoleApplication1
{
    class Program
    {
        static void Main(string[] args)
        {
            BenchVueLocator.Instance.OnStartup(args);
        }
    }
}
