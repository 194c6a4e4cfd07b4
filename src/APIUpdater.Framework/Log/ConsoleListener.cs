/*
 * Writes messages at or under its threshold to the console, prefixed with the level. string.Format
 * is skipped when there are no arguments, so braces in a plain message print as they are.
 */
using System;

namespace APIUpdater.Framework.Log
{
    public class ConsoleListener : IAPIUpdaterListener
    {
        private readonly LogLevel threshold;

        public ConsoleListener(LogLevel threshold)
        {
            this.threshold = threshold;
        }

        public void Log(LogLevel level, string message, params object[] args)
        {
            if (!WillLog(level))
                return;

            var text = args == null || args.Length == 0 ? message : string.Format(message, args);
            Console.WriteLine("[{0}] {1}", level, text);
        }

        public bool WillLog(LogLevel level)
        {
            // Lower values are more severe: threshold Warning passes Error and Warning.
            return level <= threshold;
        }
    }
}
