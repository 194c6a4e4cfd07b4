/*
 * A settable process-wide listener, used by AssemblyResolver when it is given null; it starts as a
 * NullUpdaterListener.
 */
namespace APIUpdater.Framework.Log
{
    public static class LoggingService
    {
        public static IAPIUpdaterListener DefaultListener { get; set; } = new NullUpdaterListener();
    }
}
