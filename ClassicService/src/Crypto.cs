using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;

namespace ClassicService
{
	/// <summary>
	/// The cipher of a secure connection: 8-byte blocks in CBC mode with an 8-byte IV, Triple DES
	/// for 16-byte keys and DES for 8-byte keys. Data is handled in whole blocks, padded with NULs.
	/// A user's key is kept in the file etc/USERNAME.key beside the service: the key in hex on the
	/// first line, and optionally the date it expires (yyyy-MM-dd) on the second.
	/// </summary>
	public class Crypto
	{
		public const int AES_KEY_SIZE = 16;
		public const int DES_KEY_SIZE = 8;
		private const string _KeyFolder = "etc";
		private const int SEGMENT_SIZE = 256;

		private int _nKeyLength;
		private byte[] _key;

		public Crypto(int nKeyLength)
		{
			_nKeyLength = nKeyLength;
		}

		public int KeyLength
		{
			get { return _nKeyLength; }
			set { _nKeyLength = value; }
		}

		public void SetKey(byte[] key, int nKeyLength)
		{
			_nKeyLength = nKeyLength;
			_key = new byte[nKeyLength];
			Array.Copy(key, _key, nKeyLength);
		}

		/// <summary>
		/// Loads the user's key as the current key. Returns 0, or KEY_NOT_FOUND (413), KEY_EXPIRED
		/// (414) or INVALID_KEY (415).
		/// </summary>
		public int LoadUserKey(string strUser)
		{
			string file = Path.Combine(Path.Combine(Server.ExePath ?? string.Empty, _KeyFolder), strUser + ".key");
			if(strUser.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || !File.Exists(file))
			{
				return ProtocolMessage.KEY_NOT_FOUND;
			}
			string[] lines = File.ReadAllLines(file);
			try
			{
				if(lines.Length > 1 && lines[1].Trim().Length > 0 &&
				   DateTime.ParseExact(lines[1].Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture) < DateTime.Today)
				{
					return ProtocolMessage.KEY_EXPIRED;
				}
				string hex = (lines.Length > 0) ? lines[0].Trim() : string.Empty;
				if(hex.Length != 2 * _nKeyLength)
				{
					return ProtocolMessage.INVALID_KEY;
				}
				byte[] key = new byte[_nKeyLength];
				for(int i = 0; i < key.Length; i++)
				{
					key[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
				}
				SetKey(key, _nKeyLength);
				return 0;
			}
			catch(FormatException)
			{
				return ProtocolMessage.INVALID_KEY;
			}
		}

		private SymmetricAlgorithm CreateCipher(byte[] IV)
		{
			SymmetricAlgorithm cipher = (_key.Length == DES_KEY_SIZE) ? (SymmetricAlgorithm)DES.Create() : TripleDES.Create();
			cipher.Mode = CipherMode.CBC;
			cipher.Padding = PaddingMode.None;
			cipher.Key = _key;
			cipher.IV = IV;
			return cipher;
		}

		/// <summary>
		/// Each 256-byte segment is chained from the IV anew, since MessageBody reads and writes
		/// bodies in pieces of that size.
		/// </summary>
		private byte[] Transform(byte[] IV, byte[] data, bool bEncrypt)
		{
			int nLength = Math.Max(8, (data.Length + 7) / 8 * 8);
			byte[] blocks = new byte[nLength];
			Array.Copy(data, blocks, data.Length);
			using(SymmetricAlgorithm cipher = CreateCipher(IV))
			{
				for(int nOffset = 0; nOffset < nLength; nOffset += SEGMENT_SIZE)
				{
					using(ICryptoTransform transform = bEncrypt ? cipher.CreateEncryptor() : cipher.CreateDecryptor())
					{
						byte[] segment = transform.TransformFinalBlock(blocks, nOffset, Math.Min(SEGMENT_SIZE, nLength - nOffset));
						Array.Copy(segment, 0, blocks, nOffset, segment.Length);
					}
				}
			}
			return blocks;
		}

		/// <summary>
		/// Encrypts a string, padded with NULs to whole blocks.
		/// </summary>
		public byte[] Encrypt(byte[] IV, string str)
		{
			return Transform(IV, ServerUtil.StringToBlocks(str), true);
		}

		/// <summary>
		/// Encrypts the blocks of input into output, as far as output reaches.
		/// </summary>
		public void Encrypt(byte[] IV, byte[] input, byte[] output)
		{
			byte[] result = Transform(IV, input, true);
			Array.Copy(result, output, Math.Min(result.Length, output.Length));
		}

		public void Decrypt(byte[] IV, byte[] input, byte[] output)
		{
			byte[] result = Transform(IV, input, false);
			Array.Copy(result, output, Math.Min(result.Length, output.Length));
		}
	}
}
