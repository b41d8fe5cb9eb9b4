using System;
using System.Configuration;

namespace Dralevio.Configuration
{
	/// <summary>
	/// This exception is thrown when a configuration or configuration element is
	/// requested but does not exist.
	/// </summary>
	public class k_ConfigurationNotFoundException :
		ConfigurationException
	{
		#region Construction
		/// <summary>
		/// Message-only constructor; the Create helpers below build the standard wording.
		/// </summary>
		public k_ConfigurationNotFoundException(string as_Message) :
			base(as_Message)
		{
		}

		/// <summary>
		/// Constructor that passes the message to the base ConfigurationExcpetion.
		/// </summary>
		/// <param name="as_Message">the message</param>
		/// <param name="innerException">The exception that caused this exception.</param>
		public k_ConfigurationNotFoundException(string as_Message,
		                                        Exception innerException) :
			base(as_Message, innerException)
		{
		}

		/// <summary>
		/// Builds the message for a whole configuration that is missing, e.g. "Required
		/// configuration 'App' not found".
		/// </summary>
		public static k_ConfigurationNotFoundException Create(string as_ConfigurationName)
		{
			return new k_ConfigurationNotFoundException("Required configuration '" +
			                                            as_ConfigurationName + "' not found");
		}

		/// <summary>
		/// Names the element as "configuration:path"; a null or empty path is shown as
		/// "&lt;null&gt;" so the message never ends in a bare colon.
		/// </summary>
		public static k_ConfigurationNotFoundException Create(string as_ConfigurationName,
		                                                      string as_ElementPath)
		{
			if (String.IsNullOrEmpty(as_ElementPath))
				as_ElementPath = "<null>";

			return new k_ConfigurationNotFoundException
				("Required configuration element '" +
				 as_ConfigurationName + ":" +
				 as_ElementPath +
				 "' not found");
		}

		/// <summary>
		/// Same message as the two-argument overload, keeping the exception that caused the lookup
		/// to fail.
		/// </summary>
		public static k_ConfigurationNotFoundException Create(string as_ConfigurationName,
		                                                      string as_ElementPath,
		                                                      Exception innerException)
		{
			if (String.IsNullOrEmpty(as_ElementPath))
				as_ElementPath = "<null>";

			return new k_ConfigurationNotFoundException
				("Required configuration element '" +
				 as_ConfigurationName + ":" +
				 as_ElementPath +
				 "' not found", innerException);
		}

		#endregion
	}
}
