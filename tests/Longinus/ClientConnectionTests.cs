/*
 * Exercises a TCP client connection against a real in-process server. The server is started with
 * port 0, a signing key file, and two accepted credentials: a user name with a password, and a
 * bare token. Tests open connections by endpoint, host name or IP and send commands with
 * SendCommand, which throws for refused or unexpected replies. An echo command then shows that
 * authorization, encryption and compression left the connection usable. xUnit creates a new
 * instance for each test, so each test gets its own server and key file, and Dispose removes them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Dralevio.Common;
using Dralevio.Longinus.Client.Net.Tcp;
using Dralevio.Longinus.Client.Net.Tcp.Commands;
using LonginusServer;
using Xunit;

namespace Dralevio.Tests.Longinus
{
	public class ClientConnectionTests : IDisposable
	{
		/// <summary>
		/// A fresh temp path passed to the server. Tests later read from it the bytes that check
		/// the signature on the server's key.
		/// </summary>
		private readonly string ms_KeyFile = Path.GetTempFileName();
		private readonly k_Server mk_Server;

		public ClientConnectionTests()
		{
			// The server is given port 0, and the tests always connect to the port that Port
			// reports.
			mk_Server = new k_Server(0, ms_KeyFile, new[] { "alice:secret", "token-1" });
			mk_Server.Start();
		}

		public void Dispose()
		{
			mk_Server.Stop();
			File.Delete(ms_KeyFile);
		}

		private k_ClientConnection Open()
		{
			var lk_Connection = new k_ClientConnection("127.0.0.1", mk_Server.Port, null);
			lk_Connection.Open();
			return lk_Connection;
		}

		private static k_ClientResponseBase Echo(k_ClientConnection ak_Connection, byte[] ak_Body, bool ab_Compress)
		{
			// Sends an "echo" command with one extra header field. The server is expected to
			// return the body unchanged, compressed in transit when ab_Compress is set.
			var lk_Command = new k_ClientCommandBase("echo", 1, new[] { "x-field", "1" }, ak_Body, ab_Compress);
			ak_Connection.SendCommand(lk_Command);
			// SendCommand stores the reply on the command, and it is read back here.
			return (k_ClientResponseBase)lk_Command.Response;
		}

		[Theory]
		[InlineData(0)]
		[InlineData(1)]
		[InlineData(2)]
		public void OpensReportsAndCloses(int ai_How)
		{
			// Case 0 uses an endpoint and Close, case 1 the host name localhost and Dispose, case
			// 2 an IP string and DisposeAsync. All three must leave the connection closed with no
			// local endpoint.
			var lk_Connection = ai_How == 0
				? new k_ClientConnection(new IPEndPoint(IPAddress.Loopback, mk_Server.Port), null)
				: new k_ClientConnection(ai_How == 1 ? "localhost" : "127.0.0.1", mk_Server.Port, null);
			lk_Connection.Open();
			Assert.True(lk_Connection.IsOpen);
			// While the connection is open, ClientEndPoint is the local end with a nonzero port.
			Assert.NotEqual(0, lk_Connection.ClientEndPoint.Port);
			if (ai_How == 0)
				lk_Connection.Close();
			else if (ai_How == 1)
				lk_Connection.Dispose();
			else
				Assert.True(lk_Connection.DisposeAsync().IsCompleted);
			Assert.False(lk_Connection.IsOpen);
			Assert.Null(lk_Connection.ClientEndPoint);
		}

		[Fact]
		public void OpenToClosedPortThrowsAndStaysClosed()
		{
			var lk_Listener = new TcpListener(IPAddress.Loopback, 0);
			lk_Listener.Start();
			// Reads the port the listener was given, then stops the listener so nothing listens
			// there when the connection tries it.
			int li_Port = ((IPEndPoint)lk_Listener.LocalEndpoint).Port;
			lk_Listener.Stop();
			var lk_Connection = new k_ClientConnection("127.0.0.1", li_Port, null);
			// ThrowsAny also accepts subclasses of SocketException.
			Assert.ThrowsAny<SocketException>(() => lk_Connection.Open());
			Assert.False(lk_Connection.IsOpen);
		}

		[Theory]
		[InlineData(0)]
		[InlineData(1)]
		[InlineData(2)]
		[InlineData(3)]
		public void AuthorizesByPasswordHashOrToken(int ai_Form)
		{
			using (var lk_Connection = Open())
			{
				// The four forms are: user and password; the same with the extra argument false;
				// user with the SHA-1 hash of the UTF-8 password; and the token alone.
				var lk_Authorize =
					ai_Form == 0 ? new k_AuthorizeClientCommand("alice", "secret") :
					ai_Form == 1 ? new k_AuthorizeClientCommand("alice", "secret", false) :
					ai_Form == 2 ? new k_AuthorizeClientCommand("alice", SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("secret"))) :
					new k_AuthorizeClientCommand("token-1");
				lk_Connection.SendCommand(lk_Authorize);
				// Echo succeeds only after authorization, because unauthorized commands are
				// refused with 403.
				Assert.Equal(new byte[] { 1, 2, 3 }, Echo(lk_Connection, new byte[] { 1, 2, 3 }, false).Body);
			}
		}

		[Fact]
		public void RefusedLoginCarriesServerFieldsAndClosesConnection()
		{
			var lk_Connection = Open();
			// A wrong password makes SendCommand throw with the fields the server sent.
			var lk_Exception = Assert.Throws<k_ServerCommandException>(() => lk_Connection.SendCommand(new k_AuthorizeClientCommand("alice", "wrong")));
			Assert.Equal("authorize", lk_Exception.CommandName);
			Assert.Equal(401, lk_Exception.ErrorCode);
			Assert.Equal("login refused", lk_Exception.Message);
			Assert.Equal(TimeSpan.FromSeconds(30), lk_Exception.RetryInterval);
			Assert.True(lk_Exception.CloseConnection);
			Assert.True(lk_Exception.IsConnectionInvalid);
			// The refusal asks for the connection to be closed, and the client has closed it.
			Assert.False(lk_Connection.IsOpen);
		}

		[Fact]
		public void CommandBeforeAuthorizationIsRefusedAndConnectionStaysOpen()
		{
			using (var lk_Connection = Open())
			{
				// Without authorization the server refuses with 403 but keeps the connection open.
				var lk_Exception = Assert.Throws<k_ServerCommandException>(() => Echo(lk_Connection, new byte[] { 1 }, false));
				Assert.Equal(403, lk_Exception.ErrorCode);
				Assert.False(lk_Exception.CloseConnection);
				Assert.True(lk_Connection.IsOpen);
			}
		}

		/// <summary>
		/// Expects "done" as the first status line of the requestkey reply. The server answers with
		/// "ok", as the message below shows.
		/// </summary>
		private class k_ExpectingDoneCommand : k_ClientCommandBase
		{
			public k_ExpectingDoneCommand() : base("requestkey", 1)
			{
				FirstStatusLine = "done";
			}
		}

		[Fact]
		public void UnexpectedStatusLineGivesClientCommandException()
		{
			using (var lk_Connection = Open())
			{
				var lk_Exception = Assert.Throws<k_ClientCommandException>(() => lk_Connection.SendCommand(new k_ExpectingDoneCommand()));
				// A status line mismatch is a client-side error that names the line received. The
				// connection stays usable afterwards.
				Assert.Equal("Unexpected server response status line: ok", lk_Exception.Message);
				Assert.True(lk_Connection.IsOpen);
			}
		}

		[Fact]
		public void SecureChannelEncryptsLaterCommands()
		{
			using (var lk_Connection = Open())
			{
				// The key bytes from the file are used to check the signature on the server's key.
				// The key returned is 384 bits.
				var lk_ServerKey = lk_Connection.RequestServerPublicKey(File.ReadAllBytes(ms_KeyFile));
				Assert.Equal(384, lk_ServerKey.KeySize);
				// After this, later commands use the encrypted channel. The authorization and echo
				// below show it works in both directions.
				lk_Connection.InitializeEncryption(lk_ServerKey);
				Assert.True(lk_Connection.IsEncrypted);
				lk_Connection.SendCommand(new k_AuthorizeClientCommand("alice", "secret"));
				Assert.Equal(new byte[] { 7, 8 }, Echo(lk_Connection, new byte[] { 7, 8 }, false).Body);
			}
		}

		[Fact]
		public void WrongSigningKeyGivesInvalidSignature()
		{
			using (var lk_Connection = Open())
			{
				// A new random key's public blob cannot verify the server's signature.
				// Assert.Throws requires exactly Exception, not a subclass.
				var lk_Exception = Assert.Throws<Exception>(() => lk_Connection.RequestServerPublicKey(new RSACryptoServiceProvider(384).ExportCspBlob(false)));
				Assert.Contains("signature is invalid", lk_Exception.Message);
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void CommandSendsBodyCompressedOnRequestAndDecompressesResponse(bool ab_Compress)
		{
			// 16,000 bytes of repeating text.
			byte[] lk_Body = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("abcdefgh", 2000)));
			using (var lk_Connection = Open())
			{
				lk_Connection.SendCommand(new k_AuthorizeClientCommand("token-1"));
				var lk_Response = Echo(lk_Connection, lk_Body, ab_Compress);
				// The transfer-encoding header appears only when compression was requested. Either
				// way, the body is decompressed back to the original.
				Assert.Equal(ab_Compress, lk_Response.Header.ContainsKey("transfer-encoding"));
				Assert.Equal(lk_Body, lk_Response.Body);
			}
		}
	}
}
