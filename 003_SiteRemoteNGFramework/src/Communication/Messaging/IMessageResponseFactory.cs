/*
 * Builds a typed response for a request from a status; content and exception are optional and
 * default to null.
 */
using System;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
	public interface IMessageResponseFactory<in TRequest, out TResponse>
		where TRequest : MessageRequest
		where TResponse : MessageResponse
	{
		TResponse Create(TRequest request, MessageResponseStatus status, string content = null, Exception ex = null);
	}
}
