/*
 * Pairs a configuration reader with a Required flag; the read loops in k_Configuration rethrow a
 * failed Open only for required readers and skip the others.
 */
namespace Dralevio.Configuration
{
	using Dralevio.Configuration.ReaderWriter;

	public class k_ReaderInfo
	{
	
		#region class ck_ReaderInfo:

		public k_ReaderInfo(IConfigurationElementReader ak_Reader, bool ab_Required)
		{
			mk_Reader = ak_Reader;
			mb_Required = ab_Required;
		}

		public IConfigurationElementReader Reader
		{ 
			get
			{
				return mk_Reader;
			}
			set
			{
				mk_Reader = value;
			}
		}
		private IConfigurationElementReader mk_Reader;

		public bool Required
		{ 
			get
			{
				return mb_Required;
			}
			set
			{
				mb_Required = value;
			}
		}
		private bool	mb_Required;

		#endregion
    
	}
}
