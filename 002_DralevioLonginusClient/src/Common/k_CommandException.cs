using System;

namespace Dralevio.Common
{
	/// <summary>
	/// A command failed; tells whether the connection it was sent over can be used further.
	/// </summary>
	public class k_CommandException : Exception
	{
		private readonly string ms_CommandName;
		private readonly int mi_ErrorCode;
		private bool mb_ConnectionInvalid;

		public k_CommandException(string as_CommandName, int ai_ErrorCode, string as_Message, bool ab_ConnectionInvalid, Exception ak_InnerException)
			: base(as_Message, ak_InnerException)
		{
			ms_CommandName = as_CommandName;
			mi_ErrorCode = ai_ErrorCode;
			mb_ConnectionInvalid = ab_ConnectionInvalid;
		}

		public string CommandName
		{
			get { return ms_CommandName; }
		}

		public int ErrorCode
		{
			get { return mi_ErrorCode; }
		}

		public bool IsConnectionInvalid
		{
			get { return mb_ConnectionInvalid; }
		}

		public void InvalidateConnection()
		{
			mb_ConnectionInvalid = true;
		}
	}
}
