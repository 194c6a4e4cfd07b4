/*
 * Collects every logged message, formatted and regardless of level, so a run's output can be
 * inspected or replayed later. The interface Log method is implemented explicitly, so the public
 * Log property can share its name.
 */
using System.Collections.Generic;
using APIUpdater.Framework.Log;

namespace AssemblyUpdater.Core
{
    public class ReplayListener : IAPIUpdaterListener
    {
        IList<string> log = new List<string>();
        IList<string> console = new List<string>();

        void IAPIUpdaterListener.Log(LogLevel level, string message, params object[] args)
        {
            log.Add(string.Format(message, args));
        }

        public bool WillLog(LogLevel level)
        {
            return true;
        }

        public IEnumerable<string> Log
        {
            get
            {
                return log;
            }
        }

        public void Reset()
        {
            // Clears only the message log; the console list is left as it is.
            log.Clear();
        }

        public IEnumerable<string> Console
        {
            get
            {
                return console;
            }
        }

        public override string ToString()
        {
            return string.Join("\r\n", Log);
        }
    }
}
