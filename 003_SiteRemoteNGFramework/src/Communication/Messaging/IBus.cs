/*
 * Contract for a request/response bus that also runs as a processor. Sending a request yields a
 * task for its response, and responses can be sent on their own. Events report sent, received and
 * timed-out traffic.
 */
using System;
using System.Threading.Tasks;
using SiteRemoteNG.Framework.Processing;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
    public interface IBus<TRequest, TResponse> : IProcessor
        where TRequest : MessageRequest
        where TResponse : MessageResponse
    {
        Task<TResponse> SendAsync(TRequest request);

        Task SendAsync(TResponse response);

        event Func<TRequest, TResponse, TimeSpan, Task> RequestResponseProcessedAsync;

        event Func<TRequest, Task> ResponseTimedOutAsync;

        event Func<Message, Task> MessageSentAsync;

        event Func<Message, Task> MessageReceivedAsync;

        event Func<TRequest, Task> RequestReceivedAsync;

        bool IsActive { get; }
    }

    public interface ICustomObjectCreator
    {
        /// <summary>
        /// Builds an object from a security context, a message and a request object.
        /// </summary>
        object CreateObject(Communication.Net.Security.ISecurityContext executionContext, MessageRequest message, object request);
    }
}
