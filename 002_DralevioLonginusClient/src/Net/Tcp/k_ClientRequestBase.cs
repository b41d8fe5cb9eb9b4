using System;
using System.Collections.Generic;
using System.Xml;

namespace Dralevio.Longinus.Client.Net.Tcp
{
	/// <summary>
	/// The request body is sent in chunks from ml_BodyOffset. A request can be sent only once
	/// unless the offset is reset.
	/// </summary>
	public class k_ClientRequestBase : IClientRequest
	{
		#region data members
		protected string ms_FirstLine;
		protected IDictionary<string, string> mk_Header;
		protected byte[] mk_Body;
		protected long ml_BodyOffset;
		#endregion

		#region constructors and destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="k_ClientRequestBase"/> class.
		/// </summary>
		public k_ClientRequestBase() :
			this("", null, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="k_ClientRequestBase"/> class.
		/// </summary>
		/// <param name="as_FirstLine">The as_ first line.</param>
		public k_ClientRequestBase(string as_FirstLine) :
			this(as_FirstLine, null, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="k_ClientRequestBase"/> class.
		/// </summary>
		/// <param name="as_FirstLine">The as_ first line.</param>
		/// <param name="ak_Header">The ak_ header.</param>
		/// <param name="ak_Body">The ak_ body.</param>
		public k_ClientRequestBase(string as_FirstLine, IDictionary<string, string> ak_Header, byte[] ak_Body)
		{
			FirstLine = as_FirstLine;
			mk_Header = ak_Header;
			mk_Body = ak_Body;
			if (mk_Header == null)
				mk_Header = new Dictionary<string, string>();
			if (mk_Body == null)
				mk_Body = new byte[0];
		}
		#endregion

		/// <summary>
		/// Body
		/// </summary>
		public byte[] Body
		{
			get
			{
				return mk_Body;
			}
			set
			{
				mk_Body = value;

				// content-length follows every assignment, so assigning null throws.
				Header["content-length"] = XmlConvert.ToString(mk_Body.Length);
			}
		}

		/// <summary>
		/// Compresses the body.
		/// </summary>
		/// <param name="ai_CompressionLevel">The ai_ compression level.</param>
		public void CompressBody(int ai_CompressionLevel)
		{
			if (mk_Body.Length == 0)
				return;
			// A body that is already encoded is left alone, so a second call does not compress it
			// twice.
			if (Header.ContainsKey("transfer-encoding") || Header.ContainsKey("transfer-length"))
				return;

			var lk_Deflater = new ICSharpCode.SharpZipLib.Zip.Compression.Deflater(ai_CompressionLevel);
			lk_Deflater.SetInput(mk_Body);
			lk_Deflater.Finish();

			// The output buffer matches the input size. If deflate gains nothing, the body goes
			// out uncompressed. For example, 1000 bytes deflating to 300 give a 300-byte body with
			// transfer-length 300, while content-length stays 1000.
			byte[] lk_Compressed = new byte[mk_Body.Length];
			int li_Compressed = lk_Deflater.Deflate(lk_Compressed);

			if (li_Compressed == 0 || li_Compressed == mk_Body.Length)
				return;

			Array.Resize<byte>(ref lk_Compressed, li_Compressed);

			mk_Body = lk_Compressed;

			Header.Add("transfer-encoding", "deflate");
			Header.Add("transfer-length", XmlConvert.ToString(li_Compressed));
		}

		/// <summary>
		/// Compresses the body.
		/// </summary>
		public void CompressBody()
		{
			// -1 selects the Deflater's default compression level.
			this.CompressBody(-1);
		}

		#region ITcpClientRequest Members
		/// <summary>
		/// Gets or sets the first command line.
		/// </summary>
		/// <value>The first command line.</value>
		public string FirstLine
		{
			get
			{
				return ms_FirstLine;
			}
			set
			{
				ms_FirstLine = value;
			}
		}

		/// <summary>
		/// Gets the remaining bytes of body data to write.
		/// </summary>
		/// <value>The remaining body bytes.</value>
		public long RemainingBodyBytes
		{
			get
			{
				return mk_Body == null ? 0L : mk_Body.Length - ml_BodyOffset;
			}
		}

		/// <summary>
		/// Gets the header fields of the request.
		/// </summary>
		/// <value>The header fields.</value>
		public IDictionary<string, string> Header
		{
			get
			{
				return mk_Header;
			}
		}

		/// <summary>
		/// Gets a chunk of body data to write.
		/// </summary>
		/// <param name="al_MaxChunkSize">The maximum chunk size.</param>
		/// <returns></returns>
		public byte[] GetBodyData(long al_MaxChunkSize)
		{
			// At the end of the body this returns an empty array. A 150000-byte body read in
			// 65536-byte chunks yields 65536, 65536, 18928, then 0.
			var realChunkSize = Math.Min(RemainingBodyBytes, al_MaxChunkSize);
			byte[] lk_Data = new byte[realChunkSize];
			Buffer.BlockCopy(mk_Body, (int)ml_BodyOffset, lk_Data, 0, (int)realChunkSize);
			ml_BodyOffset += realChunkSize;
			return lk_Data;
		}

		/// <summary>
		/// Prepares the header.
		/// </summary>
		public virtual void PrepareHeader()
		{
		}

		/// <summary>
		/// Completes the header.
		/// </summary>
		public virtual void CompleteHeader()
		{
		}

		/// <summary>
		/// Prepares the body.
		/// </summary>
		public virtual void PrepareBody()
		{
		}

		/// <summary>
		/// Completes the body.
		/// </summary>
		public virtual void CompleteBody()
		{
		}
		#endregion
	}
}
