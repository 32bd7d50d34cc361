/*
 * Six log severity levels, ordered from Trace up to Fatal.
 */
namespace LogEx
{
    public enum LogLevel
    {
        Trace, Debug, Info, Warn, Error, Fatal
    }
}
