/*
 * Reads and writes a Dictionary<TKey, TValue> as repeated child elements, each holding one key and
 * one value. The constructor takes the element, key and value names from a
 * ConfigurationDictionaryAttribute and registers one entry property whose processor maps those
 * names onto the Key and Value of k_ConfigurationDictionaryEntryT. During reading, the base
 * ReadProperty meets each entry element and reads a new entry object with a fresh processor from
 * the overridden CreatePropertyState; HandleObjectValue then adds that entry to the dictionary.
 * Write wraps every pair in an entry and lets the shared entry processor write it.
 */
using System;
using System.Collections.Generic;
using Dralevio.Configuration.ReaderWriter;

namespace Dralevio.Configuration
{
    public class k_ConfigurationDictionaryProcessorT<TKey, TValue> : k_ConfigurationElementProcessor
    {
        /// <summary>
        /// Definition used for each entry element; it gets no getter or setter, so entries reach
        /// the dictionary only through the overridden HandleObjectValue.
        /// </summary>
        protected readonly k_ConfigurationProperty mk_EntryProperty;
        protected readonly k_ConfigurationElementProcessor mk_EntryProcessor;
        protected readonly string ms_ElementName;
        protected readonly string ms_KeyName;
        protected readonly string ms_ValueName;

        public k_ConfigurationDictionaryProcessorT(Type ak_ElementType, object[] ak_Attributes)
            : base(ak_ElementType, ak_Attributes)
        {
            mk_Properties = new Dictionary<string, k_ConfigurationProperty>(mk_Properties);
            ConfigurationDictionaryAttribute loAttribute = null;
            // The first matching attribute is used; without one the processor cannot be built at
            // all.
            foreach (var loAttrib in ak_Attributes)
            {
                if (loAttrib is ConfigurationDictionaryAttribute)
                {
                    loAttribute = (ConfigurationDictionaryAttribute)loAttrib;
                    break;
                }
            }
            if (loAttribute == null)
                throw new k_ConfigurationErrorsException("ConfigurationDictionary attribute missing on property of type " + GetType() + ".");
            // With names "add", "key" and "value", each pair is one "add" element holding a "key"
            // and a "value" child.
            ms_ElementName = loAttribute.ElementName;
            ms_KeyName = loAttribute.KeyName;
            ms_ValueName = loAttribute.ValueName;

            //	The container for a single appearance of an element in a property
            mk_EntryProperty = new k_ConfigurationProperty();
            mk_EntryProperty.Type = typeof(k_ConfigurationDictionaryEntryT<TKey, TValue>);
            mk_EntryProperty.ConfigurationElementProcessorType = typeof(k_ConfigurationElementProcessor);
            AddProperty(ms_ElementName, mk_EntryProperty);

            mk_EntryProcessor = new k_ConfigurationElementProcessor(null, null);
            // When TValue is itself an element type, children of an entry other than the key and
            // value are passed on to the value object.
            mk_EntryProcessor.ForwardPropertyName = ms_ValueName;
            // Registered in advance so that Write uses this entry processor. During reading,
            // InstantiateElementProcessor is overridden and builds a fresh one instead.
            mk_PropertyProcessors.Add(ms_ElementName, mk_EntryProcessor);
            
            //	The key value
            k_ConfigurationProperty loKeyProperty = new k_ConfigurationProperty();
            loKeyProperty.Type = typeof(TKey);
            loKeyProperty.GetMethod = typeof(k_ConfigurationDictionaryEntryT<TKey, TValue>).GetProperty("Key").GetGetMethod();
            loKeyProperty.SetMethod = typeof(k_ConfigurationDictionaryEntryT<TKey, TValue>).GetProperty("Key").GetSetMethod();
            // With no attributes passed, only a ConfigurationElementAttribute on TKey or TValue
            // yields a nested processor; list or dictionary processors are never chosen for keys
            // or values.
            loKeyProperty.ConfigurationElementProcessorType = GetConfigurationProcessorType(typeof(TKey), null);
            mk_EntryProcessor.AddProperty(ms_KeyName, loKeyProperty);

            k_ConfigurationProperty loProperty = new k_ConfigurationProperty();
            loProperty.Type = typeof(TValue);
            loProperty.GetMethod =
                typeof(k_ConfigurationDictionaryEntryT<TKey, TValue>).GetProperty("Value").GetGetMethod();
            loProperty.SetMethod =
                typeof(k_ConfigurationDictionaryEntryT<TKey, TValue>).GetProperty("Value").GetSetMethod();
            loProperty.ConfigurationElementProcessorType = GetConfigurationProcessorType(typeof(TValue), null);
            mk_EntryProcessor.AddProperty(ms_ValueName, loProperty);
        }

        /// <summary>
        /// Builds a new, uncached processor on every call, so key and value state from one entry,
        /// such as the forwarded value object or IsSet, never leaks into the next entry.
        /// </summary>
        internal override k_ConfigurationElementProcessor InstantiateElementProcessor(string as_PropertyName,
            k_ConfigurationProperty ak_PropertyInfo)
        {
            k_ConfigurationElementProcessor loProcessor = new k_ConfigurationElementProcessor(null, null);
            loProcessor.ForwardPropertyName = ms_ValueName;

            k_ConfigurationProperty loKeyProperty = new k_ConfigurationProperty();
            loKeyProperty.Type = typeof(TKey);
            loKeyProperty.GetMethod = typeof(k_ConfigurationDictionaryEntryT<TKey, TValue>).GetProperty("Key").GetGetMethod();
            loKeyProperty.SetMethod = typeof(k_ConfigurationDictionaryEntryT<TKey, TValue>).GetProperty("Key").GetSetMethod();
            loKeyProperty.ConfigurationElementProcessorType = GetConfigurationProcessorType(typeof(TKey), null);
            loProcessor.AddProperty(ms_KeyName, loKeyProperty);

            k_ConfigurationProperty loProperty = new k_ConfigurationProperty();
            loProperty.Type = typeof(TValue);
            loProperty.GetMethod =
                typeof(k_ConfigurationDictionaryEntryT<TKey, TValue>).GetProperty("Value").GetGetMethod();
            loProperty.SetMethod =
                typeof(k_ConfigurationDictionaryEntryT<TKey, TValue>).GetProperty("Value").GetSetMethod();
            loProperty.ConfigurationElementProcessorType = GetConfigurationProcessorType(typeof(TValue), null);
            loProcessor.AddProperty(ms_ValueName, loProperty);
            return loProcessor;
        }

        /// <summary>
        /// The state is not stored in mk_PropertyStates, so each appearance of the entry element
        /// gets its own fresh state and processor.
        /// </summary>
        internal override k_PropertyState CreatePropertyState(string as_PropertyName,
            k_ConfigurationProperty ak_PropertyInfo)
        {
            k_PropertyState loState = new k_PropertyState();
            loState.Property = ak_PropertyInfo;

            if (!ak_PropertyInfo.IsConfigurationElement)
                return loState;

            loState.ElementProcessor = InstantiateElementProcessor(as_PropertyName, ak_PropertyInfo);
            return loState;
        }

        internal override void HandleObjectValue(object ak_Parent, k_PropertyState ak_PropertyState, object ak_Value)
        {
            if (((object)ak_PropertyState.Property != (object)mk_EntryProperty) && !((ak_Value is k_ConfigurationDictionaryEntryT<TKey, TValue>)))
                throw new k_ConfigurationErrorsException("Unexpected value " + ak_Value + " of type " + ak_Value.GetType() + " in configuration dictionary.");
            // Dictionary.Add throws ArgumentException for a key already present, so a repeated key
            // ends the read instead of overwriting the earlier value.
            var loEntry = ak_Value as k_ConfigurationDictionaryEntryT<TKey, TValue>;
            (ak_Parent as Dictionary<TKey, TValue>).Add(loEntry.Key, loEntry.Value);
        }

        public override void Write(object ak_Object, IConfigurationElementWriter ak_Writer)
        {
            var loDictionary = ak_Object as Dictionary<TKey, TValue>;
            foreach (KeyValuePair<TKey, TValue> loEntry in loDictionary)
            {
                // Pairs come out in the dictionary's enumeration order; inside each element the
                // entry processor writes scalar key or value before nested elements.
                bool lbSuccess = ak_Writer.WriteStartElement(ms_ElementName);
                var loObject = new k_ConfigurationDictionaryEntryT<TKey, TValue>();
                loObject.Key = loEntry.Key;
                loObject.Value = loEntry.Value;

                mk_EntryProcessor.Write(loObject, ak_Writer);

                ak_Writer.WriteEndElement();
            }
        }
    }
}
