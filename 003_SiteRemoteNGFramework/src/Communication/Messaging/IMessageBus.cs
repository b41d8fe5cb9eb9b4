namespace SiteRemoteNG.Framework.Communication.Messaging
{
    /// <summary>
    /// Bus of plain message requests and responses.
    /// </summary>
    public interface IMessageBus : IBus<MessageRequest, MessageResponse>
    {
    }
}
