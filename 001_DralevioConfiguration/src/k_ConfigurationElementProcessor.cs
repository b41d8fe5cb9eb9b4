/*
 * Maps configuration elements onto object properties, reading through IConfigurationElementReader
 * and writing through IConfigurationElementWriter. Property definitions come from reflecting
 * ConfigurationPropertyAttribute on the element type, cached per type and copied into each
 * processor, and can be changed per processor with AddProperty, SetProperty and RemoveProperty.
 * Read walks the children of one element and matches each name to a definition; scalars go through
 * ReadValue, and nested elements go through ReadPropertyValue and a child processor chosen by
 * GetConfigurationProcessorType. Every result reaches the object through HandleObjectValue.
 * Per-property state, holding the last value, whether it was set and the child processor, is
 * created on demand and kept across calls, and CheckPropertyStates applies defaults and required
 * checks when an element ends; Write reverses the process, scalars first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Reflection;
using Dralevio.Configuration.ReaderWriter;

namespace Dralevio.Configuration
{
    public class k_ConfigurationElementProcessor
    {
        /// <summary>
        /// Reflection results are cached per element type for the whole process, and every processor
        /// built for the same type copies one dictionary instance. The cache is a plain Dictionary
        /// with no locking.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, k_ConfigurationProperty>>
            mk_ReflectedClassProperties =
                new Dictionary<Type, Dictionary<string, k_ConfigurationProperty>>();

        /// <summary>
        /// Starts as a copy of the cached dictionary from GetClassProperties, so AddProperty or
        /// SetProperty on one processor leaves every other processor of the same type alone.
        /// </summary>
        protected Dictionary<string, k_ConfigurationProperty> mk_Properties;
        /// <summary>
        /// Child processors by property name, created once by InstantiateElementProcessor and
        /// reused for every later appearance of that property until RemoveProperty drops them.
        /// </summary>
        protected Dictionary<string, k_ConfigurationElementProcessor> mk_PropertyProcessors;
        /// <summary>
        /// State per property name, added by CreatePropertyState; only RemoveProperty takes entries
        /// out, so states from one Read remain visible to later Read and Write calls on the same
        /// processor.
        /// </summary>
        protected Dictionary<string, k_PropertyState> mk_PropertyStates;
        /// <summary>
        /// Property that receives child elements this processor does not recognise; null turns
        /// forwarding off.
        /// </summary>
        protected string ms_ForwardPropertyName;

        public k_ConfigurationElementProcessor(Type ak_ElementType, object[] ak_Attributes)
        {
            // A null type, as used for dictionary entries, starts with no properties, which are
            // then added one by one with AddProperty.
            if (ak_ElementType == null)
                mk_Properties = new Dictionary<string, k_ConfigurationProperty>();
            else
                mk_Properties = new Dictionary<string, k_ConfigurationProperty>(GetClassProperties(ak_ElementType));
            k_ConfigurationProperty loKCP;
            // A property mapped to the empty name becomes the forward target, and Write emits its
            // content without an element of its own, so its fields read and write as if they
            // belonged to this element.
            if (mk_Properties.TryGetValue("", out loKCP))
                ForwardPropertyName = "";
            mk_PropertyProcessors = new Dictionary<string, k_ConfigurationElementProcessor>();
            mk_PropertyStates = new Dictionary<string, k_PropertyState>();
        }

        public static Dictionary<string, k_ConfigurationProperty> GetClassProperties(Type ak_ElementType)
        {
            Dictionary<string, k_ConfigurationProperty> loProperties;
            // Reflection runs once per type; later calls return the cached dictionary itself,
            // which the constructor copies before any change. An exception below leaves the type
            // uncached, so the next call scans again.
            if (!mk_ReflectedClassProperties.TryGetValue(ak_ElementType, out loProperties))
            {
                loProperties = new Dictionary<string, k_ConfigurationProperty>();
                foreach (var loPropertyInfo in ak_ElementType.GetProperties())
                {
                    ConfigurationPropertyAttribute loAttrib =
                        Attribute.GetCustomAttribute(loPropertyInfo, typeof (ConfigurationPropertyAttribute)) as
                            ConfigurationPropertyAttribute;
                    if (loAttrib != null)
                    {
                        // A null attribute name falls back to the property name.
                        string lsName = loAttrib.Name ?? loPropertyInfo.Name;
                        Type loProcessorType = GetConfigurationProcessorType(loPropertyInfo.PropertyType,
                            Attribute.GetCustomAttributes(loPropertyInfo));

                        // The combination is rejected while reflecting, so it fails as soon as a
                        // processor is built for the type, before any document is read.
                        if (loAttrib.DefaultValueDefined)
                        {
                            if (loAttrib.IsRequired)
                                throw new k_ConfigurationErrorsException(
                                    "DefaultValue and IsRequired defined for property \"" + loAttrib.Name +
                                    "\". You may only define a default value OR IsRequired!");
                        }
                        TypeConverter loTypeConverter = null;
                        TypeConverterAttribute loTypeConverterAttrib =
                            Attribute.GetCustomAttribute(loPropertyInfo, typeof (TypeConverterAttribute)) as
                                TypeConverterAttribute;
                        if (loTypeConverterAttrib != null)
                        {
                            // Type.GetType with true throws when the name can't be resolved; the
                            // converter is then built with its parameterless constructor, and the
                            // cast yields null if it is not a TypeConverter.
                            Type loType = Type.GetType(loTypeConverterAttrib.ConverterTypeName, true);
                            loTypeConverter =
                                Assembly.GetAssembly(loType).CreateInstance(loType.FullName) as TypeConverter;
                        }
                        ConfigurationValidatorBase loValidator = null;
                        ConfigurationValidatorAttribute loValidatorAttrib =
                            Attribute.GetCustomAttribute(loPropertyInfo, typeof (ConfigurationValidatorAttribute)) as
                                ConfigurationValidatorAttribute;
                        if (loValidatorAttrib != null)
                        {
                            loValidator = loValidatorAttrib.ValidatorInstance;
                            // The validator is checked against the declared property type once
                            // here, so a mismatch is reported before any value is read.
                            if (loValidator.CanValidate(loPropertyInfo.PropertyType) == false)
                                throw new k_ConfigurationErrorsException("Validator for property \"" + loAttrib.Name +
                                                                         "\" can not validate property type \"" +
                                                                         loPropertyInfo.PropertyType + "\".");
                        }
                        // Dictionary.Add throws ArgumentException if two properties map to the
                        // same configuration name.
                        loProperties.Add(lsName, new k_ConfigurationProperty(loPropertyInfo.PropertyType,
                            loAttrib.DefaultValue,
                            loAttrib.DefaultValueDefined,
                            loAttrib.IsRequired,
                            loTypeConverter,
                            loValidator,
                            loProcessorType,
                            loPropertyInfo.GetSetMethod(),
                            loPropertyInfo.GetGetMethod(),
                            loPropertyInfo.GetCustomAttributes(true)));
                    }
                }
                mk_ReflectedClassProperties.Add(ak_ElementType, loProperties);
            }
            return loProperties;
        }

        /// <summary>
        /// Returns null for plain value properties. The result is what IsConfigurationElement and
        /// InstantiateElementProcessor depend on to decide between a nested processor and a scalar
        /// read.
        /// </summary>
        public static Type GetConfigurationProcessorType(Type ak_PropertyType, Attribute[] ak_PropertyAttributes)
        {
            Type loProcessorType = null;
            ConfigurationElementAttribute loClassAttrib =
                Attribute.GetCustomAttribute(ak_PropertyType, typeof (ConfigurationElementAttribute)) as
                    ConfigurationElementAttribute;
            // An attribute on the property's type wins over property attributes; without an
            // explicit processor type the plain base processor is used.
            if (loClassAttrib != null)
            {
                if (loClassAttrib.Type != null)
                    loProcessorType = loClassAttrib.Type;
                else
                    loProcessorType = typeof (k_ConfigurationElementProcessor);
            }
            //	Handle dictionary and list attributes
            if ((loProcessorType == null) && (ak_PropertyAttributes != null))
            {
                bool lbFound = false;
                foreach (var loPropertyAttribute in ak_PropertyAttributes)
                {
                    // Attribute types are compared exactly, so subclasses of the dictionary or
                    // list attribute are not recognised.
                    if (loPropertyAttribute.GetType() == typeof (ConfigurationDictionaryAttribute))
                    {
                        // Only Dictionary<,> itself qualifies; for example Dictionary<string, int>
                        // yields k_ConfigurationDictionaryProcessorT<string, int>.
                        if (!ak_PropertyType.IsGenericType ||
                            ak_PropertyType.GetGenericTypeDefinition() != typeof (Dictionary<,>))
                            throw new k_ConfigurationErrorsException(
                                "ConfigurationDictionaryAttribute assigned to invalid property type \"" +
                                ak_PropertyType + "\".");
                        var loTypeArgs = ak_PropertyType.GetGenericArguments();
                        loProcessorType = typeof (k_ConfigurationDictionaryProcessorT<,>).MakeGenericType(loTypeArgs);
                        lbFound = true;
                    }
                    else if (loPropertyAttribute.GetType() == typeof (ConfigurationListAttribute))
                    {
                        // List<T> or an array qualifies; int[] and List<int> both yield
                        // k_ConfigurationListProcessorT<int>, the array's element type taking the
                        // place of the generic argument.
                        if ((!ak_PropertyType.IsGenericType ||
                             (ak_PropertyType.GetGenericTypeDefinition() != typeof (List<>))) &&
                            (!ak_PropertyType.IsArray))
                            throw new k_ConfigurationErrorsException(
                                "ConfigurationListAttribute assigned to invalid property type \"" + ak_PropertyType +
                                "\".");
                        Type[] loTypeArgs;
                        if (ak_PropertyType.IsGenericType)
                            loTypeArgs = ak_PropertyType.GetGenericArguments();
                        else
                            loTypeArgs = new[] {ak_PropertyType.GetElementType()};
                        loProcessorType = typeof (k_ConfigurationListProcessorT<>).MakeGenericType(loTypeArgs);
                        lbFound = true;
                    }
                    // The first list or dictionary attribute decides; any later ones are ignored.
                    if (lbFound)
                        break;
                }
            }
            return loProcessorType;
        }

        /// <summary>
        /// Not a pure lookup: for a known name without state it creates one through
        /// CreatePropertyState, which may also build a child processor. Unknown names give null.
        /// </summary>
        public k_PropertyState this[string as_PropertyName]
        {
            get
            {
                k_PropertyState loState;
                if (mk_PropertyStates.TryGetValue(as_PropertyName, out loState))
                    return loState;
                k_ConfigurationProperty loPropInfo;
                if (!mk_Properties.TryGetValue(as_PropertyName, out loPropInfo))
                    return null;
                loState = CreatePropertyState(as_PropertyName, loPropInfo);
                return loState;
            }
        }

        public string ForwardPropertyName
        {
            get { return ms_ForwardPropertyName; }
            set { ms_ForwardPropertyName = value; }
        }


        /// <summary>
        /// Runs after all children of an element were read. Only properties with a default or
        /// marked required are examined, and only those never set count as missing.
        /// </summary>
        protected virtual void CheckPropertyStates(object ak_Object)
        {
            foreach (KeyValuePair<string, k_ConfigurationProperty> loEntry in mk_Properties)
            {
                if ((loEntry.Value.DefaultValueDefined == false) && (loEntry.Value.IsRequired == false))
                    continue;
                k_PropertyState loState;
                if (!mk_PropertyStates.TryGetValue(loEntry.Key, out loState))
                    loState = null;
                // The default branch is tested first, so a property given both flags through
                // AddProperty gets its default and never raises the required error.
                if (loEntry.Value.DefaultValueDefined)
                {
                    if ((loState == null) || !loState.IsSet)
                    {
                        // For a nested element property this also builds its child processor.
                        loState = CreatePropertyState(loEntry.Key, loEntry.Value);
                        // The default goes through HandleObjectValue, so the property counts as set
                        // and its setter runs even though the document did not contain it.
                        loState.Object = loEntry.Value.DefaultValue;
                        HandleObjectValue(ak_Object, loState, loEntry.Value.DefaultValue);
                    }
                }
                else if (loEntry.Value.IsRequired)
                {
                    if ((loState == null) || !loState.IsSet)
                        throw new k_ConfigurationErrorsException("Value for property \"" + loEntry.Key +
                                                                 "\" is required, but missing.");
                }
            }
        }

        /// <summary>
        /// Child processor types must be creatable from the arguments (Type, object[]): the
        /// property type and its Attributes, among which k_ConfigurationDictionaryProcessorT looks
        /// for its ConfigurationDictionaryAttribute.
        /// </summary>
        internal virtual k_ConfigurationElementProcessor InstantiateElementProcessor(string as_PropertyName,
            k_ConfigurationProperty ak_PropertyInfo)
        {
            k_ConfigurationElementProcessor loProcessor;
            if (mk_PropertyProcessors.TryGetValue(as_PropertyName, out loProcessor))
                return loProcessor;
            Assembly loAssembly = Assembly.GetAssembly(ak_PropertyInfo.ConfigurationElementProcessorType);
            if (loAssembly == null)
                throw new k_ConfigurationErrorsException("Could not load assembly for class " +
                                                         ak_PropertyInfo.ConfigurationElementProcessorType.FullName +
                                                         " of property " + as_PropertyName + ".");
            object[] loParams = new object[2] {ak_PropertyInfo.Type, ak_PropertyInfo.Attributes};
            loProcessor = loAssembly.CreateInstance(ak_PropertyInfo.ConfigurationElementProcessorType.FullName, false,
                BindingFlags.Default, null, loParams, null, null) as k_ConfigurationElementProcessor;
            mk_PropertyProcessors.Add(as_PropertyName, loProcessor);
            return loProcessor;
        }

        protected k_PropertyState GetState(string as_PropertyName)
        {
            k_PropertyState loState;
            if (!mk_PropertyStates.TryGetValue(as_PropertyName, out loState))
                return null;
            return loState;
        }

        /// <summary>
        /// Idempotent per name: a second child with the same name reuses the stored state and child
        /// processor, so two occurrences of a scalar call its setter twice and the second value
        /// stays.
        /// </summary>
        internal virtual k_PropertyState CreatePropertyState(string as_PropertyName, k_ConfigurationProperty ak_PropertyInfo)
        {
            k_PropertyState loState = GetState(as_PropertyName);
            if (loState != null)
                return loState;

            loState = new k_PropertyState();
            loState.Property = ak_PropertyInfo;
            mk_PropertyStates.Add(as_PropertyName, loState);

            if (!ak_PropertyInfo.IsConfigurationElement)
                return loState;

            loState.ElementProcessor = InstantiateElementProcessor(as_PropertyName, ak_PropertyInfo);
            return loState;
        }

        /// <summary>
        /// Returns null without a getter, so Write and RecursivelyCreateProcessors fall back to the
        /// value kept in the property's state.
        /// </summary>
        protected virtual object GetPropertyValue(k_ConfigurationProperty ak_Property, object ak_Object)
        {
            if (ak_Property.GetMethod == null)
                return null;
            return ak_Property.GetValue(ak_Object);
        }

        public virtual void Read(object ak_Object, IConfigurationElementReader ak_Reader)
        {
            // The first MoveToNext leaves the current node before the children are examined; the
            // last one moves on only after defaults and required checks have run.
            bool lbOkay = ak_Reader.MoveToNext();
            bool lbSuccess = true;
            // The loop stops at EndElement or when Skip reports failure, so every ReadProperty or
            // Skip has to move the reader forward.
            while ((ak_Reader.Type != e_ConfigurationNodeType.EndElement) && lbSuccess)
            {
                // Unmatched children are skipped, not rejected.
                if (!ReadProperty(ak_Object, ak_Reader))
                    lbSuccess = ak_Reader.Skip();
            }
            if (!lbSuccess)
                throw new k_ConfigurationErrorsException("Unexpectedly reached end of file!");
            CheckPropertyStates(ak_Object);
            lbOkay = ak_Reader.MoveToNext();
        }

        public virtual bool ReadProperty(object ak_Object, IConfigurationElementReader ak_Reader)
        {
            k_ConfigurationProperty loPropInfo;
            if (mk_Properties.TryGetValue(ak_Reader.Name, out loPropInfo))
            {
                // The state exists before the value is read, so ReadPropertyValue can use the
                // child processor it holds.
                k_PropertyState loState = CreatePropertyState(ak_Reader.Name, loPropInfo);
                object loValue = null;
                if (loPropInfo.IsConfigurationElement)
                    loValue = ReadPropertyValue(ak_Reader, loPropInfo, loState, loValue);
                else
                    ReadValue(ak_Reader, loPropInfo, ref loValue);
                // The value is kept in the state as well as passed to the setter, which lets Write
                // fall back to it when the property has no getter.
                loState.Object = loValue;
                HandleObjectValue(ak_Object, loState, loValue);
                return true;
            }
            // Unknown name: the child is passed on to the object held by the forward property,
            // which is created on first use.
            if (ms_ForwardPropertyName != null)
            {
                if (mk_Properties.TryGetValue(ms_ForwardPropertyName, out loPropInfo))
                {
                    k_PropertyState loState = CreatePropertyState(ms_ForwardPropertyName, loPropInfo);
                    // All forwarded children fill the same object because the state and its Object
                    // persist; the object is created and assigned to the parent even if the child
                    // processor then does not recognise the name.
                    if (loState.Object == null)
                    {
                        // For a scalar forward property nothing is created here.
                        if (loPropInfo.IsConfigurationElement)
                        {
                            Assembly loAssembly = Assembly.GetAssembly(loPropInfo.Type);
                            if (loAssembly == null)
                                throw new k_ConfigurationErrorsException("Could not load assembly for class \"" +
                                                                         loPropInfo.Type.FullName + "\" of property \"" + ak_Reader.Name +
                                                                         "\".");
                            object loObject;
                            try
                            {
                                // Uses the type's parameterless constructor; any failure is
                                // wrapped with the class and property names.
                                loObject = loAssembly.CreateInstance(loPropInfo.Type.FullName);
                            }
                            catch (Exception e)
                            {
                                throw new k_ConfigurationErrorsException("Could not create instance from class \"" +
                                                                         loPropInfo.Type.FullName + "\" of property \"" + ak_Reader.Name +
                                                                         "\".", e);
                            }
                            loState.Object = loObject;
                            HandleObjectValue(ak_Object, loState, loObject);
                        }
                    }
                    // The child processor's answer is returned as is, so false makes Read skip the
                    // child; the child processor may forward once more.
                    return (loState.Object != null) && loState.ElementProcessor.ReadProperty(loState.Object, ak_Reader);
                }
            }
            return false;
        }

        /// <summary>
        /// The incoming ak_Object is never read; it is replaced by a new instance or list.
        /// </summary>
        private static object ReadPropertyValue(IConfigurationElementReader ak_Reader, k_ConfigurationProperty ak_PropertyInfo, k_PropertyState ak_PropertyState, object ak_Object)
        {
            Assembly loAssembly = Assembly.GetAssembly(ak_PropertyInfo.Type);
            if (loAssembly == null)
                throw new k_ConfigurationErrorsException("Could not load assembly for class \"" +
                                                         ak_PropertyInfo.Type.FullName + "\" of property \"" + ak_Reader.Name +
                                                         "\".");
            if (!ak_PropertyInfo.Type.IsArray)
            {
                ak_Object = loAssembly.CreateInstance(ak_PropertyInfo.Type.FullName);
                ak_PropertyState.ElementProcessor.Read(ak_Object, ak_Reader);
            }
            else
            {
                // Arrays are read into a List<T> first because the count is unknown; an int[]
                // property fills a List<int>, and ToArray turns it into the int[] passed on to the
                // setter.
                Type[] loTypeArgs = {ak_PropertyInfo.Type.GetElementType()};
                object loList = Activator.CreateInstance(typeof (List<>).MakeGenericType(loTypeArgs));
                ak_PropertyState.ElementProcessor.Read(loList, ak_Reader);
                ak_Object = loList.GetType().GetMethod("ToArray").Invoke(loList, null);
            }
            // Validation sees the finished object, after the child processor has applied its own
            // defaults and required checks.
            if (ak_PropertyInfo.Validator != null)
            {
                try
                {
                    ak_PropertyInfo.Validator.Validate(ak_Object);
                }
                catch (ArgumentException e)
                {
                    throw new k_ConfigurationErrorsException("Validation of property \"" + ak_Reader.Name +
                                                             "\" failed for value \"" + ak_Object.ToString() + "\":\n" + e.ToString());
                }
            }
            return ak_Object;
        }

        protected virtual void ReadValue(IConfigurationElementReader ak_Reader, k_ConfigurationProperty ak_Property, ref object ak_Object)
        {
            Type loType;
            // Enums and converted properties ask the reader for a string; everything else asks for
            // the property's own type, leaving that conversion to the reader.
            if (ak_Property.TypeConverter == null)
            {
                if (ak_Property.Type.IsEnum)
                    loType = typeof (string);
                else
                    loType = ak_Property.Type;
            }
            else
                loType = typeof (string);

            object lsContent = null;
            // On failure the reader is still moved on, so Read makes progress; the value then used
            // is whatever TryReadValue left in lsContent.
            if (!ak_Reader.TryReadValue(loType, ref lsContent))
                ak_Reader.MoveToNext();
            if (ak_Property.TypeConverter == null)
            {
                if (ak_Property.Type.IsEnum)
                {
                    try
                    {
                        // Enum.Parse is case-sensitive here: for an enum Mode with members Fast
                        // and Slow, "Slow" gives Mode.Slow while "slow" fails and is reported as a
                        // configuration error.
                        ak_Object = Enum.Parse(ak_Property.Type, (string) lsContent);
                    }
                    catch
                    {
                        throw new k_ConfigurationErrorsException("Could not convert \"" + lsContent +
                                                                 "\" to an element of the enumeration \"" +
                                                                 ak_Property.Type.FullName + "\"");
                    }
                }
                else
                    ak_Object = lsContent;
            }
            else
            {
                if (!ak_Property.TypeConverter.CanConvertFrom(typeof (string)))
                    throw new k_ConfigurationErrorsException("Type converter " + ak_Property.TypeConverter.GetType() +
                                                             " does not support conversion from string.");
                // Invariant culture makes text such as "1.5" convert the same way whatever the
                // current culture is.
                ak_Object = ak_Property.TypeConverter.ConvertFromInvariantString((string) lsContent);
            }
            if (ak_Property.Validator != null)
            {
                try
                {
                    ak_Property.Validator.Validate(ak_Object);
                }
                catch (ArgumentException e)
                {
                    throw new k_ConfigurationErrorsException("Validation of property \"" + ak_Reader.Name +
                                                             "\" failed for value \"" + ak_Object.ToString() + "\":\n" + e.ToString());
                }
            }
        }

        /// <summary>
        /// Creates states and child processors for every nested element property that currently has
        /// a value, at every depth, taking the value from the getter or else from the stored state;
        /// properties without a value are passed over.
        /// </summary>
        public void RecursivelyCreateProcessors(object ak_Object)
        {
            foreach (KeyValuePair<string, k_ConfigurationProperty> loEntry in mk_Properties)
            {
                if (!loEntry.Value.IsConfigurationElement)
                    continue;
                object loObject = null;
                if (ak_Object != null)
                    loObject = GetPropertyValue(loEntry.Value, ak_Object);
                if (loObject == null)
                {
                    k_PropertyState loState = GetState(loEntry.Key);
                    if (loState != null)
                        loObject = loState.Object;
                }
                if (loObject != null)
                {
                    k_PropertyState loPropState = CreatePropertyState(loEntry.Key, loEntry.Value);
                    loPropState.ElementProcessor.RecursivelyCreateProcessors(loObject);
                }
            }
        }

        internal virtual void HandleObjectValue(object ak_Parent, k_PropertyState ak_PropertyState, object ak_Value)
        {
            object[] loParams = { ak_Value };
            // MethodInfo.Invoke wraps setter exceptions in TargetInvocationException, and IsSet is
            // only reached after the setter returned. The dictionary processor overrides this
            // method to add entries instead of calling a setter.
            ak_PropertyState.Property.SetMethod.Invoke(ak_Parent, loParams);
            ak_PropertyState.IsSet = true;
        }

        public bool TryGetProperty(string as_Name, out k_ConfigurationProperty ak_ConfigurationProperty)
        {
            return mk_Properties.TryGetValue(as_Name, out ak_ConfigurationProperty);
        }

        public void AddProperty(string as_Name, k_ConfigurationProperty ak_ConfigurationProperty)
        {
            try
            {
                // ArgumentNullException derives from ArgumentException, so a null name is reported
                // the same way as a duplicate one.
                mk_Properties.Add(as_Name, ak_ConfigurationProperty);
            }
            catch (ArgumentException)
            {
                throw new k_ConfigurationErrorsException("Could not create configuration property for key \"" +
                                                         as_Name + "\" of type \"" + ak_ConfigurationProperty.Type +
                                                         "\"");
            }
        }

        /// <summary>
        /// The stored state and nested processor are dropped together with the definition, so a
        /// later property with the same name starts unset, with a processor for its own type.
        /// </summary>
        public bool RemoveProperty(string as_Name)
        {
            bool lbRemovedState = mk_PropertyStates.Remove(as_Name);
            mk_PropertyProcessors.Remove(as_Name);
            return mk_Properties.Remove(as_Name);
        }

        public void SetProperty(string as_Name, k_ConfigurationProperty ak_ConfigurationProperty)
        {
            // The old state and child processor are discarded with the definition, so nothing read
            // under the old definition survives.
            RemoveProperty(as_Name);
            mk_Properties[as_Name] = ak_ConfigurationProperty;
        }
        public void SetProperty(string as_Name, k_ConfigurationProperty ak_ConfigurationProperty, object ak_Object)
        {
            RemoveProperty(as_Name);
            mk_Properties[as_Name] = ak_ConfigurationProperty;
            // The preset Object is used by Write when the getter gives null, but IsSet stays
            // false, so CheckPropertyStates still applies a default or raises the required error.
            k_PropertyState loPropState = CreatePropertyState(as_Name, ak_ConfigurationProperty);
            loPropState.Object = ak_Object;
        }

        public virtual void Write(object ak_Object, IConfigurationElementWriter ak_Writer)
        {
            if (ak_Writer == null)
                throw new ArgumentNullException(@"writer");
            // Two passes put every scalar value of an element before any of its nested elements.
            foreach (KeyValuePair<string, k_ConfigurationProperty> loEntry in mk_Properties)
            {
                if (loEntry.Value.IsConfigurationElement)
                    continue;
                object loObject = null;
                if (ak_Object != null)
                    loObject = GetPropertyValue(loEntry.Value, ak_Object);
                if (loObject == null)
                {
                    k_PropertyState loState = GetState(loEntry.Key);
                    if (loState != null)
                        loObject = loState.Object;
                }
                // Null values are left out entirely rather than written as empty elements.
                if (loObject != null)
                    WriteValue(ak_Writer, loEntry.Key, loEntry.Value, loObject);
            }
            foreach (KeyValuePair<string, k_ConfigurationProperty> loEntry in mk_Properties)
            {
                if (!loEntry.Value.IsConfigurationElement)
                    continue;
                object loObject = null;
                if (ak_Object != null)
                    loObject = GetPropertyValue(loEntry.Value, ak_Object);
                if (loObject == null)
                {
                    k_PropertyState loState = GetState(loEntry.Key);
                    if (loState != null)
                        loObject = loState.Object;
                }
                if (loObject != null)
                {
                    k_PropertyState loPropState = CreatePropertyState(loEntry.Key, loEntry.Value);
                    // Nested objects are validated on write too, before any of their content is
                    // emitted.
                    if (loPropState.Property.Validator != null)
                    {
                        try
                        {
                            loPropState.Property.Validator.Validate(loObject);
                        }
                        catch (ArgumentException e)
                        {
                            throw new k_ConfigurationErrorsException("Validation of property \"" + loEntry.Key +
                                                                     "\" failed for value \"" + loObject.ToString() +
                                                                     "\":\n" + e.ToString());
                        }
                    }
                    // The empty-named forward property writes its content inline, which is the
                    // layout that forwarding in ReadProperty reads back.
                    if (!string.IsNullOrEmpty(loEntry.Key))
                        ak_Writer.WriteStartElement(loEntry.Key);
                    loPropState.ElementProcessor.Write(loObject, ak_Writer);
                    if (!string.IsNullOrEmpty(loEntry.Key))
                        ak_Writer.WriteEndElement();
                }
            }
        }

        protected virtual void WriteValue(IConfigurationElementWriter ak_Writer, string as_Name, k_ConfigurationProperty ak_Property, object ak_Object)
        {
            if (ak_Property.Validator != null)
            {
                try
                {
                    ak_Property.Validator.Validate(ak_Object);
                }
                catch (ArgumentException e)
                {
                    throw new k_ConfigurationErrorsException("Validation of property \"" + as_Name +
                                                             "\" failed for value \"" + ak_Object.ToString() +
                                                             "\":\n" + e.ToString());
                }
            }
            object loObject;
            if (ak_Property.TypeConverter == null)
            {
                // Enums are written by name, for example Mode.Slow as "Slow", the form that
                // Enum.Parse in ReadValue expects.
                if (ak_Object is Enum)
                    ak_Object = ak_Object.ToString();
                // Other values go to the writer as objects, matching ReadValue asking the reader
                // for the property's own type.
                loObject = ak_Object;
            }
            else
            {
                if (!ak_Property.TypeConverter.CanConvertTo(typeof (string)))
                    throw new k_ConfigurationErrorsException("Type converter " + ak_Property.TypeConverter.GetType() +
                                                             " does not support conversion to string.");
                // Invariant text keeps the output readable by ConvertFromInvariantString in
                // ReadValue regardless of culture.
                loObject = ak_Property.TypeConverter.ConvertToInvariantString(ak_Object);
            }
            ak_Writer.WriteElement(as_Name, loObject);
        }
    }
}
