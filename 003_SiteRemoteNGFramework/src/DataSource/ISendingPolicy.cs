/*
 * Maps sending success, sending failure, per-target server errors and data source failures to a
 * TimeSpan each.
 */
using System;
using SiteRemoteNG.Framework.Communication.Messaging;

namespace SiteRemoteNG.Framework.DataSource
{
	public interface ISendingPolicy
	{
		TimeSpan SendingSucceed();

		TimeSpan SendingFailed(Exception ex);

		TimeSpan OnServerError(ServerException ex, string target);

		TimeSpan DataSourceProcessingFailed(Exception ex);
    }
}
