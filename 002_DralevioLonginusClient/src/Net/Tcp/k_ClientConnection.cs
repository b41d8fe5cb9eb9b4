using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;
using Microsoft;
using Dralevio.Common;
using Dralevio.Longinus.Client.Net.Tcp.Commands;
using Dralevio.Longinus.Common;
using SiteRemoteNG.Framework;

namespace Dralevio.Longinus.Client.Net.Tcp
{
	/// <summary>
	/// One socket carries one command at a time. SendCommand writes the header, then the body, then
	/// reads the response header and then the response body, all synchronously.
	/// </summary>
	public class k_ClientConnection : IClientCommandSender, IDisposableAsync
	{
		#region private members
		private IClientConnectionContext mk_Context;

		/// <summary>
		/// These fields are filled only after an "error" status line. They are reset at the start
		/// of every SendCommand.
		/// </summary>
		private int? mi_ExceptionErrorCode;
		private string mi_ExceptionErrorMessage;
		private TimeSpan? mi_ExceptionRetryInterval;
		private bool mb_ExceptionCloseConnection;

		private readonly string ms_ServerHostOrApAddress;
		private readonly int mi_ServerPort;
		/// <summary>
		/// Both timeouts are applied to the socket only in Open; 5 minutes becomes 300000 ms.
		/// </summary>
		private TimeSpan md_SocketReceiveTimeout = TimeSpan.FromMinutes(5);
		private TimeSpan md_SocketSendTimeout = TimeSpan.FromMinutes(5);
		private readonly IClientCommandFactory mk_CommandFactory;
		private Socket mk_Socket;
		private Stream mk_BaseStream;
		private k_CryptStream mk_CryptStream;
		private RijndaelManaged k_Rijndael;
		#endregion

		#region constructors and destructors

		/// <summary>
		/// Initializes a new instance of the <see cref="k_ClientConnection"/> class.
		/// </summary>
		/// <param name="endPoint">The ip end-point.</param>
		/// <param name="commandFactory">The command factory.</param>
		public k_ClientConnection(IPEndPoint endPoint, IClientCommandFactory commandFactory)
		{
			Requires.NotNull(endPoint, nameof(endPoint));

			ms_ServerHostOrApAddress = endPoint.Address.ToString();
			mi_ServerPort = endPoint.Port;
			mk_Context = new k_ClientConnectionContext();
			mk_CommandFactory = commandFactory;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="k_ClientConnection"/> class.
		/// </summary>
		/// <param name="serverHostOrApAddress">The server host/ip address.</param>
		/// <param name="port">The server port.</param>
		/// <param name="commandFactory">The command factory.</param>
		public k_ClientConnection(string serverHostOrApAddress, int port, IClientCommandFactory commandFactory)
		{
			Requires.NotNullOrEmpty(serverHostOrApAddress, nameof(serverHostOrApAddress));

			ms_ServerHostOrApAddress = serverHostOrApAddress;
			mi_ServerPort = port;
			mk_Context = new k_ClientConnectionContext();
			mk_CommandFactory = commandFactory;
		}
		#endregion

		/// <summary>
		/// Gets the stream.
		/// </summary>
		/// <value>
		/// The stream.
		/// </value>
		private Stream mk_InputStream
		{
			get
			{
				// Once key exchange has completed, all traffic goes through the crypt stream.
				// Before that, the plain network stream is used.
				return mk_CryptStream != null ? (Stream)mk_CryptStream : mk_BaseStream;
			}
		}

		/// <summary>
		/// Gets the stream.
		/// </summary>
		/// <value>
		/// The stream.
		/// </value>
		private Stream mk_OutputStream
		{
			get
			{
				// Both directions always use the same stream, so encryption applies to reads and
				// writes at once.
				return mk_InputStream;
			}
		}

		/// <summary>
		/// Gets the receive timeout.
		/// </summary>
		/// <value>
		/// The receive timeout.
		/// </value>
		public TimeSpan ReceiveTimeout
		{
			get
			{
				return md_SocketReceiveTimeout;
			}
		}

		/// <summary>
		/// Gets the send timeout.
		/// </summary>
		/// <value>
		/// The send timeout.
		/// </value>
		public TimeSpan SendTimeout
		{
			get
			{
				return md_SocketSendTimeout;
			}
		}

		/// <summary>
		/// Gets the socket.
		/// </summary>
		/// <value>
		/// The socket.
		/// </value>
		public Socket Socket
		{
			get
			{
				return mk_Socket;
			}
		}

		/// <summary>
		/// Gets a value indicating whether the communication stream is encrypted.
		/// </summary>
		/// <value>
		///   <c>true</c> if this instance is encrypted; otherwise, <c>false</c>.
		/// </value>
		public bool IsEncrypted
		{
			get
			{
				// Apart from IsOpen, this is true only after InitializeEncryption has set the
				// crypt stream.
				return IsOpen && mk_InputStream == mk_CryptStream && mk_OutputStream == mk_CryptStream;
			}
		}

		/// <summary>
		/// Initializes this instance encryption.
		/// </summary>
		/// <param name="ak_ServerPublicKey">The ak_ server public key.</param>
		public void InitializeEncryption(System.Security.Cryptography.RSACryptoServiceProvider ak_ServerPublicKey)
		{
			// Each call generates a new random key and IV.
			k_Rijndael = new RijndaelManaged();
			k_Rijndael.GenerateIV();
			k_Rijndael.GenerateKey();

			var lk_KeyExchangeCommand = new k_KeyExchangeClientCommand(ak_ServerPublicKey, k_Rijndael.Key, k_Rijndael.IV);
			// The key exchange itself travels unencrypted. The crypt stream is installed only
			// after its response has been read, so encryption starts with the next command.
			SendCommand(lk_KeyExchangeCommand);

			// If SendCommand throws, this line is never reached and traffic stays unencrypted.
			mk_CryptStream = new k_CryptStream(mk_BaseStream, k_Rijndael);
		}

		/// <summary>
		/// Requests the server public key.
		/// </summary>
		/// <param name="lk_SignaturePublicKeyBlob">The lk_ signature public key BLOB.</param>
		public System.Security.Cryptography.RSACryptoServiceProvider RequestServerPublicKey(byte[] lk_SignaturePublicKeyBlob)
		{
			// ImportCspBlob replaces the key, so the imported blob sets the effective key size.
			var lk_Rsa = new System.Security.Cryptography.RSACryptoServiceProvider(384);
			lk_Rsa.ImportCspBlob(lk_SignaturePublicKeyBlob);

			var lk_RequestServerKeyCommand = new k_RequestKeyClientCommand(lk_Rsa);
			SendCommand(lk_RequestServerKeyCommand);

			// The returned key is used only if the command verified its signature with the
			// supplied key.
			if(!lk_RequestServerKeyCommand.SignatureValid)
				throw new Exception("Server public key blob's signature is invalid.");

			return lk_RequestServerKeyCommand.ServerPubKey;
		}

		#region protected
		/// <summary>
		/// Reads byte by byte so that nothing past the newline is consumed; the body bytes after
		/// the header stay in the stream. CR is ignored anywhere and LF ends the line. Only
		/// printable ASCII and tab are accepted. End of stream throws.
		/// </summary>
		private string mk_ReadLine(int ai_MaxLength)
		{
			int li_Length = 0;
			byte[] lk_Bytes = new byte[ai_MaxLength];
			while(true)
			{
				int li_Byte = mk_InputStream.ReadByte();

				if (li_Byte == -1)
					throw new System.IO.EndOfStreamException();

				if (li_Byte == '\r')
					continue;

				if (li_Byte == '\n')
					break;

				if ((li_Byte < 32 || li_Byte > 126) && li_Byte != '\t' && li_Byte != '\n' && li_Byte != '\r')
					throw new Exception("k_ServerCommand::ReadLine() invalid character received");

				// The check runs before the store, so exactly ai_MaxLength characters are allowed
				// and one more throws.
				if (li_Length >= ai_MaxLength)
					throw new Exception("k_ServerCommand::ReadLine() (li_Length > ai_MaxLength)");

				lk_Bytes[li_Length] = (byte)li_Byte;
				li_Length++;
			}

			return System.Text.Encoding.UTF7.GetString(lk_Bytes, 0, li_Length);
		}

		/// <summary>
		/// Processes the response.
		/// </summary>
		/// <param name="ak_Response">The ak_ response.</param>
		protected void ReceiveResponseHeader(IClientResponse ak_Response)
		{
			//header: error exceptions handling block
			var firstLine = "";
			// Blank lines before the status line are skipped.
			for(; ; )
			{
				firstLine = this.mk_ReadLine(2048);
				var firstLineLength = firstLine.Length;
				if(firstLineLength > 0)
					break;
			}
			if(firstLine.StartsWithCI("error"))
			{
				try
				{
					// In "error 42 busy" the code is 42. A missing or non-numeric code becomes -1,
					// which still marks the response as an error.
					mi_ExceptionErrorCode = XmlConvert.ToInt32(firstLine.Split(' ')[1]);
				}
				catch(Exception)
				{
					mi_ExceptionErrorCode = -1;
				}
			}
			ak_Response.StatusLine = firstLine;

			// Header lines are read up to the first empty line.
			while(true)
			{		//body of header
				var line = mk_ReadLine(2048);
				if(line.Length == 0)
				{			//end of header
					break;
				}
				// The line is split at the first colon only, so "message: a:b" gives the value
				// "a:b". A line without a colon or with an empty name is dropped. A repeated name
				// throws in AddHeaderField.
				var namevaluepair = line.Split(new[] { ':' }, 2);
				var name = namevaluepair[0].Trim();
				if(name.Length > 0)
				{
					if(namevaluepair.Length >= 2)
					{
						if(mi_ExceptionErrorCode != null)
						{
							if(name == "message")
							{
								mi_ExceptionErrorMessage = namevaluepair[1].Trim();
							}
							else if(name == "interval")
							{
								try
								{
									// The interval is in whole seconds. An unparsable value leaves
									// it null.
									mi_ExceptionRetryInterval = TimeSpan.FromSeconds(XmlConvert.ToInt64(namevaluepair[1].Trim()));
								}
								catch
								{
								}
							}
							else if(name == "connection")
							{
								// Only the exact value "close" requests closing.
								if(namevaluepair[1].Trim() == "close")
								{
									mb_ExceptionCloseConnection = true;
								}
							}
						}
						ak_Response.AddHeaderField(name, namevaluepair[1].Trim());
					}
				}
			}
		}

		/// <summary>
		/// Processes the response body.
		/// </summary>
		/// <param name="ak_Response">The ak_ response.</param>
		protected void ReceiveResponseBody(IClientResponse ak_Response)
		{
			byte[] lk_Chunk = new byte[4096];
			// Reading stops at RemainingBodyBytes, so bytes belonging to a later response are
			// never consumed.
			while(ak_Response.RemainingBodyBytes > 0 && ak_Response.CanAppendBodyData)
			{
				var li_Read = mk_InputStream.Read(lk_Chunk, 0, (int)Math.Min(ak_Response.RemainingBodyBytes, 4096));
				if(li_Read == 0)
					throw new System.IO.EndOfStreamException();
				var chunk = lk_Chunk;
				// A full 4096-byte read hands over the shared buffer. AppendBodyData copies it
				// before the next read overwrites it.
				if(li_Read < 4096)
				{
					chunk = new byte[li_Read];
					Buffer.BlockCopy(lk_Chunk, 0, chunk, 0, li_Read);
				}
				ak_Response.AppendBodyData(chunk);
			}
		}

		/// <summary>
		/// Sends the request body.
		/// </summary>
		/// <param name="ak_Request">The ak_ request.</param>
		protected void SendRequestBody(IClientRequest ak_Request)
		{
			var buffer = (byte[])null;
			// GetBodyData returns an empty array once the body is used up, which ends the loop.
			while((buffer = ak_Request.GetBodyData(65536)).Length != 0)
				mk_OutputStream.Write(buffer, 0, buffer.Length);

			// The request must be fully written out before the code blocks waiting for the
			// response.
			mk_OutputStream.Flush();
		}

		/// <summary>
		/// Sends the request header.
		/// </summary>
		/// <param name="ak_Request">The ak_ request.</param>
		/// <param name="ai_Version">The protocol version.</param>
		protected void SendRequestHeader(IClientRequest ak_Request, int ai_Version)
		{
			var builder = new System.Text.StringBuilder(512);
			builder.Append(ak_Request.FirstLine).Append("\n");

			// The version always goes out as "v". Every request header whose name starts with 'v'
			// is skipped below, so "version" would be skipped too.
			builder.Append("v").Append(": ").Append(XmlConvert.ToString(ai_Version)).Append("\n");

			foreach(var pair in ak_Request.Header)
			{
				if(pair.Key.Length == 0)
					continue;
				switch(pair.Key[0])
				{
					case 'v':
						continue;
				}

				builder.Append(pair.Key);
				builder.Append(": ");
				builder.Append(pair.Value ?? string.Empty).Append("\n");
			}

			// The empty line ends the header, matching how ReceiveResponseHeader stops.
			builder.Append("\n");

			var buffer = System.Text.Encoding.UTF7.GetBytes(builder.ToString());
			mk_OutputStream.Write(buffer, 0, buffer.Length);
		}		
		#endregion

		#region IVs11ServerConnection Members
		/// <summary>
		/// Gets or sets the context.
		/// </summary>
		/// <value>The context.</value>
		public IClientConnectionContext Context
		{
			get
			{
				return mk_Context;
			}
			set
			{
				mk_Context = value;
			}
		}

		/// <summary>
		/// Gets a value indicating whether this instance is open.
		/// </summary>
		/// <value><c>true</c> if this instance is open; otherwise, <c>false</c>.</value>
		public bool IsOpen
		{
			get
			{
				return mk_Socket != null;
			}
		}
		#endregion

		#region IVs11ClientConnection Members
		/// <summary>
		/// Gets the local ip end-point.
		/// </summary>
		/// <value>The local ip end-point.</value>
		public IPEndPoint ClientEndPoint
		{
			get
			{
				return mk_Socket == null ? null : (IPEndPoint)mk_Socket.LocalEndPoint;
			}
		}

		/// <summary>
		/// Opens this instance using ip end-point.
		/// </summary>
		public void Open()
		{
			mk_Socket = new Socket(SocketType.Stream, ProtocolType.Tcp)
			{ SendTimeout = (int)SendTimeout.TotalMilliseconds, ReceiveTimeout = (int)ReceiveTimeout.TotalMilliseconds };

            try
			{
				// A literal address connects directly. Anything else is resolved as a host name.
				if (IPAddress.TryParse(ms_ServerHostOrApAddress, out var ipAddr))
				{
					mk_Socket.Connect(ipAddr, mi_ServerPort);
				}
				else
				{
					mk_Socket.Connect(ms_ServerHostOrApAddress, mi_ServerPort);
				}
			}
			catch (SocketException)
			{
                // Close clears the socket, so IsOpen is false after a failed connect. Only
                // SocketException is handled here.
                Close();
				throw;
			}

			// The stream is created only after the connect succeeds.
			mk_BaseStream = new NetworkStream(mk_Socket);
		}

		/// <summary>
		/// Closes this instance.
		/// </summary>
		public void Close()
		{
			Close(TimeSpan.FromSeconds(10));
		}

		/// <summary>
		/// Closes this instance timeout.
		/// </summary>
		/// <param name="ar_Timeout">The time span.</param>
		public void Close(TimeSpan ar_Timeout)
		{
			if (mk_BaseStream != null)
			{
				mk_BaseStream.Close();
				mk_BaseStream = null;
			}

			if (mk_CryptStream != null)
			{
				mk_CryptStream.Close();
				mk_CryptStream = null;
			}

			if(mk_Socket != null)
			{
				try
				{
					if (mk_Socket.Connected)
					{
						mk_Socket.Shutdown(SocketShutdown.Both);
					}
					// Socket.Close takes its timeout in seconds and lingers that long for queued
					// data. Errors are swallowed so the socket is always cleared afterwards.
					mk_Socket.Close((int)ar_Timeout.TotalSeconds);
				}
				catch
				{
				}
				mk_Socket = null;
			}
		}
		#endregion

		/// <summary>
		/// Gets the command factory.
		/// </summary>
		/// <value>
		/// The command factory.
		/// </value>
		public IClientCommandFactory CommandFactory
		{
			get
			{
				return mk_CommandFactory;
			}
		}

        public Task SendCommandAsync(IClientCommand command, String receiverAddress)
        {
            // This runs synchronously; the returned task is already complete.
            SendCommand(command);
            return Task.CompletedTask;
        }

		/// <summary>
		/// Sends the command.
		/// </summary>
		/// <param name="command">The command.</param>
		public void SendCommand(IClientCommand command)
		{
			var lk_Command = Requires.NotNull(command, nameof(command));

			var toServerCommand = lk_Command as ITcpClientCommand;
			if(toServerCommand == null)
				throw new ArgumentException("Tcp command expected");

			// Resetting these keeps an earlier command's error from being attached to this one.
			mi_ExceptionErrorCode = null;
			mi_ExceptionErrorMessage = null;
			mi_ExceptionRetryInterval = null;
			mb_ExceptionCloseConnection = false;

			var eventSending = false;
			try
			{
				toServerCommand.PrepareRequest();

				toServerCommand.Request.PrepareHeader();

				// From the first header byte until the response body has been read, a failure
				// leaves the stream at an unknown position. Any exception in this span therefore
				// closes the connection.
				eventSending = true;

				SendRequestHeader(toServerCommand.Request, toServerCommand.Version);

				toServerCommand.Request.CompleteHeader();
				toServerCommand.Request.PrepareBody();
				SendRequestBody(toServerCommand.Request);

				toServerCommand.Request.CompleteBody();
				toServerCommand.CompleteRequest();

				toServerCommand.PrepareResponse();
				toServerCommand.Response.PrepareHeader();


				ReceiveResponseHeader(toServerCommand.Response);

				toServerCommand.Response.CompleteHeader();
				toServerCommand.Response.PrepareBody();

				ReceiveResponseBody(toServerCommand.Response);
				eventSending = false;

				toServerCommand.Response.CompleteBody();
				toServerCommand.CompleteResponse();
			}
			catch(Exception eventException)
			{
				k_CommandException lk_Exception;

				// An "error" status turns any failure into a server exception that carries the
				// code, message, interval and close flag.
				if (mi_ExceptionErrorCode != null)
				{
					lk_Exception = new k_ServerCommandException(
						toServerCommand.Name,
						mi_ExceptionErrorCode.Value,
						mi_ExceptionErrorMessage,
						mi_ExceptionRetryInterval,
						mb_ExceptionCloseConnection,
						eventException);
				}
				else
				{
					lk_Exception = eventException as k_ClientCommandException;
					if (lk_Exception == null)
					{
						lk_Exception = new k_CommandException(toServerCommand.Name, 0, eventException.Message, false, eventException);
					}
				}

				var eventExceptionTmp = eventException as k_CommandException;
				// The connection is also closed whenever the new or the caught exception marks it
				// invalid.
				if (eventSending || lk_Exception.IsConnectionInvalid || (eventExceptionTmp != null && eventExceptionTmp.IsConnectionInvalid))
				{
					lk_Exception.InvalidateConnection();
					Close();
				}

				throw lk_Exception;
			}

			// Even when the command completes, an error response that asked for "connection:
			// close" closes the socket and still throws.
			if (mi_ExceptionErrorCode != null && mb_ExceptionCloseConnection)
			{
				Close();

				throw new k_ServerCommandException(
					toServerCommand.Name,
					mi_ExceptionErrorCode.Value,
					mi_ExceptionErrorMessage,
					mi_ExceptionRetryInterval,
					mb_ExceptionCloseConnection,
					null);
			}
		}

		#region Implementation of IDisposable & IDisposableAsync
		public Task DisposeAsync()
		{
			Close();
			GC.SuppressFinalize(this);
			return Task.CompletedTask;
		}
		/// <summary>
		/// Disposes this instance.
		/// </summary>
		public void Dispose()
		{
			Close();
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
