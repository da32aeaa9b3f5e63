/*
 * Exposes build details read from the assembly's metadata attributes, gathered once into a shared
 * lookup that each property queries by key, returning an empty string when a key is absent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace WebPilot
{
    internal static class BuildInfo
    {
        /// <summary>
        /// Built on first use of the class; a repeated key makes ToDictionary throw, so type
        /// initialization fails.
        /// </summary>
        private static readonly Dictionary<string, string> _metadata =
            Assembly.GetExecutingAssembly()
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .ToDictionary(a => a.Key, a => a.Value ?? string.Empty);

        public static string TargetFramework => _metadata.GetValueOrDefault("TargetFramework", "");
        public static string DotNetSdkVersion => _metadata.GetValueOrDefault("DotNetSdkVersion", "");
        public static string BuildRuntimeVersion => _metadata.GetValueOrDefault("BuildRuntimeVersion", "");
        public static string BuildConfiguration => _metadata.GetValueOrDefault("BuildConfiguration", "");
        public static string RuntimeIdentifier => _metadata.GetValueOrDefault("RuntimeIdentifier", "");
    }
}
