using System;
using System.Collections.Generic;
using System.Xml;

namespace Dralevio.Longinus.Client.Net.Tcp
{
	/// <summary>
	/// The body buffer grows as data arrives and is capped at the length announced in the header.
	/// </summary>
	public class k_ClientResponseBase : IClientResponse
	{
		#region Data members
		private string ms_StatusLine;
		protected IDictionary<string, string> mk_Header;
		protected byte[] mk_Body;
		private long ml_BodyOffset;
		private long ml_BodyLength;
		private bool mb_Complete;
		#endregion

		#region Constructors and destructors
		/// <summary>
		/// Initializes a new instance of the <see cref="k_ClientResponseBase"/> class.
		/// </summary>
		public k_ClientResponseBase()
		{
			this.mk_Header = new Dictionary<string, string>();
		}
		#endregion

		/// <summary>
		/// Gets the body.
		/// </summary>
		/// <value>The body.</value>
		public byte[] Body
		{
			get
			{
				return mk_Body;
			}
		}

		/// <summary>
		/// Gets the header.
		/// </summary>
		/// <value>The header.</value>
		public IDictionary<string, string> Header
		{
			get
			{
				return mk_Header;
			}
		}

		/// <summary>
		/// Gets a value indicating whether [response complete].
		/// </summary>
		/// <value><c>true</c> if [response complete]; otherwise, <c>false</c>.</value>
		public bool ResponseComplete
		{
			get
			{
				return mb_Complete;
			}
		}

		/// <summary>
		/// Tries the decompress body.
		/// </summary>
		public void TryDecompressBody()
		{
			string ls_Value;
			if (Header.TryGetValue("transfer-encoding", out ls_Value))
			{
				if (ls_Value == "deflate")
				{
					var lk_Inflater = new ICSharpCode.SharpZipLib.Zip.Compression.Inflater();
					lk_Inflater.SetInput(mk_Body);

					int li_Length = 0;
					byte[] lk_Decompressed = new byte[0];

					// When the output is full it grows by 1.5 times the remaining input; 1000
					// compressed bytes first get 1500. The loop stops when the inflater finishes
					// or the input runs out.
					while (!lk_Inflater.IsFinished && lk_Inflater.RemainingInput > 0)
					{
						if (li_Length == lk_Decompressed.Length)
						{
							byte[] lk_NewDecompressed = new byte[lk_Decompressed.Length + (int)(lk_Inflater.RemainingInput * 1.5f)];
							Buffer.BlockCopy(lk_Decompressed, 0, lk_NewDecompressed, 0, li_Length);
							lk_Decompressed = lk_NewDecompressed;
						}

						var li_Decompressed = lk_Inflater.Inflate(lk_Decompressed, li_Length, lk_Decompressed.Length - li_Length);

						li_Length += li_Decompressed;
					}

					// Trims the buffer to the bytes actually produced.
					mk_Body = new byte[li_Length];
					Buffer.BlockCopy(lk_Decompressed, 0, mk_Body, 0, li_Length);
				}
			}
		}
		#region IVsServerResponse Members

		/// <summary>
		/// Adds the response header field.
		/// </summary>
		/// <param name="as_Name">The as_ header field name.</param>
		/// <param name="as_Value">The as_ header field value.</param>
		public void AddHeaderField(string as_Name, string as_Value)
		{
			// A repeated header name throws ArgumentException.
			this.mk_Header.Add(as_Name, as_Value);
		}

		/// <summary>
		/// Appends the body data.
		/// </summary>
		/// <param name="ak_DataChunk">The k_ data chunk.</param>
		public void AppendBodyData(byte[] ak_DataChunk)
		{
			if (ak_DataChunk.Length == 0)
				return;

			long ll_Needed = ml_BodyOffset + ak_DataChunk.Length;
			if (ll_Needed > mk_Body.Length)
			{
				// The buffer doubles but is capped at the expected length. For 10000 bytes in
				// 4096-byte chunks it grows 4096, then 8192, then 10000.
				long ll_NewSize = Math.Min(ExpectedBodyLength, Math.Max(ll_Needed, (long)mk_Body.Length * 2));
				if (ll_NewSize > mk_Body.Length)
					Array.Resize<byte>(ref mk_Body, checked((int)ll_NewSize));
			}

			Buffer.BlockCopy(ak_DataChunk, 0, mk_Body, (int)ml_BodyOffset, ak_DataChunk.Length);
			ml_BodyOffset += ak_DataChunk.Length;
		}

		/// <summary>
		/// Gets a value indicating whether this instance can append body data.
		/// </summary>
		/// <value>
		/// 	<c>true</c> if this instance can append body data; otherwise, <c>false</c>.
		/// </value>
		public bool CanAppendBodyData
		{
			get
			{
				return RemainingBodyBytes > 0;
			}
		}

		/// <summary>
		/// Gets the remaining bytes of body data to read.
		/// </summary>
		/// <value>The remaining body bytes.</value>
		public long RemainingBodyBytes
		{
			get
			{
				return ExpectedBodyLength - ml_BodyOffset;
			}
		}

		private long ExpectedBodyLength
		{
			get
			{
				// The expected length is never less than the current buffer, so RemainingBodyBytes
				// never goes negative.
				return Math.Max(ml_BodyLength, mk_Body.Length);
			}
		}

		/// <summary>
		/// Gets or sets the status line.
		/// </summary>
		/// <value>The status line.</value>
		public string StatusLine
		{
			get
			{
				return ms_StatusLine;
			}
			set
			{
				ms_StatusLine = value;
			}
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
			string ls_Value;

			long li_BodyLength = 0;
			if (mk_Header.TryGetValue("content-length", out ls_Value))
			{
				// A non-numeric value throws FormatException.
				li_BodyLength = XmlConvert.ToInt64(ls_Value);
			}

			string ls_Encoding, ls_Length;
			// With transfer-encoding present, transfer-length decides how many bytes are read.
			// With content-length 1000 and transfer-length 300, 300 bytes are read.
			if (mk_Header.TryGetValue("transfer-encoding", out ls_Encoding) && mk_Header.TryGetValue("transfer-length", out ls_Length))
				li_BodyLength = XmlConvert.ToInt64(ls_Length);

			if (li_BodyLength < 0)
				throw new OverflowException();

			ml_BodyLength = li_BodyLength;
			// The body starts empty; AppendBodyData grows it.
			mk_Body = new byte[0];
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
			mb_Complete = true;
		}
		#endregion
	}
}
