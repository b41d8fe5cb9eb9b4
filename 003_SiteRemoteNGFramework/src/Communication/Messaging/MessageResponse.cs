/*
 * Response message that carries a status and an optional exception, with its content wrapped the
 * same way as a request's.
 */
using System;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class MessageResponse : Message
    {
        /// <summary>
        /// Copies the id, hint, address and target from the request, so the response carries the
        /// same id and routing fields. A null request fails the guard.
        /// </summary>
        public static MessageResponse Create(MessageRequest request, MessageResponseStatus status, string content = null, Exception ex = null)
        {
            Microsoft.Requires.NotNull(request, "request");

            return new MessageResponse(request.Id, request.Hint, request.Address, request.Target, status, content, ex);
        }

        public MessageResponse() // Needed for json serializer
        {
        }

        public MessageResponse(int messageId, string hintText, string address, string target, MessageResponseStatus status, string content = null, Exception ex = null)
            : base(messageId, hintText, address, target, content == null ? new MessageContent[] { } : new[] {new MessageContent {Name = "", Body = content}})
        {
            Status = status;
            Exception = ex;
        }

        public MessageResponseStatus Status { get; set; }

        public Exception Exception { get; set; }

        /// <summary>
        /// Uses the same layout as the request's text, with the status added.
        /// </summary>
        public override string ToString()
        {
            return string.Format("Response: Id={0},Hint='{4}', target={1}:{5}, status={3}, creation time={2:H:mm:ss}", Id, Target, CreationDate.UtcDateTime, Status, Hint, Address);
        }
    }
}
