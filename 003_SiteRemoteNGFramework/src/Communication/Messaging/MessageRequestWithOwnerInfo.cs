/*
 * Extends a request with an owner value of any type. The first constructor copies every field of
 * an existing request.
 */
using System.Collections.Generic;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public class MessageRequestWithOwnerInfo<TOwner> : MessageRequest
    {
        public MessageRequestWithOwnerInfo(MessageRequest request, TOwner ownerInfo)
            : this(request.Id, request.Hint, request.Address, request.Target, request.Content, ownerInfo)
        {
        }

        public MessageRequestWithOwnerInfo(
            int messageId,
            string hintText,
            string address,
            string target,
            string content = null,
            TOwner ownerInfo = default(TOwner))
            : base(messageId, hintText, address, target, content)
        {
            this.OwnerInfo = ownerInfo;
        }

        public TOwner OwnerInfo { get; set; }

        public override string ToString()
        {
            // An owner equal to the type's default, such as null, is left out. Otherwise the text
            // reads as the owner, then " - ", then the request text.
            string ownerInfoStr = EqualityComparer<TOwner>.Default.Equals(this.OwnerInfo, default(TOwner))
                ? string.Empty
                : this.OwnerInfo + " - ";

            return ownerInfoStr + base.ToString();
        }
    }
}
