using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace ClassicService
{
	/// <summary>
	/// Socket, string, date, temp folder and compression helpers used by the protocol code.
	/// Bodies and headers are bytes, one byte a character; compressed data is a zlib stream;
	/// dates are seconds since 1 January 1970 UTC.
	/// </summary>
	public class ServerUtil
	{
		private static readonly DateTime _epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

		/// <summary>
		/// Reads exactly nCount bytes into buffer at nOffset. A closed connection throws CONNECTION_CLOSED.
		/// </summary>
		public static int ReadDataFromSocket(Socket socket, int nSessionID, ref byte[] buffer, int nOffset, int nCount, string strError)
		{
			int nRead = 0;
			while(nRead < nCount)
			{
				int n = socket.Receive(buffer, nOffset + nRead, nCount - nRead, SocketFlags.None);
				if(n <= 0)
				{
					// Closed here, the socket no longer reports Connected to loops that wait on it.
					socket.Close();
					throw new ServerException(ServerException.CONNECTION_CLOSED, nSessionID + ": " + strError, false);
				}
				nRead += n;
			}
			return nRead;
		}

		public static int SendDataOnSocket(Socket socket, byte[] buffer, int nOffset, int nCount, string strError)
		{
			int nSent = 0;
			while(nSent < nCount)
			{
				int n = socket.Send(buffer, nOffset + nSent, nCount - nSent, SocketFlags.None);
				if(n <= 0)
				{
					throw new IOException(strError);
				}
				nSent += n;
			}
			return nSent;
		}

		public static string GetSocketIOExceptionMessage(Exception ex)
		{
			SocketException se = ex as SocketException;
			if(se == null && ex.InnerException is SocketException)
			{
				se = (SocketException)ex.InnerException;
			}
			return (se != null) ? string.Format("{0} (socket error {1})", ex.Message, se.ErrorCode) : ex.Message;
		}

		/// <summary>
		/// The characters of a block up to its first NUL byte.
		/// </summary>
		public static string BlocksToString(byte[] blocks)
		{
			int n = Array.IndexOf(blocks, (byte)0);
			return BlocksToString(blocks, 0, (n < 0) ? blocks.Length : n);
		}

		public static string BlocksToString(byte[] blocks, int nOffset, int nCount)
		{
			StringBuilder sb = new StringBuilder(nCount);
			for(int i = nOffset; i < nOffset + nCount; i++)
			{
				sb.Append((char)blocks[i]);
			}
			return sb.ToString();
		}

		public static byte[] StringToBlocks(string str)
		{
			if(str == null)
			{
				return new byte[0];
			}
			byte[] blocks = new byte[str.Length];
			for(int i = 0; i < str.Length; i++)
			{
				blocks[i] = (byte)str[i];
			}
			return blocks;
		}

		/// <summary>
		/// A reply body from a string: compressed when asked (Original-Size is then added to the
		/// message). MessageBody.Send pads it to whole blocks on a secure connection.
		/// </summary>
		public static byte[] StringToByte(Crypto crypto, bool bUseCompression, string str, ProtocolMessage messageOut)
		{
			byte[] data = StringToBlocks(str);
			if(bUseCompression)
			{
				messageOut.AddHeader(new ProtocolHeader("Original-Size", data.Length.ToString()));
				messageOut.Compress = true;
				MemoryStream ms = new MemoryStream();
				using(DeflaterOutputStream zip = new DeflaterOutputStream(ms))
				{
					zip.Write(data, 0, data.Length);
				}
				data = ms.ToArray();
			}
			return data;
		}

		/// <summary>
		/// Compresses a file into "name.gz" and returns it open for reading; the source stream is
		/// closed. Returns the source itself when compression does not make it smaller.
		/// </summary>
		public static FileStream CompressFile(FileStream source)
		{
			string strCompressed = source.Name + ".gz";
			source.Seek(0, SeekOrigin.Begin);
			using(FileStream fs = File.Create(strCompressed))
			{
				DeflaterOutputStream zip = new DeflaterOutputStream(fs);
				source.CopyTo(zip);
				zip.Finish();
			}
			if(new FileInfo(strCompressed).Length >= source.Length)
			{
				File.Delete(strCompressed);
				source.Seek(0, SeekOrigin.Begin);
				return source;
			}
			source.Close();
			return File.OpenRead(strCompressed);
		}

		public static FileStream CompressBigFile(FileStream source)
		{
			return CompressFile(source);
		}

		/// <summary>
		/// Uncompresses strCompressed into strFile and returns strFile open for reading, or null when
		/// the result is not nOriginalSize bytes long.
		/// </summary>
		public static FileStream UncompressFile(string strFile, string strCompressed, long nOriginalSize)
		{
			using(FileStream input = File.OpenRead(strCompressed))
			using(InflaterInputStream unzip = new InflaterInputStream(input))
			using(FileStream output = File.Create(strFile))
			{
				unzip.CopyTo(output);
			}
			FileStream result = File.OpenRead(strFile);
			if(result.Length != nOriginalSize)
			{
				result.Close();
				return null;
			}
			return result;
		}

		public static FileStream UncompressBigFile(string strFile, string strCompressed, long nOriginalSize)
		{
			return UncompressFile(strFile, strCompressed, nOriginalSize);
		}

		public static string ConvertDate(DateTime date)
		{
			return ((long)(date.ToUniversalTime() - _epoch).TotalSeconds).ToString();
		}

		public static DateTime DateTimeFromDateString(string str, bool bUtc)
		{
			DateTime date = _epoch.AddSeconds(long.Parse(str.Trim()));
			return bUtc ? date : date.ToLocalTime();
		}

		public static string FormatInt(int value, int nWidth, char cPad)
		{
			return value.ToString().PadLeft(nWidth, cPad);
		}

		/// <summary>
		/// Rotates the printable characters '!' to '~' by 47; applying it twice gives the input back.
		/// </summary>
		public static string Rot47(string str)
		{
			StringBuilder sb = new StringBuilder(str.Length);
			foreach(char c in str)
			{
				sb.Append((c >= '!' && c <= '~') ? (char)('!' + (c - '!' + 47) % 94) : c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Creates the folder strName under strBase and returns its path ending with the separator,
		/// or null when it cannot be created.
		/// </summary>
		public static string MakeTempDir(string strBase, string strName, string strSeparator)
		{
			try
			{
				string dir = Path.Combine(strBase, strName);
				Directory.CreateDirectory(dir);
				return dir + strSeparator.Replace('\\', Path.DirectorySeparatorChar);
			}
			catch(Exception ex)
			{
				SOSLogger.ErrorFormat("Unable to create the temp folder {0}: {1}", strName, ex.Message);
				return null;
			}
		}
	}
}
