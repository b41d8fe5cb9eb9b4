/*
 * Disposable context returned by authentication, carrying a logger factory for its work.
 */
using System;
using SiteRemoteNG.Framework.Diagnostic;

namespace SiteRemoteNG.Framework.Communication.Net.Security
{
	public interface ISecurityContext : IDisposable
	{
		ILoggerFactory LogFactory { get; }
	}
}
