/*
 * Fixes NullableConverter to Nullable<T>, letting it be created without constructor arguments.
 */
using System;
using System.ComponentModel;

namespace Dralevio.Configuration.TypeConverters
{
	public class k_NullableConverter<T> : NullableConverter
		where T: struct
	{
		public k_NullableConverter()
			: base(typeof(Nullable<T>))
		{

		}
	}
}
