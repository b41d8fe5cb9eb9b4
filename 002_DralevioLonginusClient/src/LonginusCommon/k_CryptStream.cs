/*
 * Writes are gathered in memory and only encrypted and sent on Flush, with a new encryptor for
 * each block; Read pulls in one whole block, decrypts it with a new decryptor and hands its bytes
 * out over as many calls as needed. Each block is transformed on its own, so both ends need the
 * algorithm set to the same key and IV. Seeking, Length and Position are not supported.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Dralevio.Longinus.Common
{
	/// <summary>
	/// A stream over a base stream that encrypts what is written and decrypts what is read.
	/// What is written up to a Flush goes out as one block: the length of the encrypted bytes (4 bytes, little-endian), then the encrypted bytes.
	/// </summary>
	public class k_CryptStream : Stream
	{
		private readonly Stream mk_BaseStream;
		private readonly SymmetricAlgorithm mk_Algorithm;
		private readonly MemoryStream mk_WriteBuffer = new MemoryStream();
		/// <summary>
		/// Decrypted bytes of the current block and the next one to hand out; an offset equal to
		/// the length means the block is used up, which holds from the start with the empty array.
		/// </summary>
		private byte[] mk_ReadBuffer = new byte[0];
		private int mi_ReadOffset;

		public k_CryptStream(Stream ak_BaseStream, SymmetricAlgorithm ak_Algorithm)
		{
			mk_BaseStream = ak_BaseStream;
			mk_Algorithm = ak_Algorithm;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanWrite { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }
		public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
		public override long Seek(long al_Offset, SeekOrigin ae_Origin) { throw new NotSupportedException(); }
		public override void SetLength(long al_Length) { throw new NotSupportedException(); }

		public override void Write(byte[] ak_Buffer, int ai_Offset, int ai_Count)
		{
			mk_WriteBuffer.Write(ak_Buffer, ai_Offset, ai_Count);
		}

		public override void Flush()
		{
			if (mk_WriteBuffer.Length > 0)
			{
				using (var lk_Encryptor = mk_Algorithm.CreateEncryptor())
				{
					// GetBuffer avoids a copy, but its array can be longer than the data, so only
					// Length bytes are encrypted.
					byte[] lk_Block = lk_Encryptor.TransformFinalBlock(mk_WriteBuffer.GetBuffer(), 0, (int)mk_WriteBuffer.Length);
					mk_BaseStream.Write(BitConverter.GetBytes(lk_Block.Length), 0, 4);
					mk_BaseStream.Write(lk_Block, 0, lk_Block.Length);
				}
				// Empties the buffer so the next Flush sends only later writes.
				mk_WriteBuffer.SetLength(0);
			}
			// The base stream is flushed even when nothing was buffered.
			mk_BaseStream.Flush();
		}

		public override int Read(byte[] ak_Buffer, int ai_Offset, int ai_Count)
		{
			if (mi_ReadOffset == mk_ReadBuffer.Length)
			{
				byte[] lk_Length = new byte[4];
				// Running out before all 4 length bytes ends this stream with 0; running out
				// inside a block throws instead.
				if (!mb_ReadFully(lk_Length))
					return 0;
				byte[] lk_Block = new byte[BitConverter.ToInt32(lk_Length, 0)];
				if (!mb_ReadFully(lk_Block))
					throw new EndOfStreamException();
				using (var lk_Decryptor = mk_Algorithm.CreateDecryptor())
					mk_ReadBuffer = lk_Decryptor.TransformFinalBlock(lk_Block, 0, lk_Block.Length);
				mi_ReadOffset = 0;
			}
			// Example: a 10-byte decrypted block read with ai_Count 4 gives 4, 4 and then 2 bytes,
			// and the call after that reads the next block.
			int li_Count = Math.Min(ai_Count, mk_ReadBuffer.Length - mi_ReadOffset);
			Buffer.BlockCopy(mk_ReadBuffer, mi_ReadOffset, ak_Buffer, ai_Offset, li_Count);
			mi_ReadOffset += li_Count;
			return li_Count;
		}

		private bool mb_ReadFully(byte[] ak_Buffer)
		{
			// Loops because Stream.Read may return fewer bytes than asked for; a 0 means the base
			// stream has ended.
			for (int li_Read = 0, li_Chunk; li_Read < ak_Buffer.Length; li_Read += li_Chunk)
			{
				li_Chunk = mk_BaseStream.Read(ak_Buffer, li_Read, ak_Buffer.Length - li_Read);
				if (li_Chunk == 0)
					return false;
			}
			return true;
		}
	}
}
