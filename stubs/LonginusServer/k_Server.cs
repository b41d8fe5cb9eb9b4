// Stands in for the Longinus server, which cannot be had here: a console program on 127.0.0.1 that speaks the protocol
// k_ClientConnection speaks (requestkey, keyexchange, authorize; before authorization every other command is refused,
// after it a command named echo is answered with the request's body).
// Start: mono LonginusServer.exe <port> <signing-key-file> [user:password | token]...
// It writes the public blob of its signing key to <signing-key-file>; port 0 picks a free port and prints it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using Dralevio.Longinus.Client.Net.Tcp;
using Dralevio.Longinus.Common;

namespace LonginusServer
{
	public class k_Server
	{
		private readonly TcpListener mk_Listener;
		private readonly RSACryptoServiceProvider mk_ServerKey = new RSACryptoServiceProvider(384);
		private readonly RSACryptoServiceProvider mk_SigningKey = new RSACryptoServiceProvider(384);
		private readonly Dictionary<string, string> mk_Users = new Dictionary<string, string>();
		private readonly HashSet<string> mk_Tokens = new HashSet<string>();
		private readonly List<TcpClient> mk_Clients = new List<TcpClient>();

		public static void Main(string[] ak_Args)
		{
			var lk_Server = new k_Server(int.Parse(ak_Args[0]), ak_Args[1], ak_Args.Skip(2));
			lk_Server.Start();
			Console.WriteLine("listening on 127.0.0.1:" + lk_Server.Port);
			Thread.Sleep(Timeout.Infinite);
		}

		public k_Server(int ai_Port, string as_SigningKeyFile, IEnumerable<string> ak_Credentials)
		{
			mk_Listener = new TcpListener(IPAddress.Loopback, ai_Port);
			File.WriteAllBytes(as_SigningKeyFile, mk_SigningKey.ExportCspBlob(false));
			foreach (var ls_Credential in ak_Credentials)
			{
				var lk_Parts = ls_Credential.Split(new[] { ':' }, 2);
				if (lk_Parts.Length == 2)
					mk_Users[lk_Parts[0]] = lk_Parts[1];
				else
					mk_Tokens.Add(ls_Credential);
			}
		}

		public int Port
		{
			get { return ((IPEndPoint)mk_Listener.LocalEndpoint).Port; }
		}

		public void Start()
		{
			mk_Listener.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						var lk_Client = mk_Listener.AcceptTcpClient();
						lock (mk_Clients)
							mk_Clients.Add(lk_Client);
						new Thread(() => mv_Serve(lk_Client)) { IsBackground = true }.Start();
					}
				}
				catch (Exception)
				{	// stopped
				}
			}) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			mk_Listener.Stop();
			lock (mk_Clients)
				mk_Clients.ForEach(lk_Client => lk_Client.Close());
		}

		private void mv_Serve(TcpClient ak_Client)
		{
			Stream lk_Stream = ak_Client.GetStream();
			bool lb_Authorized = false;
			try
			{
				for (k_ClientResponseBase lk_Request; (lk_Request = mk_ReadRequest(lk_Stream)) != null; )
				{
					var lk_Answer = new k_ClientRequestBase("ok");
					Stream lk_NextStream = lk_Stream;
					switch (lk_Request.StatusLine)
					{
						case "requestkey":
							byte[] lk_Blob = mk_ServerKey.ExportCspBlob(false);
							byte[] lk_Signature = mk_SigningKey.SignData(lk_Blob, SHA1.Create());
							Array.Reverse(lk_Signature);
							lk_Answer.Header["publickey-length"] = XmlConvert.ToString(lk_Blob.Length);
							lk_Answer.Header["signature-length"] = XmlConvert.ToString(lk_Signature.Length);
							lk_Answer.Body = lk_Blob.Concat(lk_Signature).ToArray();
							break;
						case "keyexchange":
							int li_Length = XmlConvert.ToInt32(lk_Request.Header["keyexchange-length"]);
							byte[] lk_Key = lk_Request.Body.Take(li_Length).Reverse().ToArray();
							var lk_Rijndael = new RijndaelManaged { Key = mk_ServerKey.Decrypt(lk_Key, false), IV = lk_Request.Body.Skip(li_Length).ToArray() };
							lk_NextStream = new k_CryptStream(ak_Client.GetStream(), lk_Rijndael);
							break;
						case "authorize":
							lb_Authorized = mb_Authorize(lk_Request);
							if (!lb_Authorized)
								lk_Answer = mk_Error("error 401", "login refused", true);
							break;
						default:
							if (!lb_Authorized)
								lk_Answer = mk_Error("error 403", "not authorized", false);
							else if (lk_Request.StatusLine != "echo")
								lk_Answer = mk_Error("error 400", "unknown command", false);
							else
							{
								lk_Answer.Body = lk_Request.Body;
								if (lk_Request.Header.ContainsKey("transfer-encoding"))
									lk_Answer.CompressBody();
							}
							break;
					}
					mv_Write(lk_Stream, lk_Answer);
					if (lk_Answer.Header.ContainsKey("connection"))
						break;
					lk_Stream = lk_NextStream;
				}
			}
			catch (Exception)
			{	// client gone or request malformed
			}
			ak_Client.Close();
		}

		private bool mb_Authorize(k_ClientResponseBase ak_Request)
		{
			string ls_Token, ls_User, ls_Password;
			if (ak_Request.Header.TryGetValue("usertoken", out ls_Token))
				return mk_Tokens.Contains(ls_Token);
			return ak_Request.Header.TryGetValue("username", out ls_User) && mk_Users.TryGetValue(ls_User, out ls_Password)
				&& SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(ls_Password)).SequenceEqual(ak_Request.Body);
		}

		private static k_ClientRequestBase mk_Error(string as_StatusLine, string as_Message, bool ab_Close)
		{
			var lk_Answer = new k_ClientRequestBase(as_StatusLine);
			lk_Answer.Header["message"] = as_Message;
			if (ab_Close)
			{
				lk_Answer.Header["interval"] = "30";
				lk_Answer.Header["connection"] = "close";
			}
			return lk_Answer;
		}

		/// <summary>
		/// Reads a request as k_ClientConnection writes it: first line, header fields, blank line, body by content-length
		/// (by transfer-length when deflated). Returns null at the end of the stream.
		/// </summary>
		private static k_ClientResponseBase mk_ReadRequest(Stream ak_Stream)
		{
			var lk_Request = new k_ClientResponseBase();
			string ls_Line;
			do
			{
				if ((ls_Line = ms_ReadLine(ak_Stream)) == null)
					return null;
			} while (ls_Line.Length == 0);
			lk_Request.StatusLine = ls_Line;
			while ((ls_Line = ms_ReadLine(ak_Stream)).Length > 0)
			{
				var lk_Field = ls_Line.Split(new[] { ':' }, 2);
				lk_Request.AddHeaderField(lk_Field[0].Trim(), lk_Field[1].Trim());
			}
			lk_Request.CompleteHeader();
			var lk_Body = new byte[lk_Request.RemainingBodyBytes];
			for (int li_Read = 0, li_Chunk; li_Read < lk_Body.Length; li_Read += li_Chunk)
				if ((li_Chunk = ak_Stream.Read(lk_Body, li_Read, lk_Body.Length - li_Read)) == 0)
					throw new EndOfStreamException();
			lk_Request.AppendBodyData(lk_Body);
			lk_Request.TryDecompressBody();
			return lk_Request;
		}

		private static string ms_ReadLine(Stream ak_Stream)
		{
			var lk_Line = new List<byte>();
			for (int li_Byte; (li_Byte = ak_Stream.ReadByte()) != '\n'; )
			{
				if (li_Byte == -1)
					return null;
				if (li_Byte != '\r')
					lk_Line.Add((byte)li_Byte);
			}
			return Encoding.UTF7.GetString(lk_Line.ToArray());
		}

		/// <summary>
		/// Writes an answer as k_ClientConnection reads it: status line, header fields, blank line, body.
		/// </summary>
		private static void mv_Write(Stream ak_Stream, k_ClientRequestBase ak_Answer)
		{
			var lk_Text = new StringBuilder(ak_Answer.FirstLine).Append('\n');
			foreach (var lk_Field in ak_Answer.Header)
				lk_Text.Append(lk_Field.Key).Append(": ").Append(lk_Field.Value).Append('\n');
			byte[] lk_Head = Encoding.UTF7.GetBytes(lk_Text.Append('\n').ToString());
			ak_Stream.Write(lk_Head, 0, lk_Head.Length);
			ak_Stream.Write(ak_Answer.Body, 0, ak_Answer.Body.Length);
			ak_Stream.Flush();
		}
	}
}
