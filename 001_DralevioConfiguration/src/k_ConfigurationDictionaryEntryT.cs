/*
 * Holds one key and value pair as a mutable object with a parameterless constructor, so either
 * part can be filled in separately through its setter.
 */
using System.Diagnostics.CodeAnalysis;
using Dralevio.Configuration.ReaderWriter;

namespace Dralevio.Configuration
{
    public class k_ConfigurationDictionaryEntryT<TKey, TValue>
    {
        #region Properties
        TKey m_Key;
        public TKey Key 
        {
            get { return m_Key; }
            set { m_Key = value; }
        }

        TValue m_Value;
        public TValue Value 
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        #endregion Properties

        public k_ConfigurationDictionaryEntryT() {}
        
    }
}
