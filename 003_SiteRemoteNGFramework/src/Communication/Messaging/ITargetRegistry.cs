/*
 * Registers targets with a deserializer and a concurrency limit, and looks them up by name.
 */
using System;

namespace SiteRemoteNG.Framework.Communication.Messaging
{
	public interface ITargetRegistry
	{
		void Register(ITarget handler, Func<string, object> deserializer, int maxConcurrency);

		bool TryGet(string targetName, out TargetInfo info);
	}
}
