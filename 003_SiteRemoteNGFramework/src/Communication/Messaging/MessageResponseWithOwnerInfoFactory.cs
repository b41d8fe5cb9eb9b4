/*
 * A response factory for owner-carrying requests, so replies keep the request's owner.
 */
using Microsoft;
using System;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public sealed class MessageResponseWithOwnerInfoFactory<TOwner>
        : IMessageResponseFactory<MessageRequest, MessageResponse>
    {
        public MessageResponse Create(
            MessageRequest request, MessageResponseStatus status, string content = null, Exception ex = null)
        {
            Requires.NotNull(request, nameof(request));
            // Any request that is not a MessageRequestWithOwnerInfo with exactly this TOwner is
            // rejected with an ArgumentException before the cast.
            Requires.Argument(request is MessageRequestWithOwnerInfo<TOwner>, nameof(request), "Unexpected argument type.");

            return MessageResponseWithOwnerInfo<TOwner>.Create((MessageRequestWithOwnerInfo<TOwner>)request, status, content, ex);
        }
    }
}
