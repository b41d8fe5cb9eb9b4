// Stand-in for NsqSharp.Core.LogLevel.
namespace NsqSharp.Core
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }
}
