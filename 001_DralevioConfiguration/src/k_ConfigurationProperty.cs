/*
 * Describes one configurable property: its type, default value, required flag, converter,
 * validator, attributes, and the processor type used when it is a nested configuration element.
 * GetValue and SetValue read and write the property on a target object by invoking the stored
 * reflection accessors. IsConfigurationElement is derived solely from whether a processor type is
 * set.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using Dralevio.Configuration.ReaderWriter;

namespace Dralevio.Configuration
{
	public class k_ConfigurationProperty 
	{
		#region Properties

		System.Type m_Type;
		public System.Type Type 
		{
			get { return m_Type; }
			set { m_Type = value; }
		}

		object m_DefaultValue;
		public object DefaultValue 
		{
			get { return m_DefaultValue;}
			set { m_DefaultValue = value; }
		}

		/// <summary>
		/// Kept apart from DefaultValue, so a defined default of null can be told from having no
		/// default at all.
		/// </summary>
		bool m_DefaultValueDefined;
		public bool DefaultValueDefined 
		{
			get { return m_DefaultValueDefined; }
			set { m_DefaultValueDefined = value; }
		}

		bool m_IsRequired;
		public bool IsRequired 
		{
			get { return m_IsRequired; }
			set { m_IsRequired = value; }
		}

		System.Type m_ConfigurationElementProcessorType;
		public System.Type ConfigurationElementProcessorType 
		{
			get { return m_ConfigurationElementProcessorType; }
			set { m_ConfigurationElementProcessorType = value; }
		}

		/// <summary>
		/// GetValue invokes this with no arguments, so it must be a parameterless instance getter.
		/// </summary>
		MethodInfo m_GetMethod;
		public MethodInfo GetMethod
		{
			get { return m_GetMethod;}
			set { m_GetMethod = value;}
		}

		/// <summary>
		/// SetValue invokes this with exactly one argument, the new value.
		/// </summary>
		MethodInfo m_SetMethod;
		public MethodInfo SetMethod
		{
			get { return m_SetMethod;}
			set { m_SetMethod = value;}
		}

		object[] m_Attributes = null;
		public object[] Attributes 
		{
			get 
			{
				return m_Attributes; 
			}
			set 
			{
				m_Attributes = value;
			}
		}

		System.ComponentModel.TypeConverter m_TypeConverter;
		public System.ComponentModel.TypeConverter TypeConverter 
		{
			get { return m_TypeConverter; }
			set { m_TypeConverter = value; }

		}

		System.Configuration.ConfigurationValidatorBase m_Validator;
		public System.Configuration.ConfigurationValidatorBase Validator 
		{
			get { return m_Validator; }
			set { m_Validator = value; }

		}

		public bool IsConfigurationElement
		{
			get { return (m_ConfigurationElementProcessorType != null); }
		}
		#endregion Properties

		#region Construction		
		public k_ConfigurationProperty() {}
		#endregion Construction

		#region Constructor for binary reading
		/// <summary>
		/// Type and processor type must be non-null here, which makes IsConfigurationElement true;
		/// either accessor may be null.
		/// </summary>
		public k_ConfigurationProperty(System.Type ak_Type, 
									   System.Type ak_ConfigurationElementProcessorType, 
									   MethodInfo ak_GetMethod,
									   MethodInfo ak_SetMethod)
		{
			if (ak_Type == null)
				throw new ArgumentNullException("ak_Type");

			if (ak_ConfigurationElementProcessorType == null)
				throw new ArgumentNullException("ak_ConfigurationElementType");

			m_Type = ak_Type;
			m_ConfigurationElementProcessorType = ak_ConfigurationElementProcessorType;
			m_GetMethod = ak_GetMethod;
			m_SetMethod = ak_SetMethod;
		}

		/// <summary>
		/// Note the argument order: the set method comes before the get method, the reverse of the
		/// other constructor.
		/// </summary>
		public k_ConfigurationProperty(System.Type ak_Type, 
									   object ak_DefaultValue,
									   bool ab_DefaultValueDefined,
								       bool ab_IsRequired,
									   System.ComponentModel.TypeConverter ak_TypeConverter,
									   System.Configuration.ConfigurationValidatorBase ak_Validator,
								       System.Type ak_ConfigurationElementProcessorType,
								       MethodInfo ak_SetMethod,
									   MethodInfo ak_GetMethod,
									   object[] ak_Attributes)
		{
			this.m_Type = ak_Type;
			this.m_DefaultValue = ak_DefaultValue;
			this.m_DefaultValueDefined = ab_DefaultValueDefined;
			this.m_IsRequired = ab_IsRequired;
			this.m_TypeConverter = ak_TypeConverter;

			this.m_Validator = ak_Validator;
			this.m_ConfigurationElementProcessorType = ak_ConfigurationElementProcessorType;
			this.m_SetMethod = ak_SetMethod;

			this.m_GetMethod = ak_GetMethod;
			this.m_Attributes = ak_Attributes;
		}
		#endregion Constructor for binary reading
		#region Methods
		/// <summary>
		/// Without a get method this throws a configuration error; exceptions raised inside the
		/// getter arrive wrapped in a TargetInvocationException.
		/// </summary>
		public  object GetValue(object ak_Object)
			
		{
			if (m_GetMethod == null)
				throw new k_ConfigurationErrorsException("Property: no get method defined");

			return m_GetMethod.Invoke(ak_Object, null);
		}

		public void SetValue(object ak_Object, object ak_Value)
		{
			// The value is wrapped in a one-element argument array for reflection; Invoke's return
			// value is ignored.
			object[] values = new object[]{ak_Value};
			object o = m_SetMethod.Invoke(ak_Object, values);
		}

		#endregion Methods
	}
}
