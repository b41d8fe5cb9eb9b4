/*
 * Exception for data that could not be sent, holding the name passed as targetName. The processor
 * creates it with the source's Target for bus errors, Busy replies and other send exceptions.
 */
using System;

namespace SiteRemoteNG.Framework.DataSource
{
    public class SendingFailedException : DataSourceException
    {
        public SendingFailedException(string targetName, string message)
            : base(message)
        {
            TargetName = targetName;
        }

        public SendingFailedException(string targetName, string message, Exception inner)
            : base(message, inner)
        {
            TargetName = targetName;
        }

        public string TargetName { get; private set; }
    }
}
