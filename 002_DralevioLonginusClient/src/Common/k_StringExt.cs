using System;

namespace Dralevio.Common
{
	public static class k_StringExt
	{
		/// <summary>
		/// Determines whether the string starts with the value, ignoring case.
		/// </summary>
		public static bool StartsWithCI(this string as_String, string as_Value)
		{
			return as_String.StartsWith(as_Value, StringComparison.OrdinalIgnoreCase);
		}
	}
}
