/*
 * Creates responses through MessageResponse.Create and can fill in busy content from an optional
 * callback.
 */
using System;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class MessageResponseFactory : IMessageResponseFactory<MessageRequest, MessageResponse>
    {
        private readonly Func<string> getBusyContent;
        public MessageResponseFactory()
        {
        }

        public MessageResponseFactory(Func<string> getBusyContent)
        {
            this.getBusyContent = getBusyContent;
        }

        public MessageResponse Create(
            MessageRequest request, MessageResponseStatus status, string content = null, Exception ex = null)
        {
            // Only a Busy response with no content takes the callback's text. Without a callback,
            // the content stays null.
            if (status == MessageResponseStatus.Busy)
            {
                if (content == null)
                {
                    content = this.getBusyContent?.Invoke();
                }
            }
            return MessageResponse.Create(request, status, content, ex);
        }
    }
}
