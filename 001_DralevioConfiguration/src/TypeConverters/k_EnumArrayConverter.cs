/*
 * Converts between arrays of the enum type T and comma-separated text, and can describe such an
 * array as an instance descriptor. ConvertFrom parses each comma-separated piece with Enum.Parse;
 * ConvertTo joins the ToString names with commas, so the two directions round-trip.
 */
using System;
using System.ComponentModel;
using System.Linq;

namespace Dralevio.Configuration.TypeConverters
{
	public class k_EnumArrayConverter<T> :
		TypeConverter
	{
		public k_EnumArrayConverter()
		{

		}

		public override bool CanConvertFrom(ITypeDescriptorContext ak_Context, 
											Type ak_SourceType)
		{
			if (ak_SourceType == typeof(string))
				return true;

			return base.CanConvertFrom(ak_Context, ak_SourceType);
		}

		public override object
			ConvertFrom(ITypeDescriptorContext ak_Context, 
						System.Globalization.CultureInfo ak_Culture, 
						object ak_Value)
		{
			// this overload handles instance of System.String
			string ls_Value = ak_Value as string;
			if (ls_Value == null)
				return base.ConvertFrom(ak_Context, ak_Culture, ak_Value);

			// Trimming first makes an all-whitespace string count as empty, which yields a
			// zero-length array rather than a failed parse.
			ls_Value = ls_Value.Trim();
			if (ls_Value.Length == 0)
				return new T[0];

			// For example "Red,Blue" splits into two pieces and gives a two-element array; a piece
			// that names no member of T makes Enum.Parse throw.
			string[] values = ls_Value.Split(',');
			T[] kae_Result = new T[values.Length];
			for (int i=0; i<values.Length; i++)
				kae_Result[i] = (T)Enum.Parse(typeof(T), values[i]);

			return kae_Result;
		}

		public override bool CanConvertTo(ITypeDescriptorContext ak_Context, 
										  Type ak_DestinationType)
		{
			// Reported as supported for any value, but ConvertTo builds the descriptor only when
			// the value really is a T[].
			if (ak_DestinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor))
				return true;

			return base.CanConvertTo (ak_Context, ak_DestinationType);
		}

		public override object
			ConvertTo(ITypeDescriptorContext ak_Context, 
					  System.Globalization.CultureInfo ak_Culture, 
					  object ak_Value,
					  Type ak_DestinationType)
		{
			if (ak_DestinationType == null)
				throw new ArgumentNullException("destinationType");

			// Only arrays of T turn into text or an instance descriptor; anything else goes to the
			// base converter.
			if (ak_DestinationType == typeof(string) && ak_Value is T[])
			{
				// create string representation
				T[] kae_EnumValues = (T[])ak_Value;
				string[] ae_EnumStrings = new string[kae_EnumValues.Length];
				for (int i = 0; i < kae_EnumValues.Length; i++)
					ae_EnumStrings[i] = kae_EnumValues[i].ToString();

				// For example { Red, Blue } becomes "Red,Blue", which ConvertFrom reads back into
				// the same two values.
				return String.Join(",", ae_EnumStrings);
			}
			// Described as a copy of the array, which a serializer can build anew.
			if (ak_DestinationType == typeof(System.ComponentModel.Design.Serialization.InstanceDescriptor) && ak_Value is T[])
				return new System.ComponentModel.Design.Serialization.InstanceDescriptor(
					typeof(Enumerable).GetMethod("ToArray").MakeGenericMethod(typeof(T)), new object[] { ak_Value });

			// else
			return base.ConvertTo(ak_Context, ak_Culture, ak_Value, ak_DestinationType);
		}
	}
}
