/*
 * Loads, holds and saves a tree of configuration objects addressed by slash-separated symbolic
 * paths such as "A/B/C". Each path segment is a property declared on the processor of its parent
 * path, and top-level segments are declared on the k_Configuration itself. A path, and its parent
 * path before it, must be declared through AddElementDeclaration, AddElement or GetElement<T>
 * before it can be set or read. Reading goes through the readers in Source.ReaderInfos in the
 * order they are enumerated, bracketed by PreRead and PostRead. Writing goes to the single Source
 * writer under a "Configuration" root element. The attribute classes at the end carry names,
 * defaults and flags for element, property, dictionary and list mappings.
 */
namespace Dralevio.Configuration
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.ComponentModel;
    using Dralevio.Configuration.ReaderWriter;

    /// <summary>
    /// k_Configuration base class, for dynamically generated configuration section classes.
    /// </summary>
    public class k_Configuration : k_ConfigurationElementProcessor, IConfiguration
    {
        #region constructors:

        /// <summary>
        /// Passing null to the base gives the section itself no element type or attributes. mk_Data
        /// must exist before any HandleObjectValue call stores into it.
        /// </summary>
        public k_Configuration()
            : base(null, null)
        {
            mk_Data = new Dictionary<k_ConfigurationProperty, object>();
        }

        #endregion

        /// <summary>
        /// Holds the values recorded by HandleObjectValue, one per property; a later value for the
        /// same property replaces the earlier one.
        /// </summary>
        private Dictionary<k_ConfigurationProperty, object> mk_Data;

        #region private methods:

        /// <summary>
        /// Creates the object for a declared path on first use, then reads it from every reader
        /// that can move to that path. The read runs on every call, so repeated calls read again
        /// into the same object rather than returning it untouched. Source must be set, because it
        /// is used here without a null check.
        /// </summary>
        private object GetElement(string as_SymbPath)
        {
            k_PropertyState lk_State = GetPropertyState(as_SymbPath);
            if (lk_State == null)
            {
                throw new ArgumentException("Unknown symbol path.");
            }
            
            // On first access the instance needs a public parameterless constructor, and it gets
            // its own processor built from the property's type and attributes.
            if (lk_State.Object == null)
            {
                lk_State.Object = Activator.CreateInstance(lk_State.Property.Type);
                lk_State.ElementProcessor = new k_ConfigurationElementProcessor(lk_State.Property.Type,
                    lk_State.Property.Attributes);

                // A nested object is handed to its parent's processor. For "A/B" the parent key is
                // "A"; a top-level path such as "A" has an empty key and skips this step.
                string ls_ParentKey = GetParentKey(as_SymbPath);
                if (ls_ParentKey.Length > 0)
                {
                    k_PropertyState lk_Parent = GetPropertyState(ls_ParentKey);
                    lk_Parent.ElementProcessor.HandleObjectValue(lk_Parent.Object, lk_State, lk_State.Object);
                }
            }

            Source.PreRead();

            foreach (k_ReaderInfo lk_ReaderInfo in Source.ReaderInfos)
            {
                // A reader that fails to open is still closed. The exception propagates only if
                // that reader is Required; otherwise the reader is skipped and the remaining
                // readers still run.
                try
                {
                    lk_ReaderInfo.Reader.Open();
                }
                catch (Exception x)
                {
                    lk_ReaderInfo.Reader.Close();
                    if (lk_ReaderInfo.Required)
                    {
                        throw x;
                    }
                    continue;
                }
                
                try
                {
                    // Only readers that contain the path touch the object, and each of them reads
                    // into the same instance.
                    if (lk_ReaderInfo.Reader.MoveTo(as_SymbPath))
                    {
                        lk_State.ElementProcessor.Read(lk_State.Object, lk_ReaderInfo.Reader);
                    }
                }
                finally
                {
                    // Closing in finally keeps a failed read from leaving the reader open before
                    // the next reader is tried.
                    lk_ReaderInfo.Reader.Close();
                }
            }
            
            Source.PostRead();

            return lk_State.Object;
        }

		/// <summary>
		/// Replacing the dictionary drops every value stored through HandleObjectValue; declarations
		/// and the Source remain.
		/// </summary>
		public void ClearData()
		{
			mk_Data = new Dictionary<k_ConfigurationProperty, object>();
		}

        /// <summary>
        /// Read - Reads the configuration configuration.
        /// </summary>
        public void Read()
        {
            // Uses the same open, skip and close handling as GetElement, but each reader is read
            // into the whole section from its root through the base Read, instead of into one
            // path.
            Source.PreRead();

            foreach (k_ReaderInfo lk_ReaderInfo in Source.ReaderInfos)
            {
                try
                {
                    lk_ReaderInfo.Reader.Open();
                }
                catch (Exception x)
                {
                    lk_ReaderInfo.Reader.Close();
                    if (lk_ReaderInfo.Required)
                    {
                        throw x;
                    }
                    continue;
                }

                try
                {
                    Read(this, lk_ReaderInfo.Reader);
                }
                finally
                {
                    lk_ReaderInfo.Reader.Close();
                }
            }

            Source.PostRead();
        }

        /// <summary>
        /// Returns the processor on which the last segment of a path must be declared. That is this
        /// section for a top-level path, otherwise the processor of the parent path's state; an
        /// undeclared parent throws ArgumentException.
        /// </summary>
        private k_ConfigurationElementProcessor GetElementParent(string as_SymbPath)
        {
            k_ConfigurationElementProcessor lk_Parent = this;

            string ls_ParentPath = GetParentKey(as_SymbPath);
            if (ls_ParentPath.Length > 0)
            {
                k_PropertyState lk_State = GetPropertyState(ls_ParentPath);
                if (lk_State == null)
                {
                    throw new ArgumentException("Invalid base path \"" + ls_ParentPath + "\"");
                }
                lk_Parent = lk_State.ElementProcessor;
            }

            return lk_Parent;
        }

        /// <summary>
        /// Strips the last segment: "A/B/C" gives "A/B", and "A" gives an empty string. A null path
        /// throws ArgumentNullException.
        /// </summary>
        private string GetParentKey(string as_SymbPath)
        {
            if (as_SymbPath == null)
            {
                throw new ArgumentNullException("as_SymbPath");
            }
            int li_Pos = as_SymbPath.LastIndexOf('/');
            if (li_Pos == -1)
            {
                return string.Empty;
            }
            return as_SymbPath.Substring(0, li_Pos);
        }

        /// <summary>
        /// Unlike GetElement, this returns null for an unknown path instead of throwing, and it
        /// neither creates nor reads the object.
        /// </summary>
        private object GetPropertyValue(string as_SymbPath)
        {
            k_PropertyState lk_State = GetPropertyState(as_SymbPath);
            if (lk_State == null)
            {
                return null;
            }
            return lk_State.Object;
        }

        /// <summary>
        /// Resolves a path one segment at a time, the first through this section's indexer and each
        /// later one through the previous state's processor. Any unknown segment yields null, so
        /// for "A/B" both "A" and "B" must be declared.
        /// </summary>
        private k_PropertyState GetPropertyState(string as_SymbPath)
        {
            if (as_SymbPath == null)
            {
                throw new ArgumentNullException("as_SymbPath");
            }
            string[] lk_PathSegment = as_SymbPath.Split('/');
            k_PropertyState lk_CurProperty = null;
            foreach (string ls_Segment in lk_PathSegment)
            {
                if (lk_CurProperty == null)
                {
                    lk_CurProperty = this[ls_Segment];
                }
                else
                {
                    lk_CurProperty = lk_CurProperty.ElementProcessor[ls_Segment];
                }

                if (lk_CurProperty == null)
                {
                    return null;
                }
            }

            return lk_CurProperty;
        }

        #endregion

        #region internal methods:

        /// <summary>
        /// Stores the value in mk_Data keyed by its property, and ak_Element is not used. Handing
        /// over the same property again overwrites the earlier value.
        /// </summary>
        internal override void HandleObjectValue(object ak_Element, k_PropertyState ak_State, object ak_Value)
        {
            mk_Data[ak_State.Property] = ak_Value;
        }

        #endregion

        #region public properties:

        /// <summary>
        /// Must be set before Read, GetElement or Write. Only Write checks it and reports a missing
        /// source.
        /// </summary>
        public IConfigurationSource Source
        {
            get
            {
                return mk_Source;
            }
            set
            {
                mk_Source = value;
            }
        }
        private IConfigurationSource mk_Source;

        #endregion

        #region public methods:

        /// <summary>
        /// Declares the path with the element's runtime type, then stores the element as that
        /// state's object. A null element throws at GetType before anything is declared, and the
        /// parent path must already be declared.
        /// </summary>
        public void AddElement(string as_SymbPath, object ak_Element)
        {
            this.AddElementDeclaration(as_SymbPath, ak_Element.GetType());
            this.GetPropertyState(as_SymbPath).Object = ak_Element;
        }

        /// <summary>
        /// Declares the last segment of the path on its parent's processor; for "A/B" the property
        /// "B" is set on A's processor. If a property with that name and the same type already
        /// exists, the method returns early and keeps it. A different type replaces it with a new
        /// declaration that has no default value, converter, validator or attributes, and uses the
        /// processor type chosen for the element type.
        /// </summary>
        public void AddElementDeclaration(string as_SymbPath, Type ak_ElementType)
	    {
            k_ConfigurationElementProcessor lk_ECP = GetElementParent(as_SymbPath);

            int li_Pos = as_SymbPath.LastIndexOf('/');
            string ls_Prop = (li_Pos != -1) ? as_SymbPath.Substring(li_Pos + 1) : as_SymbPath;

            k_ConfigurationProperty lk_CP;
            if (lk_ECP.TryGetProperty(ls_Prop, out lk_CP))
            {
                if (lk_CP.Type == ak_ElementType)
                {
                    return;
                }
            }
            
            Type lk_ProcessorType = GetConfigurationProcessorType(ak_ElementType, null);
            lk_CP = new k_ConfigurationProperty(
                ak_ElementType,
                null,			// defaultValue: 
                false,			// readOnly:
                false,	// isAssemblyStringTransformationRequired: 
                null,		    // typeConverter:
                null,			// validator:
                lk_ProcessorType,	// elementProcessor:
                null,			// postReadMethodSet:
                null,			// postWriteMethodSet:
                null			// attributes:
                );
            lk_ECP.SetProperty(ls_Prop, lk_CP);
	    }

	    /// <summary>
	    /// Declares the path as T if needed, then loads it. The as cast yields null rather than
	    /// throwing if the object is not a T, and new hides the base member with the same name.
	    /// </summary>
	    public new T GetElement<T>(string as_SymbPath) where T : class
	    {
            this.AddElementDeclaration(as_SymbPath, typeof(T));
            return GetElement(as_SymbPath) as T;
	    }

		/// <summary>
		/// Reload - Reloads the user configuration.
		/// </summary>
		public void Reload()
		{
			// Clearing first drops values recorded earlier, so mk_Data holds only values recorded
			// during this read.
			ClearData();
			Read();
		}

	    public void RemoveElement(string as_SymbPath)
	    {
		    throw new Exception("The method or operation is not implemented.");
	    }

	    public void RemoveElementDeclaration(string as_SymbPath)
	    {
		    throw new Exception("The method or operation is not implemented.");
	    }

        /// <summary>
        /// Replaces the object at a declared path. An undeclared path throws before the type check,
        /// and the type must match the declared type exactly, so an instance of a subclass is
        /// rejected.
        /// </summary>
        public void SetElement(string as_SymbPath, object ak_Element)
        {
            k_PropertyState lk_State = this.GetPropertyState(as_SymbPath);
            if (lk_State == null)
            {
                throw new Exception("Element not found: " + as_SymbPath);
            }
            if (ak_Element.GetType() != lk_State.Property.Type)
            {
                throw new ArgumentException(
                    "Element has invalid type: \"" + lk_State.Property.Type.ToString() + "\" expected, but \"" +
                    ak_Element.GetType() + "\" found.");
            }
            
            lk_State.Object = ak_Element;
            // A fresh processor is built and filled for the new object's nested members, replacing
            // the processor used for the previous object.
            lk_State.ElementProcessor = new k_ConfigurationElementProcessor(lk_State.Property.Type, lk_State.Property.Attributes);
            lk_State.ElementProcessor.RecursivelyCreateProcessors(ak_Element);

            // As in GetElement, a nested object is passed to its parent's processor, while a
            // top-level object is not.
            string ls_ParentKey = GetParentKey(as_SymbPath);
            if (ls_ParentKey.Length > 0)
            {
                k_PropertyState lk_Parent = GetPropertyState(ls_ParentKey);
                lk_Parent.ElementProcessor.HandleObjectValue(lk_Parent.Object, lk_State, ak_Element);
            }
        }

        /// <summary>
        /// Write - Writes the configuration configuration.
        /// </summary>
        public void Write()
        {
            // Unlike the read paths, Write checks its preconditions and throws
            // InvalidOperationException before PreWrite is called.
            if (Source == null)
            {
                throw new InvalidOperationException("Source not defined");
            }
            if (Source.Writer == null)
            {
                throw new InvalidOperationException("Source writer not defined");
            }

            Source.PreWrite();
            Source.Writer.Open();
            // The writer is closed even when writing fails, but PostWrite runs only after a write
            // that did not throw.
            try
            {
                bool lb_Cont = Source.Writer.WriteStartDocument();
                lb_Cont = Source.Writer.WriteStartElement("Configuration");
                // The base processor writes the section's content between the root start and end
                // elements.
                Write(null, Source.Writer);
                lb_Cont = Source.Writer.WriteEndElement();
                Source.Writer.WriteEndDocument();
            }
            finally
            {
                Source.Writer.Close();
            }
            Source.PostWrite();
        }

        #endregion
	}

    /// <summary>
    /// Specifies configuration element attribute. This attribute can be attached to an object classs definition in order
    /// to specify its configuration element mapping. The class can then be used by configuration readers/writers.
    /// 
    /// The attribute has only one ctor without parameter. In that case the element name is the same as the class name.
    /// To specify a different element name, use the ConfigurationPropertyAttribute attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ConfigurationElementAttribute : System.Attribute
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        private System.Type mk_Type;
        public ConfigurationElementAttribute()
        {
        }
        public ConfigurationElementAttribute(System.Type ak_Type)
        {
            mk_Type = ak_Type;
        }
        public System.Type Type
        {
            get
            {
                return mk_Type;
            }
        }
    }

    /// <summary>
    /// Specifies configuration property attribute. This attribute can be attached to a class membervariable or
    /// property to specify its configuration element mapping.
    /// 
    /// Example: 
    /// 
    /// [ConfigurationProperty("Name")]
    /// [ConfigurationProperty("Address")]
    /// [ConfigurationProperty("Masters", IsRequired=false)]
    /// [ConfigurationProperty("A")] 
    /// [ConfigurationProperty("A/B/C/D")]
    /// [ConfigurationProperty("A/B/C/DefaultDescription", DefaultValue="Default description.")]
    /// [ConfigurationProperty("A/B/C/DefaultTimeOut", DefaultValue=30)]
    /// int DefaultTimeOut;
    /// 
    /// This attribute defines the default behaviour for a property. A missing configuration attribute causes
    /// the property of the configuration element to remain at its original value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ConfigurationPropertyAttribute : System.Attribute
    {
        /// <summary>
        /// Stays null when the parameterless constructor is used.
        /// </summary>
        private System.String ms_Name;
        private System.Object mk_DefaultValue;
        /// <summary>
        /// Only the DefaultValue setter sets this flag, so an explicit DefaultValue = null still
        /// counts as defined, while a default that was never set does not.
        /// </summary>
        private bool mb_DefaultValueDefined;
        private bool mb_IsRequired;

        public ConfigurationPropertyAttribute()
        {
        }
        public ConfigurationPropertyAttribute(System.String as_Name)
        {
            ms_Name = as_Name;
        }
        public System.String Name
        {
            get
            {
                return ms_Name;
            }
        }
        public System.Object DefaultValue
        {
            get
            {
                return mk_DefaultValue;
            }
            set
            {
                mk_DefaultValue = value;
                mb_DefaultValueDefined = true;
            }
        }
        public bool DefaultValueDefined
        {
            get
            {
                return mb_DefaultValueDefined;
            }
        }
        public bool IsRequired
        {
            get
            {
                return mb_IsRequired;
            }
            set
            {
                mb_IsRequired = value;
            }
        }
    }

    /// <summary>
    /// Specifies a dictionary attribute mapping. This attribute can be attached to a class dictionary member
    /// variable or property to specify its configuration element mapping.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ConfigurationDictionaryAttribute : System.Attribute
    {
        private System.String ms_ElementName;
        private System.String ms_KeyName;
        private System.String ms_ValueName;

        /// <summary>
        /// The two-argument form passes an empty value name, not null.
        /// </summary>
        public ConfigurationDictionaryAttribute(System.String as_ElementName, System.String as_KeyName)
            : this(as_ElementName, as_KeyName, string.Empty)
        {
        }
        public ConfigurationDictionaryAttribute(System.String as_ElementName, System.String as_KeyName, System.String as_ValueName)
        {
            ms_ElementName = as_ElementName;
            ms_KeyName = as_KeyName;
            ms_ValueName = as_ValueName;
        }
        public System.String ElementName
        {
            get
            {
                return ms_ElementName;
            }
        }
        public System.String KeyName
        {
            get
            {
                return ms_KeyName;
            }
        }
        public System.String ValueName
        {
            get
            {
                return ms_ValueName;
            }
        }
    }

    /// <summary>
    /// Specifies a list attribute mapping.
    /// This attribute can be attached to a List or Array class member variable or property to specify its configuration element mapping.
    /// Generic lists are not yet supported!
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = true)]
    public class ConfigurationListAttribute : System.Attribute
    {
        private readonly string ms_ElementName;

        public ConfigurationListAttribute(string as_ElementName)
        {
            ms_ElementName = as_ElementName;
        }

        public string ElementName
        {
            get
            {
                return ms_ElementName;
            }
        }
    }
}
