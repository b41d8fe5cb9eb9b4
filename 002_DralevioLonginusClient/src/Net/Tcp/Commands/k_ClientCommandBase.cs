using System;
using System.Globalization;
using Microsoft;
using Dralevio.Common;

namespace Dralevio.Longinus.Client.Net.Tcp.Commands
{
	/// <summary>
	/// A command that sends its request and receives its response using a Longinus-specific
	/// HTTP-like protocol over a TCP connection.
	/// </summary>
	public class k_ClientCommandBase : ITcpClientCommand
	{
		#region constants
		/// <summary>
		/// DateTimeToString uses this with the invariant culture: 24-hour clock, no time zone or
		/// fractional seconds.
		/// </summary>
		public const string ms_DateTimeFormat = "yyyy-MM-dd HH:mm:ss";
		#endregion

		#region data members
		/// <summary>
		/// The command name.
		/// </summary>
		protected string ms_Name;

		/// <summary>
		/// The protocol version.
		/// </summary>
		protected int mi_Version;

		/// <summary>
		/// The request.
		/// </summary>
		protected k_ClientRequestBase mk_Request;

		/// <summary>
		/// The response.
		/// </summary>
		protected k_ClientResponseBase mk_Response;

		/// <summary>
		/// The request to be compressed.
		/// </summary>
		protected bool mb_CompressRequest;

		/// <summary>
		/// The header field name/value pair.
		/// </summary>
		protected string[] mk_Header;

		/// <summary>
		/// The body.
		/// </summary>
		protected byte[] mk_Body;

		/// <summary>
		/// When null, only FirstStatusLine is accepted as a good status.
		/// </summary>
		private string ms_SecondStatusLine;
		/// <summary>
		/// This is the status line accepted by default; derived commands may replace it.
		/// </summary>
		private string ms_FirstStatusLine = "ok";
		#endregion

		#region constructors and destructors
		/// <summary>
		/// Disallow construction without parameters.
		/// </summary>
		private k_ClientCommandBase()
		{
		}

		/// <summary>
		/// Initializes a new instance of the k_ClientCommandBase class.
		/// </summary>
		/// <param name="as_Name">The as_ name.</param>
		/// <param name="ai_Version">The ai_ version.</param>
		public k_ClientCommandBase(string as_Name, int ai_Version) :
			this(as_Name, ai_Version, null, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the k_ClientCommandBase class.
		/// </summary>
		/// <param name="as_Name">The as_ name.</param>
		/// <param name="ai_Version">The ai_ version.</param>
		/// <param name="ak_Header">The ak_ header.</param>
		/// <param name="ak_Body">The ak_ body.</param>
		public k_ClientCommandBase(string as_Name, int ai_Version, string[] ak_Header, byte[] ak_Body) :
			this(as_Name, ai_Version, ak_Header, ak_Body, false)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="k_ClientCommandBase"/> class.
		/// </summary>
		/// <param name="name">The name.</param>
		/// <param name="version">The version.</param>
		/// <param name="header">The header.</param>
		/// <param name="body">The body.</param>
		/// <param name="compressRequest">if set to <c>true</c> [compress request].</param>
		public k_ClientCommandBase(string name, int version, string[] header, byte[] body, bool compressRequest)
		{
			// The name becomes the first line of the request, so it must not be empty.
			Requires.NotNullOrEmpty(name, nameof(name));

			ms_Name = name;
			mi_Version = version;
			mk_Header = header;
			mk_Body = body;
			mb_CompressRequest = compressRequest;
		}
		#endregion

		/// <summary>
		/// Gets/sets the first expected status line in response
		/// </summary>
		/// <value>Status line.</value>
		protected string FirstStatusLine
		{
			get { return ms_FirstStatusLine; }
			set { ms_FirstStatusLine = value; }
		}

		/// <summary>
		/// Gets/sets the second expected status line in response
		/// </summary>
		/// <value>Status line.</value>
		protected string SecondStatusLine
		{
			get { return ms_SecondStatusLine; }
			set { ms_SecondStatusLine = value; }
		}

		#region Implementation of IDisposable
		/// <remarks/>
		public virtual void Dispose()
		{
		}
		#endregion

		#region IVsCommand Members
		/// <summary>
		/// Gets the command name.
		/// </summary>
		/// <value>The command name.</value>
		public virtual string Name
		{
			get
			{
				return ms_Name;
			}
		}

		/// <summary>
		/// Gets the protocol version.
		/// </summary>
		/// <value>The protocol version.</value>
		public virtual int Version
		{
			get
			{
				return mi_Version;
			}
		}
		#endregion

		#region IVsClientCommand Members

		/// <summary>
		/// Gets the request.
		/// </summary>
		/// <value>The request.</value>
		public virtual IClientRequest Request
		{
			get
			{
				return mk_Request;
			}
		}

		/// <summary>
		/// Gets the response.
		/// </summary>
		/// <value>The response.</value>
		public virtual IClientResponse Response
		{
			get
			{
				return mk_Response;
			}
		}

		/// <summary>
		/// Prepares the request.
		/// </summary>
		public virtual void PrepareRequest()
		{
			if (mk_Request == null)
			{
				mk_Request = new k_ClientRequestBase(Name);
			}
			if (mk_Header != null)
			{
				for (int i = 0; i < mk_Header.Length; i += 2)
				{
					// The header array holds name/value pairs. A trailing name with no value gets
					// "", so {"a","1","b"} gives a=1 and b="". A repeated name throws, because the
					// request header is a Dictionary.
					mk_Request.Header.Add(mk_Header[i], (i + 1) < mk_Header.Length ? mk_Header[i + 1] : "");
				}
			}
			if (mk_Body != null)
			{
				// Setting Body writes content-length before compression. A compressed request
				// therefore carries the original length in content-length and the compressed
				// length in transfer-length.
				mk_Request.Body = mk_Body;
				if (mb_CompressRequest)
				{
					mk_Request.CompressBody();
				}
			}
		}

		/// <summary>
		/// Completes the request.
		/// </summary>
		public virtual void CompleteRequest()
		{
			// Dropping the request makes the next PrepareRequest build a fresh one. Reusing the
			// old one would add the same header names again and throw.
			mk_Request = null;
		}

		/// <summary>
		/// Prepares the response.
		/// </summary>
		public virtual void PrepareResponse()
		{
			// The response is kept after the command completes, so callers can read it through
			// Response.
			if (mk_Response == null)
			{
				mk_Response = new k_ClientResponseBase();
			}
		}

		/// <summary>
		/// Completes the response.
		/// </summary>
		public virtual void CompleteResponse()
		{
			// try to decompress the body
			mk_Response.TryDecompressBody();

			// The status line must match FirstStatusLine exactly, or SecondStatusLine if that is
			// set. The comparison is case-sensitive.
			if (mk_Response.StatusLine != FirstStatusLine &&
				(SecondStatusLine == null || mk_Response.StatusLine != SecondStatusLine))
			{
				// Any other status starting with "error" (in any case) gets a generic message.
				if (mk_Response.StatusLine.StartsWithCI("error"))
					throw new k_ClientCommandException(Name, "Server responded with error.");
				throw new k_ClientCommandException(Name, "Unexpected server response status line: " + mk_Response.StatusLine ?? "<null>'");
			}
		}
		#endregion

		#region Utility methods
		/// <summary>
		/// Converts a System.DateTime to a string suitable for communication (yyyy-MM-dd HH:mm:ss).
		/// </summary>
		/// <param name="dateTime"></param>
		/// <remarks>The time is not converted to UTC.</remarks>
		protected static string DateTimeToString(DateTime dateTime)
		{
			// The invariant culture keeps the digits and separators fixed, whatever the thread
			// culture is.
			return dateTime.ToString(k_ClientCommandBase.ms_DateTimeFormat, CultureInfo.InvariantCulture.DateTimeFormat);
		}
		#endregion
	}
}
