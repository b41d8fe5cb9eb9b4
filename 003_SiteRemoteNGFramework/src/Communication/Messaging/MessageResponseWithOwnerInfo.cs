/*
 * Extends a response with an owner value. Create builds one from an owner-carrying request, so the
 * reply keeps the request's owner, Id, hint, address and target.
 */
using Microsoft;
using System;
using System.Collections.Generic;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class MessageResponseWithOwnerInfo<TOwner> : MessageResponse
    {
        public MessageResponseWithOwnerInfo(MessageResponse response, TOwner ownerInfo)
            : this(response.Id, response.Hint, response.Address, response.Target, response.Status, response.Content, response.Exception, ownerInfo)
        {
        }

        /// <summary>
        /// This constructor is protected, so outside code builds instances from an existing
        /// response or through Create.
        /// </summary>
        protected MessageResponseWithOwnerInfo(
            int messageId,
            string hintText,
            string address,
            string target,
            MessageResponseStatus status,
            string content = null,
            Exception ex = null,
            TOwner ownerInfo = default(TOwner))
            : base(messageId, hintText, address, target, status, content, ex)
        {
            this.OwnerInfo = ownerInfo;
        }

        public TOwner OwnerInfo { get; set; }

        /// <summary>
        /// The request must not be null. Its routing fields and owner are copied, while the status,
        /// content and exception come from the caller.
        /// </summary>
        public static MessageResponseWithOwnerInfo<TOwner> Create(
            MessageRequestWithOwnerInfo<TOwner> request,
            MessageResponseStatus status,
            string content = null,
            Exception ex = null)
        {
            Requires.NotNull(request, nameof(request));

            return new MessageResponseWithOwnerInfo<TOwner>(
                request.Id,
                request.Hint,
                request.Address,
                request.Target,
                status,
                content,
                ex,
                request.OwnerInfo);
        }

        public override string ToString()
        {
            // The same rule applies as for requests: a default owner is left out of the text.
            string ownerInfoStr = EqualityComparer<TOwner>.Default.Equals(this.OwnerInfo, default(TOwner))
                ? string.Empty
                : this.OwnerInfo + " - ";

            return ownerInfoStr + base.ToString();
        }
    }
}
