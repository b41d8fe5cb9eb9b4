/*
 * Handles the reply to a "requestkey" command, whose body is a public key blob followed by a
 * signature, with each part's length given in a response header. CompleteResponse calls
 * base.CompleteResponse first, then splits the body, imports the blob as an RSA key, and checks
 * the signature over the blob with the key given to the constructor. The three properties keep
 * their null and false defaults unless both lengths are positive and the body length equals their
 * sum.
 */
using System;
using System.Security.Cryptography;
using System.Xml;

namespace Dralevio.Longinus.Client.Net.Tcp.Commands
{
    public class k_RequestKeyClientCommand : k_ClientCommandBase
    {
        public k_RequestKeyClientCommand (RSACryptoServiceProvider ak_DralevioPubKey) : base ("requestkey",1) { _DralevioPubKey = ak_DralevioPubKey;  }
        private bool _bSignatureValid = false;
        private RSACryptoServiceProvider _DralevioPubKey = null, _k_ServerPubKey = null;
        private byte[] _k_ServerPubKeyBlob = null;
        public RSACryptoServiceProvider ServerPubKey { get { return _k_ServerPubKey; } }
        public byte[] ServerPubKeyBlob { get { return _k_ServerPubKeyBlob; } }
        public bool SignatureValid { get { return _bSignatureValid; } }
        public override void CompleteResponse ()
        {
            base.CompleteResponse();
            int l_iKeyBlobLen = XmlConvert.ToInt32(mk_Response.Header["publickey-length"]);
            int l_iSgnatureLen = XmlConvert.ToInt32(mk_Response.Header["signature-length"]);

            if (l_iKeyBlobLen > 0)
                if (l_iSgnatureLen > 0) {

                    // The lengths must add up to the body length exactly; with 100 and 48 the body
                    // must be 148 bytes, giving bytes 0 to 99 as key blob and 100 to 147 as
                    // signature.
                    if (mk_Response.Body.Length == (l_iKeyBlobLen + l_iSgnatureLen))
                    {
                        _k_ServerPubKeyBlob = new byte[l_iKeyBlobLen];
                        Array.Copy(mk_Response.Body, 0, _k_ServerPubKeyBlob, 0, l_iKeyBlobLen);
                        _k_ServerPubKey = new RSACryptoServiceProvider(384);
                        _k_ServerPubKey.ImportCspBlob(_k_ServerPubKeyBlob);
                        byte[] l_k_ServerSignature = new byte[l_iSgnatureLen];
                        Array.Copy(mk_Response.Body, l_iKeyBlobLen, l_k_ServerSignature, 0, l_iSgnatureLen);

                        // The signature bytes are reversed in place before verifying.
                        Array.Reverse(l_k_ServerSignature);
                        // The blob is hashed with SHA-1. ServerPubKey and ServerPubKeyBlob are
                        // already set even when this yields false, so callers should check
                        // SignatureValid.
                        _bSignatureValid = _DralevioPubKey.VerifyData(_k_ServerPubKeyBlob, new SHA1Managed (), l_k_ServerSignature);
                    }
                }
        }
    }
}
