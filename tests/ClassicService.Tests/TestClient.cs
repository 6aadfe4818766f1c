/*
 * Speaks the server's line-based protocol over one TCP connection, one request and reply at a
 * time. Send writes the number line, the headers and a blank line, encoded in ISO-8859-1 (code
 * page 28591) so every character is one byte, then the raw body. Read parses the same layout back:
 * header lines until an empty one, Content-Length bytes of body, inflated when the reply marks it
 * compressed. Request is Send followed by Read, so replies must be consumed in order. Login reads
 * the challenge first, because the server sends it unasked on connect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace ClassicService.Tests
{
	/// <summary>
	/// A plain protocol client: "NUMBER\r\nName:Value\r\n...\r\n" then Content-Length bytes of body.
	/// </summary>
	public class TestClient : IDisposable
	{
		/// <summary>
		/// Header names are matched case-insensitively. The indexer returns null for an absent
		/// header, and Body stays an empty array when there is no content.
		/// </summary>
		public class Reply
		{
			public int Number;
			public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			public byte[] Body = new byte[0];

			public string this[string name] { get { string v; return Headers.TryGetValue(name, out v) ? v : null; } }
			public string Text { get { return Encoding.GetEncoding(28591).GetString(Body); } }
			/// <summary>
			/// Splitting keeps empty entries, so a body ending in CRLF yields a final empty string
			/// and blank fields keep their positions.
			/// </summary>
			public string[] Lines { get { return Text.Split(new[] { "\r\n" }, StringSplitOptions.None); } }
		}

		public TcpClient Tcp;
		public NetworkStream Stream;
		public Reply Challenge;

		public TestClient(int port)
		{
			Tcp = new TcpClient("127.0.0.1", port);
			// A reply that never comes fails the test after 30 seconds with an IOException instead
			// of hanging.
			Tcp.ReceiveTimeout = 30000;
			Stream = Tcp.GetStream();
		}

		public Reply Login(string database, string user, string password)
		{
			Challenge = Read();
			return Request(100, "Database", database, "Username", user, "Password", password, "Protocol-Version", "5.0");
		}

		public void Send(int number, byte[] body, params string[] headers)
		{
			StringBuilder sb = new StringBuilder(number + "\r\n");
			// Headers come as name/value pairs. A pair whose value is null is left out, and an odd
			// trailing name is ignored.
			for (int i = 0; i + 1 < headers.Length; i += 2)
			{
				if (headers[i + 1] != null) sb.Append(headers[i]).Append(':').Append(headers[i + 1]).Append("\r\n");
			}
			// Content-Length is sent only when a body is given, so an empty array sends
			// "Content-Length:0" while null sends no header.
			if (body != null) sb.Append("Content-Length:").Append(body.Length).Append("\r\n");
			sb.Append("\r\n");
			byte[] head = Encoding.GetEncoding(28591).GetBytes(sb.ToString());
			Stream.Write(head, 0, head.Length);
			if (body != null) Stream.Write(body, 0, body.Length);
		}

		public Reply Request(int number, params string[] headers)
		{
			Send(number, null, headers);
			return Read();
		}

		public Reply Request(int number, byte[] body, params string[] headers)
		{
			Send(number, body, headers);
			return Read();
		}

		public Reply Read()
		{
			Reply reply = new Reply();
			reply.Number = int.Parse(ReadLine());
			for (string line = ReadLine(); line.Length > 0; line = ReadLine())
			{
				int colon = line.IndexOf(':');
				// Split at the first colon, so values may contain colons; values are kept without
				// trimming.
				reply.Headers[line.Substring(0, colon)] = line.Substring(colon + 1);
			}
			string length = reply["Content-Length"];
			// A missing or zero Content-Length leaves Body empty and nothing more is read.
			if (length != null && long.Parse(length) > 0)
			{
				reply.Body = ReadBytes(int.Parse(length));
				// Only when both Original-Size and Use-Compression are present is the body
				// inflated, mirroring how AddFile marks a compressed upload.
				if (reply["Original-Size"] != null && reply["Use-Compression"] != null)
				{
					MemoryStream plain = new MemoryStream();
					new InflaterInputStream(new MemoryStream(reply.Body)).CopyTo(plain);
					reply.Body = plain.ToArray();
				}
			}
			return reply;
		}

		public byte[] ReadBytes(int count)
		{
			byte[] data = new byte[count];
			for (int read = 0; read < count; )
			{
				// NetworkStream.Read may return fewer bytes than asked, so the loop continues
				// until count bytes arrive. A return of 0 means the peer closed.
				int n = Stream.Read(data, read, count - read);
				if (n <= 0) throw new IOException("connection closed");
				read += n;
			}
			return data;
		}

		private string ReadLine()
		{
			StringBuilder sb = new StringBuilder();
			// Reads one byte at a time so nothing beyond the header line is consumed from the
			// stream. CR bytes are dropped, so a bare LF also ends a line.
			for (int b = Stream.ReadByte(); b != '\n'; b = Stream.ReadByte())
			{
				if (b < 0) throw new IOException("connection closed");
				if (b != '\r') sb.Append((char)b);
			}
			return sb.ToString();
		}

		public void Dispose()
		{
			Tcp.Close();
		}
	}
}
