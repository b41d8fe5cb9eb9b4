using System;

namespace SiteRemoteNG.Framework.DataSource
{
    /// <summary>
    /// Base of the errors reported for a data source.
    /// </summary>
    public class DataSourceException : Exception
    {
        public DataSourceException(string message)
            : base(message)
        {
        }

        public DataSourceException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
