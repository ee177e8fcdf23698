/*
 * Reads version information for the plugin: the file version of the calling assembly, and a parser
 * that turns text into a Version or null.
 */
using System.Reflection;

namespace Brarovo.Front.Api.EfstaSk.Helpers
{
    internal static class AssemblyHelpers
    {
        public static string GetPluginVersion()
        {
            return Assembly.GetCallingAssembly()
                .GetCustomAttribute<AssemblyFileVersionAttribute>()
                ?.Version;
        }

        public static System.Version TryParseVersion(string source)
        {
            // A null or malformed string is logged and yields null instead of throwing.
            if (source != null && System.Version.TryParse(source, out var version))
            {
                return version;
            }
            else
            {
                Log.Info("Unable to parse version " + source);
                return null;
            }
        }
    }
}
