using System;
using System.Configuration;

namespace Dralevio.Configuration
{
	/// <summary>
	/// A k_ConfigurationErrorsException is thrown whenever something goes
	/// wrong during the reading or writing of configuration data.
	/// </summary>
	public class k_ConfigurationErrorsException :
		System.Configuration.ConfigurationException
	{
		#region Construction and Properties
		/// <summary>
		/// Constructor that passes the message to the base ConfigurationExcpetion.
		/// </summary>
		/// <param name="as_Message">The message for this exception.</param>
		/// <param name="ak_Inner">The original exception that caused
		/// this exception</param>
		public k_ConfigurationErrorsException(string as_Message,
											  Exception ak_Inner) :
			base(as_Message, ak_Inner)
		{
		}

		/// <summary>
		/// Constructor that passes the message to the base ConfigurationExcpetion.
		/// </summary>
		/// <param name="as_Message">The message for this exception.</param>
		public k_ConfigurationErrorsException(string as_Message) :
			base(as_Message)
		{
		}

		#endregion
	}
}
