/*
 * Builds the version 1 "authorize" request from the username and either the password, a
 * precomputed password hash, or only a user token, stored as header name/value pairs and an
 * optional body.
 */
using System;
using System.Security.Cryptography;

namespace Dralevio.Longinus.Client.Net.Tcp.Commands
{
	public class k_AuthorizeClientCommand : k_ClientCommandBase
	{
		public k_AuthorizeClientCommand(String username, String password)
			: this(username, password, true)
		{
		}

		public k_AuthorizeClientCommand(String as_Username, String as_Password, bool sendPassword)
			: base("authorize", 1)
		{
			if (sendPassword)
				mk_Header = new string[] { "username", as_Username, "password", as_Password };
			else
				mk_Header = new string[] { "username", as_Username };

			// The SHA-1 of the password's UTF-8 bytes is always sent as the body, even when
			// sendPassword also puts the plaintext in the header.
			byte[] key = SHA1.Create().ComputeHash( System.Text.Encoding.UTF8.GetBytes(as_Password));
			mk_Body = key;
		}

		public k_AuthorizeClientCommand(String as_Username, byte[] ak_PasswordHash)
			: base("authorize", 1)
		{
			mk_Header = new string[] { "username", as_Username };
			mk_Body = ak_PasswordHash;
		}

        public k_AuthorizeClientCommand(String userToken) : base("authorize", 1)
        {
            // No body is set here, so the request carries only the token.
            mk_Header = new string[] { "usertoken", userToken };
        }
    }
}
