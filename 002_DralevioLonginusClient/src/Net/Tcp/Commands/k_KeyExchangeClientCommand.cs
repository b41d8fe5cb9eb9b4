using System;
using System.Security.Cryptography;
using System.Xml;

namespace Dralevio.Longinus.Client.Net.Tcp.Commands
{
	/// <summary>
	/// Sends the symmetric key encrypted with the server's RSA public key, followed by the IV
	/// unencrypted in the same body.
	/// </summary>
	public class k_KeyExchangeClientCommand : k_ClientCommandBase
	{
		private RSACryptoServiceProvider mk_ServerPubKey;
		private byte[] mk_Key;
		private byte[] mk_IV;

		/// <summary>
		/// Initializes a new instance of the <see cref="k_KeyExchangeClientCommand"/> class.
		/// </summary>
		/// <param name="ak_ServerPubKey">The ak_ server pub key.</param>
		/// <param name="ak_Key">The ak_ key.</param>
		/// <param name="ak_IV">The ak_ IV.</param>
		public k_KeyExchangeClientCommand(RSACryptoServiceProvider ak_ServerPubKey, byte[] ak_Key, byte[] ak_IV)
			: base("keyexchange", 1)
		{
			mk_ServerPubKey = ak_ServerPubKey;
			mk_Key = ak_Key;
			mk_IV = ak_IV;

			// false selects PKCS#1 v1.5 padding rather than OAEP.
			byte[] lk_EncryptedKey = mk_ServerPubKey.Encrypt(mk_Key, false);
			// The ciphertext goes on the wire byte-reversed, so the receiver has to undo the
			// reversal before decrypting.
			Array.Reverse(lk_EncryptedKey);

			// This length marks where the key ends and the IV starts. For example, a 128-byte
			// ciphertext with a 16-byte IV gives a 144-byte body.
			this.mk_Header = new string[] { "keyexchange-length", XmlConvert.ToString(lk_EncryptedKey.Length) };
			this.mk_Body = new byte[lk_EncryptedKey.Length + mk_IV.Length];
			Array.Copy(lk_EncryptedKey, 0, mk_Body, 0, lk_EncryptedKey.Length);
			Array.Copy(mk_IV, 0, mk_Body, lk_EncryptedKey.Length, mk_IV.Length);
		}
	}
}
