/*
 * Severity of a log entry, ordered from Debug up to Fatal.
 */
namespace Aldalix.AutoConnect.Core.Log.Enum
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
        Fatal
    }
}
