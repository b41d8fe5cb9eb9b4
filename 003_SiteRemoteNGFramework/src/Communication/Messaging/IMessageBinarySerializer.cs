/*
 * Extends the binary serializer for Message with calls that read or change fields of a message
 * that is already encoded as bytes. IsRequest, IsResponse, GetTargetAndAddress and GetId read from
 * the bytes.
 */
using System;
using SiteRemoteNG.Framework.Serialization;

namespace SiteRemoteNG.Framework.Communication.Messaging
{	
	public interface IMessageBinarySerializer : IBinarySerializer<Message>
	{
		bool IsRequest(ArraySegment<byte> messageBytes);

		bool IsResponse(ArraySegment<byte> messageBytes);

		void GetTargetAndAddress(ArraySegment<byte> messageBytes, out string target, out string address);

		int GetId(ArraySegment<byte> messageBytes);

		/// <summary>
		/// SetAddress, PushContent and PopContent each return an ArraySegment&lt;byte&gt;, so
		/// callers continue with the returned segment.
		/// </summary>
		ArraySegment<byte> SetAddress(ArraySegment<byte> messageBytes,
		                              string address);

		ArraySegment<byte> PushContent(ArraySegment<byte> messageBytes,
		                               string name,
		                               string content);

		ArraySegment<byte> PopContent(ArraySegment<byte> messageBytes,
		                              out string name,
		                              out string content);
	}
}
