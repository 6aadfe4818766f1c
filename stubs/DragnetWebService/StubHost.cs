// Stand-in for the bug-tracking web service: a small ASP.NET host for this site, used in place of
// Debian's xsp4, which does not start under Mono 6.8 (its Mono.WebServer.XSP classes need TLS
// types that Mono.Security 4.0 no longer has). It takes xsp4's options:
//   mono bin/DragnetWebServiceStub.exe --address 127.0.0.1 --port 8089 --root . --nonstop
// and serves the folder given by --root (default: the folder above bin/) through System.Web, so
// DragnetWebService.asmx and web.config work as they would under xsp4.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace DragnetWebServiceStub
{
	public static class StubHost
	{
		public static int Main(string[] args)
		{
			string address = "127.0.0.1";
			int port = 8089;
			string root = null;
			bool nonstop = false;
			// Only these four options are read: any other argument, or an option given as the last
			// argument with no value after it, prints the usage line and returns 2, unlike xsp4,
			// which accepts many more options.
			for (int i = 0; i < args.Length; i++)
			{
				string a = args[i];
				if (a == "--address" && i + 1 < args.Length) address = args[++i];
				else if (a == "--port" && i + 1 < args.Length) port = Int32.Parse(args[++i]);
				else if (a == "--root" && i + 1 < args.Length) root = args[++i];
				else if (a == "--nonstop") nonstop = true;
				else
				{
					Console.Error.WriteLine("Usage: DragnetWebServiceStub.exe [--address IP] [--port N] [--root DIR] [--nonstop]");
					return 2;
				}
			}
			// Without --root, the assembly's folder plus ".." is used rather than the working
			// directory, which is xsp4's default.
			if (root == null)
				root = Path.Combine(Path.GetDirectoryName(typeof(StubHost).Assembly.Location), "..");
			root = Path.GetFullPath(root);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
				root += Path.DirectorySeparatorChar;

			AppHost host = (AppHost)ApplicationHost.CreateApplicationHost(typeof(AppHost), "/", root);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://" + address + ":" + port + "/");
			listener.Start();
			Console.WriteLine("Stand-in bug-tracking service: http://{0}:{1}/DragnetWebService.asmx (root {2})", address, port, root);

			Thread accept = new Thread(() =>
			{
				while (listener.IsListening)
				{
					HttpListenerContext context;
					try { context = listener.GetContext(); }
					catch (Exception) { break; }
					ThreadPool.QueueUserWorkItem(_ => Serve(host, context));
				}
			});
			accept.IsBackground = true;
			accept.Start();

			if (nonstop)
			{
				Thread.Sleep(Timeout.Infinite);
			}
			else
			{
				Console.WriteLine("Hit Return to stop the server.");
				Console.ReadLine();
			}
			listener.Stop();
			return 0;
		}

		private static void Serve(AppHost host, HttpListenerContext context)
		{
			try
			{
				RequestData request = new RequestData();
				request.Verb = context.Request.HttpMethod;
				request.Path = context.Request.Url.AbsolutePath;
				request.Query = context.Request.Url.Query.TrimStart('?');
				request.Protocol = "HTTP/" + context.Request.ProtocolVersion.ToString(2);
				request.RemoteAddress = context.Request.RemoteEndPoint.Address.ToString();
				request.RemotePort = context.Request.RemoteEndPoint.Port;
				request.LocalAddress = context.Request.LocalEndPoint.Address.ToString();
				request.LocalPort = context.Request.LocalEndPoint.Port;
				foreach (string name in context.Request.Headers.AllKeys)
				{
					request.HeaderNames.Add(name);
					request.HeaderValues.Add(context.Request.Headers[name]);
				}
				MemoryStream body = new MemoryStream();
				context.Request.InputStream.CopyTo(body);
				request.Body = body.ToArray();

				ResponseData response = host.Process(request);

				context.Response.StatusCode = response.Status;
				context.Response.StatusDescription = response.StatusDescription ?? "";
				for (int i = 0; i < response.HeaderNames.Count; i++)
				{
					string name = response.HeaderNames[i];
					string value = response.HeaderValues[i];
					if (String.Equals(name, "Content-Length", StringComparison.OrdinalIgnoreCase) ||
						String.Equals(name, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase) ||
						String.Equals(name, "Connection", StringComparison.OrdinalIgnoreCase) ||
						String.Equals(name, "Keep-Alive", StringComparison.OrdinalIgnoreCase))
						continue;
					if (String.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase))
						context.Response.ContentType = value;
					else
						context.Response.AppendHeader(name, value);
				}
				context.Response.ContentLength64 = response.Body.Length;
				context.Response.OutputStream.Write(response.Body, 0, response.Body.Length);
				context.Response.OutputStream.Close();
			}
			catch (Exception e)
			{
				Console.Error.WriteLine("Request failed: {0}", e);
				try { context.Response.StatusCode = 500; context.Response.Close(); } catch (Exception) { }
			}
		}
	}

	[Serializable]
	public class RequestData
	{
		public string Verb, Path, Query, Protocol, RemoteAddress, LocalAddress;
		public int RemotePort, LocalPort;
		public List<string> HeaderNames = new List<string>();
		public List<string> HeaderValues = new List<string>();
		public byte[] Body;
	}

	[Serializable]
	public class ResponseData
	{
		public int Status = 200;
		public string StatusDescription = "OK";
		public List<string> HeaderNames = new List<string>();
		public List<string> HeaderValues = new List<string>();
		public byte[] Body = new byte[0];
	}

	/// <summary>Lives in the ASP.NET application domain and runs one request at a time through it.</summary>
	public class AppHost : MarshalByRefObject
	{
		public override object InitializeLifetimeService()
		{
			return null;
		}

		public ResponseData Process(RequestData request)
		{
			WorkerRequest wr = new WorkerRequest(request);
			HttpRuntime.ProcessRequest(wr);
			wr.Done.WaitOne();
			return wr.Response;
		}
	}

	internal class WorkerRequest : SimpleWorkerRequest
	{
		private readonly RequestData _request;
		private readonly MemoryStream _body = new MemoryStream();
		public readonly ResponseData Response = new ResponseData();
		public readonly ManualResetEvent Done = new ManualResetEvent(false);

		public WorkerRequest(RequestData request)
			: base(request.Path.TrimStart('/'), request.Query, TextWriter.Null)
		{
			_request = request;
		}

		public override string GetHttpVerbName() { return _request.Verb; }
		public override string GetHttpVersion() { return _request.Protocol; }
		public override string GetRemoteAddress() { return _request.RemoteAddress; }
		public override int GetRemotePort() { return _request.RemotePort; }
		public override string GetLocalAddress() { return _request.LocalAddress; }
		public override int GetLocalPort() { return _request.LocalPort; }
		public override string GetRawUrl() { return _request.Query.Length > 0 ? _request.Path + "?" + _request.Query : _request.Path; }

		private string Header(string name)
		{
			for (int i = 0; i < _request.HeaderNames.Count; i++)
				if (String.Equals(_request.HeaderNames[i], name, StringComparison.OrdinalIgnoreCase))
					return _request.HeaderValues[i];
			return null;
		}

		public override string GetKnownRequestHeader(int index)
		{
			return Header(GetKnownRequestHeaderName(index));
		}

		public override string GetUnknownRequestHeader(string name)
		{
			return Header(name);
		}

		public override string[][] GetUnknownRequestHeaders()
		{
			List<string[]> list = new List<string[]>();
			for (int i = 0; i < _request.HeaderNames.Count; i++)
				if (GetKnownRequestHeaderIndex(_request.HeaderNames[i]) < 0)
					list.Add(new[] { _request.HeaderNames[i], _request.HeaderValues[i] });
			return list.ToArray();
		}

		public override byte[] GetPreloadedEntityBody() { return _request.Body; }
		public override int GetPreloadedEntityBodyLength() { return _request.Body.Length; }
		public override int GetTotalEntityBodyLength() { return _request.Body.Length; }
		public override bool IsEntireEntityBodyIsPreloaded() { return true; }
		public override int ReadEntityBody(byte[] buffer, int size) { return 0; }

		public override void SendStatus(int statusCode, string statusDescription)
		{
			Response.Status = statusCode;
			Response.StatusDescription = statusDescription;
		}

		public override void SendKnownResponseHeader(int index, string value)
		{
			Response.HeaderNames.Add(GetKnownResponseHeaderName(index));
			Response.HeaderValues.Add(value);
		}

		public override void SendUnknownResponseHeader(string name, string value)
		{
			Response.HeaderNames.Add(name);
			Response.HeaderValues.Add(value);
		}

		public override void SendResponseFromMemory(byte[] data, int length)
		{
			_body.Write(data, 0, length);
		}

		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (FileStream fs = File.OpenRead(filename))
			{
				fs.Seek(offset, SeekOrigin.Begin);
				byte[] buffer = new byte[length < 0 ? fs.Length - offset : length];
				int read = fs.Read(buffer, 0, buffer.Length);
				_body.Write(buffer, 0, read);
			}
		}

		public override void SendResponseFromFile(IntPtr handle, long offset, long length)
		{
			throw new NotSupportedException();
		}

		public override void FlushResponse(bool finalFlush)
		{
		}

		public override void EndOfRequest()
		{
			Response.Body = _body.ToArray();
			Done.Set();
		}
	}
}
