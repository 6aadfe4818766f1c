/*
 * Computes the reflected CRC-32 of a file's bytes, using a 256-entry lookup table built once when
 * the class is first used and shared by every call.
 */
using System;
using System.IO;

namespace ClassicService
{
	/// <summary>
	/// CRC-32 (polynomial 0xEDB88320) of a file's content.
	/// </summary>
	public class CRC32
	{
		private static readonly uint[] _table = MakeTable();

		private static uint[] MakeTable()
		{
			uint[] table = new uint[256];
			for(uint n = 0; n < 256; n++)
			{
				uint c = n;
				for(int k = 0; k < 8; k++)
				{
					// Each of the 8 steps shifts right and XORs in the polynomial when the dropped
					// low bit was 1.
					c = ((c & 1) != 0) ? (0xEDB88320 ^ (c >> 1)) : (c >> 1);
				}
				table[n] = c;
			}
			return table;
		}

		public uint GetCRC(string file)
		{
			uint crc = 0xFFFFFFFF;
			byte[] buffer = new byte[8192];
			using(FileStream fs = File.OpenRead(file))
			{
				int n;
				while((n = fs.Read(buffer, 0, buffer.Length)) > 0)
				{
					for(int i = 0; i < n; i++)
					{
						crc = _table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
					}
				}
			}
			// The register starts at all ones and is inverted at the end, so an empty file gives
			// 0.
			return crc ^ 0xFFFFFFFF;
		}
	}
}
