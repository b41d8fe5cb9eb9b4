// Stand-in for NsqSharp.Core.ILogger: where Producer and Consumer write their log.
namespace NsqSharp.Core
{
    public interface ILogger
    {
        void Output(LogLevel logLevel, string message);

        void Flush();
    }
}
