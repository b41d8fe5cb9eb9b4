/*
 * Makes the reader and writer registration members of k_ConfigurationSourceBase public, with each
 * method hiding the base member through new and passing its arguments straight through.
 */
namespace Dralevio.Configuration
{
    using Dralevio.Configuration.ReaderWriter;

	/// <summary>
	/// cp General configuration access point for Dralevio.
	/// </summary>
	public class k_ConfigurationSource : k_ConfigurationSourceBase
    {
        public k_ConfigurationSource()
            : base()
        {
        }

        /// <summary>
        /// The Required flag and the priority are handed to the base unchanged, and the base
        /// decides how they are stored and applied.
        /// </summary>
        public new void AddReader(IConfigurationElementReader ak_Reader, bool ab_Required, int ai_Priority)
        {
            base.AddReader(ak_Reader, ab_Required, ai_Priority);
        }

        public new void RemoveReader(IConfigurationElementReader ak_Reader)
        {
            base.RemoveReader(ak_Reader);
        }

        public new void RemoveWriter()
        {
            base.RemoveWriter();
        }

        public new void SetWriter(IConfigurationElementWriter ak_Writer)
        {
            base.SetWriter(ak_Writer);
        }
    }
}
