/*
 * Builds a console listener whose level an environment variable can override, and gives the cache
 * folder under the system temp directory.
 */
using System;
using System.IO;
using APIUpdater.Framework.Log;

namespace APIUpdater.Framework.Util
{
    public static class Utils
    {
        public static IAPIUpdaterListener ConsoleListenerWithLogLevelFromEnvironmentVarFor(string name, LogLevel level)
        {
            var configured = Environment.GetEnvironmentVariable(name.ToUpperInvariant() + "_LOG_LEVEL");
            // For name 'updater' this reads UPDATER_LOG_LEVEL. Enum.TryParse ignores case and also
            // takes numbers, and an unparsable value keeps the given level.
            if (!string.IsNullOrEmpty(configured) && Enum.TryParse(configured, true, out LogLevel fromEnvironment))
                level = fromEnvironment;

            return new ConsoleListener(level);
        }

        public static string GetCachePathRoot()
        {
            return Path.Combine(Path.GetTempPath(), "AssemblyUpdater", "Cache");
        }
    }
}
