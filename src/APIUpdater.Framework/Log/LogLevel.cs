/*
 * Ordered from most to least severe; Informational is another name for Info.
 */
namespace APIUpdater.Framework.Log
{
    public enum LogLevel
    {
        Error,
        Warning,
        Info,
        Informational = Info,
        Verbose,
        Debug
    }
}
