/*
 * Handles a configuration list whose items all share one element name and the item type TValue.
 * The constructor reads that name from the ConfigurationListAttribute and registers a single entry
 * property for it. During reading, each value that arrives for the entry property is appended to a
 * List<TValue>. Writing walks an IEnumerable<TValue> and emits one element per item, either
 * through a nested element processor or as a plain value. Nested processors are created by
 * reflection from the entry property's processor type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Dralevio.Configuration.ReaderWriter;

namespace Dralevio.Configuration
{
	public class k_ConfigurationListProcessorT<TValue> : 
		k_ConfigurationElementProcessor
	{
		#region Protected data members
		protected readonly k_ConfigurationProperty mk_EntryProperty;
		protected readonly string ms_ElementName;
		#endregion Protected data members

		#region Construction
		
		public k_ConfigurationListProcessorT(System.Type ak_ElementType, 
											 object[] ak_Attributes) :
			base(ak_ElementType, ak_Attributes)
			         
		{
			// Replaces the inherited dictionary with a new Dictionary holding the same entries, so
			// later additions go into a dictionary separate from the one it was copied from.
			mk_Properties = new Dictionary<string, k_ConfigurationProperty>(mk_Properties);
			// Determine the element type of the list
			ConfigurationListAttribute kl_Attribute = null;
			// The first ConfigurationListAttribute found is used; if there is none, construction
			// fails with a configuration error.
			foreach (object o in ak_Attributes)
			{
				if (o is ConfigurationListAttribute)
				{
					kl_Attribute = o as ConfigurationListAttribute;
					break;
				}
			}

			if (kl_Attribute == null)
				throw new k_ConfigurationErrorsException
					("ConfigurationList attribute missing on property of type " + 
					 this.GetType() + ".");

			ms_ElementName = kl_Attribute.ElementName;
			mk_EntryProperty = new k_ConfigurationProperty();
			mk_EntryProperty.Type = typeof(TValue);
			// If no processor type comes back, the entry property's IsConfigurationElement is
			// false, so items are read and written as plain values instead of nested elements.
			mk_EntryProperty.ConfigurationElementProcessorType = 
				k_ConfigurationElementProcessor.GetConfigurationProcessorType
					(typeof(TValue), 
					 null);

			AddProperty(ms_ElementName, mk_EntryProperty);
		}

		#endregion Construction

		#region Auxiliary functions

		override internal k_ConfigurationElementProcessor InstantiateElementProcessor(string as_PropertyName, 
																					k_ConfigurationProperty ak_Property)
		{
			Assembly kas_Assembly = Assembly.GetAssembly(ak_Property.ConfigurationElementProcessorType);
			if (kas_Assembly == null)
				throw new k_ConfigurationErrorsException("Could not load assembly for class " + 
														 ak_Property.ConfigurationElementProcessorType.FullName + 
														 " of property " + 
														 as_PropertyName + 
														 ".");

			// The processor type must have a constructor taking the property's Type followed by
			// its attribute array, the same shape as this class's own constructor.
			object[] parameters = new object[2];
			parameters[0] = ak_Property.Type;
			parameters[1] = ak_Property.Attributes;

			// If we get here, we got the assembly, create the element
			// constructor
			System.Type TypeHandle = ak_Property.ConfigurationElementProcessorType;
			string TypeName   = TypeHandle.FullName;

			// The "as" cast gives null when the created object is not a
			// k_ConfigurationElementProcessor.
			return kas_Assembly.CreateInstance(TypeName, 
											   false, 
											   BindingFlags.Default, 
											   null, 
											   parameters, 
											   null, 
											   null) as k_ConfigurationElementProcessor;
		}

		override internal k_PropertyState CreatePropertyState(string as_PropertyName, 
															  k_ConfigurationProperty ak_Property)
		{
			// The state always carries the property; ElementProcessor stays null for properties
			// that are not configuration elements.
			k_PropertyState ak_State = new k_PropertyState();
			ak_State.Property = ak_Property;

			// If we are not a configuration element, we don't have to instantiate
			// a ConfigurationElementProcessor
			if (! ak_Property.IsConfigurationElement)
				return ak_State;

			ak_State.ElementProcessor = InstantiateElementProcessor(as_PropertyName, 
																	ak_Property);
			return ak_State;
		}

		/// <summary>
		/// The first argument is cast to List&lt;TValue&gt; and receives the value; any value for a
		/// property other than the entry property is rejected, and a value not of type TValue fails
		/// the cast.
		/// </summary>
		override internal void HandleObjectValue(object as_PropertyName,
			k_PropertyState ak_State,
			object ak_Object)
		{
			// Add the object to our parent list property
			if (ak_State.Property != mk_EntryProperty)
				throw new k_ConfigurationErrorsException("Unexpected value " + 
														 ak_Object + 
														 " of type " +
														 ak_Object.GetType() + 
														 " in configuration dictionary.");

			(as_PropertyName as List<TValue>).Add((TValue)ak_Object);
		}

		#endregion Auxiliary functions

		#region IConfigurationElementWriter Members

		public override void Write(object ak_Object, 
								   ReaderWriter.IConfigurationElementWriter ak_Writer)
		{
			// Retrieve the element processor
			k_ConfigurationElementProcessor kas_ElementProcessor = 
				CreatePropertyState(ms_ElementName, mk_EntryProperty).ElementProcessor;

			// A single processor is created per Write call and reused for every item.
			IEnumerable<TValue> ab_Object = ak_Object as IEnumerable<TValue>;
			// Handle configuration elements
			if (kas_ElementProcessor != null)
			{
				// Write an element with each item
				foreach (TValue o in ab_Object)
				{
					bool b_Result;
					// Each item gets its own start and end element under the list's element name;
					// three items give three such pairs.
					b_Result = ak_Writer.WriteStartElement(ms_ElementName);
					kas_ElementProcessor.Write(o, ak_Writer);
					b_Result = ak_Writer.WriteEndElement();
				}
				return;
			}

			// Handle non configuration elements: simply loop over all 
			// attributes and write an element for each
			foreach (TValue o in ab_Object)
			{
				// Plain items are written inside their element through WriteValue, using the entry
				// property for type and conversion.
				bool b_Result;
				
				// Write the element
				b_Result = ak_Writer.WriteStartElement(ms_ElementName);

				// Write the value
				WriteValue(ak_Writer, "", mk_EntryProperty, o);

				// And we're done
				ak_Writer.WriteEndElement();
			}
		}
		#endregion
	}
}
