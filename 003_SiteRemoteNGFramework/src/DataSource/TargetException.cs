/*
 * Exception for a failure reported against a named target, with a numeric code. The processor
 * creates it with code 1 when reading data throws or when the server returns a status other than
 * Busy, and the result hook can also supply it.
 */
using System;

namespace SiteRemoteNG.Framework.DataSource
{
    public class TargetException : DataSourceException
    {
        public TargetException(string targetName, string message, int code)
            : base(message)
        {
            Code = code;
            TargetName = targetName;
        }

        public TargetException(string targetName, string message, int code, Exception inner)
            : base(message, inner)
        {
            Code = code;
            TargetName = targetName;
        }

        public int Code { get; private set; }
        public string TargetName { get; private set; }
    }
}
