/*
 * Strategies for finding the install directory, tried in a configurable fallback order.
 */
namespace Keysight.BenchVue.Common.Locator
{
    public enum AssemblyResolveType
    {
        Auto,
        UserPrompt,
        EnvironmentVariable,
        Directory
    }
}
