/*
 * Accepts TCP connections on a background thread and keeps each accepted Client in one static list
 * shared by all listeners. Start opens the socket and launches Run, which loops on AcceptSocket
 * until Stop clears the flag and closes the socket. Stop empties the shared list and shuts its
 * clients down.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ClassicService
{
	/// <summary>
	/// Accepts connections on one address and port and runs a Client for each of them.
	/// </summary>
	public class Listener
	{
		/// <summary>
		/// Clients of every listener that are still connected.
		/// </summary>
		private static ArrayList _clients = new ArrayList();

		private IPAddress _address;
		private int _port;
		private bool _secure;
		private int _nDefaultKeyLen;
		private string _serverVersion;
		private TcpListener _listener;
		private Thread _thread;
		/// <summary>
		/// Volatile because Stop writes it on another thread while Run reads it.
		/// </summary>
		private volatile bool _bListening;

		public Listener(IPAddress address, int port, bool secure, int nDefaultKeyLen, string serverVersion)
		{
			_address = address;
			_port = port;
			_secure = secure;
			_nDefaultKeyLen = nDefaultKeyLen;
			_serverVersion = serverVersion;
		}

		public void Start()
		{
			try
			{
				_listener = new TcpListener(_address, _port);
				_listener.Start();
				// Set before the thread starts, else Run's loop would exit at once.
				_bListening = true;
				_thread = new Thread(new ThreadStart(Run));
				_thread.IsBackground = true;
				_thread.Start();
			}
			catch(Exception ex)
			{
				// Only logged; if the socket fails to open, Listening() stays false.
				SOSLogger.FatalFormat("Unable to listen on port {0}: {1}", _port, ex.Message);
			}
		}

		public bool Listening()
		{
			return _bListening;
		}

		private void Run()
		{
			while(_bListening)
			{
				try
				{
					Socket socket = _listener.AcceptSocket();
					Client client = new Client(socket, _secure, _nDefaultKeyLen, _serverVersion);
					lock(_clients.SyncRoot)
					{
						_clients.Add(client);
					}
					client.Start();
				}
				catch(Exception ex)
				{
					// After Stop, closing the listener makes AcceptSocket throw; that expected
					// error is not logged and the loop ends.
					if(_bListening)
					{
						SOSLogger.ErrorFormat("Error accepting a connection on port {0}: {1}", _port, ex.Message);
					}
				}
			}
		}

		/// <summary>
		/// Drops the clients whose sessions have ended.
		/// </summary>
		public static void PruneClients()
		{
			lock(_clients.SyncRoot)
			{
				// Walks backwards so RemoveAt does not shift entries not yet checked.
				for(int i = _clients.Count - 1; i >= 0; i--)
				{
					if(!((Client)_clients[i]).InUse)
					{
						_clients.RemoveAt(i);
					}
				}
			}
		}

		/// <summary>
		/// Stops listening and ends every client session.
		/// </summary>
		public void Stop()
		{
			_bListening = false;
			if(_listener != null)
			{
				_listener.Stop();
			}
			ArrayList clients;
			lock(_clients.SyncRoot)
			{
				// Copied under the lock and killed outside it, so slow shutdowns do not block Run
				// or PruneClients.
				clients = new ArrayList(_clients);
				_clients.Clear();
			}
			foreach(Client client in clients)
			{
				client.KillConnection();
				client.Stop();
			}
		}
	}
}
