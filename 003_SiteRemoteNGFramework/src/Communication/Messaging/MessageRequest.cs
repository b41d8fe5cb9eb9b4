/*
 * Request message. A non-null content becomes a single content with an empty name; otherwise there
 * are no contents.
 */
namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class MessageRequest : Message
    {
        public MessageRequest() // Needed for json serializer
        {
        }

        public MessageRequest(int messageId, string hintText, string address, string target, string content = null)
            : base(messageId, hintText, address, target, content == null ? new MessageContent[] {} : new[] {new MessageContent {Name = "", Body = content}})
        {
        }

        /// <summary>
        /// Shows the id, hint, target:address and the creation time in UTC as
        /// hours:minutes:seconds.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Request: Id={0}, Hint='{3}', target={1}:{4}, creation time={2:H:mm:ss}", Id, Target, CreationDate.UtcDateTime, Hint, Address);
        }
    }
}
