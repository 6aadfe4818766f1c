/*
 * Tests the server's administrative behaviour through the shared "server" fixture: password
 * change, server information, encrypted login on the secure port, licence slots and closing idle
 * connections. Most tests use TestClient on the fixture's plain port. The nested SecureClient
 * drives the secure port by hand with ProtocolMessage and MessageBody, and uses one Crypto session
 * for every request after its login. Tests write user, key and property files under the fixture's
 * Root, so they share server state with the other classes in the collection. The idle test changes
 * a static setting and sets it back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ClassicService.Tests
{
	/// <summary>
	/// xUnit does not run tests in the same named collection in parallel, so these tests and the
	/// other "server" classes take turns on one ServerFixture.
	/// </summary>
	[Collection("server")]
	public class AdminTests
	{
		private readonly ServerFixture _fx;

		public AdminTests(ServerFixture fx)
		{
			_fx = fx;
		}

		[Fact]
		public void ChangePasswordReplacesTheOldOne()
		{
			// Adds Carol with the password "old" to the users file, so the login on the next line
			// can succeed.
			File.AppendAllText(Path.Combine(_fx.Root, "db", "users.txt"), "Carol:old\n");
			using (TestClient c = _fx.Login("Carol", "old"))
			{
				// Request 124 with a Password header changes the logged-in user's password, and
				// 300 is the success reply.
				Assert.Equal(300, c.Request(124, "Password", "new").Number);
			}
			// A fresh connection that has not logged in must get 403 for the old password.
			using (TestClient c = new TestClient(_fx.Port))
			{
				Assert.Equal(403, c.Login(_fx.Database, "Carol", "old").Number);
			}
			// Logging in with the new password must work; the client is disposed at once.
			_fx.Login("Carol", "new").Dispose();
		}

		[Fact]
		public void ServerInformationDescribesTheServer()
		{
			using (TestClient c = _fx.Login())
			{
				TestClient.Reply info = c.Request(198);
				Assert.Equal(300, info.Number);
				Assert.Contains("Licenses:10", info.Lines);
				// The database line gives the fixture's database path on both sides of the "|".
				Assert.Contains("Database:" + _fx.Database + "|" + _fx.Database, info.Lines);
				Assert.Contains(info.Lines, l => l.StartsWith("Server-Version:5."));
			}
		}

		/// <summary>
		/// Raw TCP client for the secure port. Login must run first because it sets the key on
		/// Session, and every Request encrypts and decrypts with Session.
		/// </summary>
		private class SecureClient : IDisposable
		{
			public Socket Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			public Crypto Session = new Crypto(16);

			public SecureClient(ServerFixture fx)
			{
				// A 30-second receive timeout makes a missing reply fail the test instead of
				// hanging it.
				Socket.ReceiveTimeout = 30000;
				Socket.Connect(IPAddress.Loopback, fx.SecurePort);
			}

			public ProtocolMessage Message(int number, Crypto crypto, params string[] headers)
			{
				ProtocolMessage m = new ProtocolMessage(crypto);
				m.Number = number;
				// Headers come as name, value pairs, so an odd count throws on headers[i + 1].
				for (int i = 0; i < headers.Length; i += 2) m.AddHeader(new ProtocolHeader(headers[i], headers[i + 1]));
				return m;
			}

			/// <summary>The login as a secure client makes it; returns the reply to the plain or encrypted LOGIN.</summary>
			public ProtocolMessage Login(ServerFixture fx, string user, string password, byte[] userKey, int keyLength = 16)
			{
				// The server speaks first on this port, with a 250 challenge. Its body, of
				// Content-Length bytes, is kept because its first 16 bytes are sent back later.
				ProtocolMessage challenge = ProtocolMessage.ParseStream(Socket, 0, null);
				Assert.Equal(250, challenge.Number);
				byte[] body = MessageBody.Receive(Socket, 0, long.Parse(challenge.GetHeaderValue("Content-Length")), null);
				// The first LOGIN (100) goes in clear with the user name and key length. With no
				// userKey the method returns the server's reply to it, which the refusal checks
				// read.
				Message(100, null, "Username", user, "Key Length", keyLength.ToString()).Send(Socket);
				if (userKey == null) return ProtocolMessage.ParseStream(Socket, 0, null);

				Crypto userCrypto = new Crypto(keyLength);
				userCrypto.SetKey(userKey, keyLength);
				// The session key is fixed: byte i is i * 13 for i = 1..keyLength, so a 16-byte
				// key runs 13, 26, 39, … 208.
				byte[] sessionKey = Enumerable.Range(1, keyLength).Select(i => (byte)(i * 13)).ToArray();
				Session.SetKey(sessionKey, keyLength);
				// This second LOGIN is encrypted with the user's key. Content-Length is 16 +
				// keyLength because the body is the 16 challenge bytes followed by the session
				// key: 32 bytes for a 16-byte key and 24 for an 8-byte one.
				Message(100, userCrypto, "Database", fx.Database, "Password", password, "Protocol-Version", "5.0", "Content-Length", (16 + keyLength).ToString()).Send(Socket);
				MessageBody.Send(Socket, userCrypto, body.Take(16).Concat(sessionKey).ToArray());
				// The reply to the encrypted LOGIN is parsed without a crypto object.
				return ProtocolMessage.ParseStream(Socket, 0, null);
			}

			public byte[] Request(int number, out ProtocolMessage reply, params string[] headers)
			{
				return Request(number, out reply, null, headers);
			}

			public byte[] Request(int number, out ProtocolMessage reply, byte[] body, params string[] headers)
			{
				// When a body is sent, a Content-Length header is added to the encrypted header
				// block.
				if (body != null) headers = headers.Concat(new[] { "Content-Length", body.Length.ToString() }).ToArray();
				Message(number, Session, headers).Send(Socket);
				if (body != null) MessageBody.Send(Socket, Session, body);
				reply = ProtocolMessage.ParseStream(Socket, 0, Session);
				long length = long.Parse(reply.GetHeaderValue("Content-Length") ?? "0");
				// The received body is cut to the declared Content-Length, so any extra bytes the
				// receive returns are dropped. With no Content-Length the length counts as 0 and
				// an empty array comes back.
				return (length > 0) ? MessageBody.Receive(Socket, 0, length, Session).Take((int)length).ToArray() : new byte[0];
			}

			public void Dispose()
			{
				Socket.Close();
			}
		}

		[Fact]
		public void SecureLoginNeedsTheUsersKeyAndEncryptsTheSession()
		{
			// The user key is byte i = i * 17 + 3, so 3, 20, 37, …. For i = 15 the value is 258,
			// which wraps to 2 in the byte cast. Bob.key holds it as one line of lowercase hex.
			byte[] key = Enumerable.Range(0, 16).Select(i => (byte)(i * 17 + 3)).ToArray();
			Directory.CreateDirectory(Path.Combine(_fx.Root, "etc"));
			File.WriteAllText(Path.Combine(_fx.Root, "etc", "Bob.key"), string.Concat(key.Select(b => b.ToString("x2"))) + "\n");
			// Guest.key has a second line after the hex, and Admin.key holds no hex at all. Each
			// of these file shapes is expected to get its own refusal code below.
			File.WriteAllText(Path.Combine(_fx.Root, "etc", "Guest.key"), "00112233445566778899aabbccddeeff\n2000-01-01\n");
			File.WriteAllText(Path.Combine(_fx.Root, "etc", "Admin.key"), "not hex at all, not hex at all!!\n");

			using (SecureClient c = new SecureClient(_fx))
			{
				Assert.Equal(300, c.Login(_fx, "Bob", "bob", key).Number);
				using (TestClient plain = _fx.Login())
				{
					// A plain client writes the project and the file. The secure client then lists
					// and reads them, which shows that data flows correctly through the encrypted
					// session.
					Assert.Equal(303, plain.Request(103, "Project", "$/Secure").Number);
					byte[] content = Enumerable.Range(0, 1000).Select(i => (byte)(i % 251)).ToArray();
					Assert.Equal(303, SessionTests.AddFile(plain, "$/Secure", "s.bin", content).Number);
					ProtocolMessage reply;
					// The reply body of request 101 is read as ASCII text, and it must name the
					// new project under $/.
					Assert.Contains("Secure", Encoding.ASCII.GetString(c.Request(101, out reply, "Project", "$/")));
					Assert.Equal(201, reply.Number);
					Assert.Equal(content, c.Request(105, out reply, "Project", "$/Secure", "File", "s.bin"));
					Assert.Equal(203, reply.Number);
				}
			}
			// DES: an 8-byte session key after the server's 16-byte challenge, and a body of no whole blocks.
			File.WriteAllText(Path.Combine(_fx.Root, "etc", "Bob.key"), string.Concat(key.Take(8).Select(b => b.ToString("x2"))) + "\n");
			using (SecureClient c = new SecureClient(_fx))
			{
				Assert.Equal(300, c.Login(_fx, "Bob", "bob", key.Take(8).ToArray(), 8).Number);
				ProtocolMessage reply;
				byte[] odd = Encoding.ASCII.GetBytes("odd\r\n");
				// "odd\r\n" is 5 bytes, less than one 8-byte block, so the upload and the
				// read-back check a body that is shorter than a block.
				c.Request(104, out reply, odd, "Project", "$/Secure", "File", "des.txt");
				Assert.Equal(303, reply.Number);
				Assert.Equal(odd, c.Request(105, out reply, "Project", "$/Secure", "File", "des.txt"));
			}
			using (SecureClient c = new SecureClient(_fx))
			{
				// "Nobody" has no key file and gets 413. Guest, with the two-line file, gets 414,
				// and Admin, with the non-hex file, gets 415.
				Assert.Equal(413, c.Login(_fx, "Nobody", "", null).Number);
			}
			using (SecureClient c = new SecureClient(_fx))
			{
				Assert.Equal(414, c.Login(_fx, "Guest", "", null).Number);
			}
			using (SecureClient c = new SecureClient(_fx))
			{
				Assert.Equal(415, c.Login(_fx, "Admin", "", null).Number);
			}
		}

		[Fact]
		public void LicencesGiveSlotsToNewUsersUpToTheCount()
		{
			// Logs in four named users first without checking their replies, so that they are
			// counted before the numbered slots start.
			foreach (string user in new[] { "Admin", "Guest", "Bob", "Carol" })
			{
				using (TestClient c = new TestClient(_fx.Port)) c.Login(_fx.Database, user, "x");
			}
			int refused = 0;
			// Stops at the first refusal, 411. For example, if Slot5 takes the tenth slot, Slot6
			// is refused, refused is 6, and the property file must then list server.user10=Slot5.
			// A refusal at Slot0 would leave refused at 0 and fail the assertion.
			for (int i = 0; i < 12 && refused == 0; i++)
			{
				using (TestClient c = new TestClient(_fx.Port))
				{
					if (c.Login(_fx.Database, "Slot" + i, "x").Number == 411) refused = i;
				}
			}
			Assert.True(refused > 0);
			string[] prp = File.ReadAllLines(Path.Combine(_fx.Root, "sossvr.prp"));
			// Exactly ten server.user lines are written to sossvr.prp, one per licence.
			Assert.Equal(10, prp.Count(l => l.StartsWith("server.user")));
			Assert.Contains("server.user10=Slot" + (refused - 1), prp);
			// A user who already holds a slot can still log in after the licences have run out.
			_fx.Login().Dispose();
		}

		[Fact]
		public void IdleConnectionIsClosed()
		{
			// 500 ms is set before the login. It is reset to 0 right after the login, but the
			// connection is still expected to close, so the test relies on the value in force at
			// login.
			BuildSettings.IdleMillis = 500;
			try
			{
				using (TestClient c = _fx.Login())
				{
					BuildSettings.IdleMillis = 0;
					Thread.Sleep(1500);
					// A Read that returns 0 bytes means the server closed the connection.
					Assert.Equal(0, c.Stream.Read(new byte[1], 0, 1));
				}
			}
			finally
			{
				BuildSettings.IdleMillis = 0;
			}
		}
	}
}
