using System;
using System.Configuration;
using System.Diagnostics.CodeAnalysis;
using Dralevio.Configuration.ReaderWriter;

namespace Dralevio.Configuration
{
	/// <summary>
	/// k_PropertyState is used to collect a property in case it is 
	/// a configuration element. To this extent, the ConfigurationElementProcessor
	/// is instantiated and the property is filled with it.
	/// </summary>
	public class k_PropertyState
	{

		#region Properties
	 
		/// <summary>
		/// The property definition this state tracks during one read.
		/// </summary>
		k_ConfigurationProperty m_Property;
		public k_ConfigurationProperty Property 
		{
			get { return m_Property; }
			set { m_Property = value; }
		}
		/// <summary>
		/// Null unless the property is a nested configuration element.
		/// </summary>
		k_ConfigurationElementProcessor m_ElementProcessor;
		public k_ConfigurationElementProcessor ElementProcessor
		{
			get { return m_ElementProcessor; }
			set { m_ElementProcessor = value;}
		}

		/// <summary>
		/// Records whether a value was read for the property, for example to apply defaults or
		/// required checks afterwards.
		/// </summary>
		bool m_IsSet;
		public bool IsSet
		{
			get { return m_IsSet; }
			set { m_IsSet = value; }
		}

		object m_Object;
		public object Object 
		{
			get { return m_Object; }
			set { m_Object = value; }
		}

		#endregion Properties

		#region Construction
		public k_PropertyState()
		{}

		#endregion Construction
	}
}
