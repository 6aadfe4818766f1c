/*
 * Static helpers that fill a buffer with random bytes, compute a CRC32 checksum with fatal
 * logging, and zero a byte range.
 */
using System;
using System.Security.Cryptography;

namespace ClassicService
{
	public class SharedUtils
	{
		public SharedUtils()	{}

		public static void GetRandomNumber(byte[] randNumber, int nLength)
		{
			using(RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
			{
				random.GetBytes(randNumber);
			}
			return;
		}

		public static uint GetChecksum(string file)
		{
			try
			{
				CRC32 objCRC = new CRC32();
				return objCRC.GetCRC(file);
			}
			catch(Exception exc)
			{
				SOSLogger.FatalFormat("GetChecksum exception: {0}", exc.Message);
				throw exc;
			}
		}

		public static void ZeroByteArray(byte[] ar, int nIdx, int nCnt)
		{
			if(ar == null)
				return;
			// The end index is exclusive: nIdx 2 and nCnt 3 give an end of 5, which clears indices
			// 2 to 4.
			nCnt += nIdx;
			for(int i = nIdx; i < nCnt; i++)
				ar[i] = 0;
		}
	}
}
