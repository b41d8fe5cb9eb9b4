// Stand-in for NsqSharp.IMessage: a received message.
namespace NsqSharp
{
    public interface IMessage
    {
        byte[] Body { get; }
    }
}
