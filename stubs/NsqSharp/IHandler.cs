// Stand-in for NsqSharp.IHandler: what a Consumer calls for each message.
namespace NsqSharp
{
    public interface IHandler
    {
        void HandleMessage(IMessage message);

        void LogFailedMessage(IMessage message);
    }
}
