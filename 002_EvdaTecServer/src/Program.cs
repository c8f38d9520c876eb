/*
 * Relays TCP data between connected clients and out over UDP broadcast. Ports 53030 and 53032 each
 * have their own set of client sockets. Bytes received from a client are sent to every socket in
 * that same set, including the sender, and then broadcast by UDP to port 53050 on each eligible
 * IPv4 interface. Port 53031 answers each connection with ten bytes of 170, sent 50 ms apart, and
 * then closes it. Accept and receive callbacks run on thread-pool threads, so both client sets are
 * touched only under _sync.
 */
using System;
using System.Linq;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace EvdaTec.Server
{
	class Program
	{
		/// <summary>
		/// Holds one 102400-byte template buffer per relay listener; only its length is read, to
		/// size each receive buffer.
		/// </summary>
		static ConcurrentDictionary<TcpListener, byte[]> _buffers = new ConcurrentDictionary<TcpListener, byte[]>();
		static HashSet<Socket> _clients = new HashSet<Socket>();
		static HashSet<Socket> _clients20 = new HashSet<Socket>();
		static object _sync = new object();

		private static TcpListener _tcpListener, _tcpListener20, _handshakeListener;

		static void Main ()
		{
			try
			{
				_tcpListener = new TcpListener(IPAddress.Any, 53030);
				_tcpListener.Start();
				_buffers[_tcpListener] = new byte[1024 * 100];
				
				_tcpListener20 = new TcpListener(IPAddress.Any, 53032);
				_tcpListener20.Start();
				_buffers[_tcpListener20] = new byte[1024 * 100];

				_handshakeListener = new TcpListener(IPAddress.Any, 53031);
				_handshakeListener.Start();
				
				Logger.Initialize();

				// Callbacks start on background threads, and ReadKey keeps the process alive until
				// a key is pressed.
				_tcpListener.BeginAcceptSocket(AcceptClient, _tcpListener);
				_tcpListener20.BeginAcceptSocket(AcceptClient, _tcpListener20);
				_handshakeListener.BeginAcceptSocket(AcceptHandshake, null);
				
				Console.ReadKey();
			}
			catch (Exception ex)
			{
				// A startup failure, such as a port already in use, is written to the console and
				// to xfl-crash.log in the temp directory.
				var tempPath = Path.GetTempPath();
				var crashlogFile = Path.Combine(tempPath, "xfl-crash.log");
				Console.WriteLine(ex);
				File.WriteAllText(crashlogFile, ex.ToString());
			}
		}


		private static void AcceptHandshake (IAsyncResult ar)
		{
			try
			{
				Logger.WriteLine("Handshake received");

				// The next accept is queued before EndAcceptSocket, so later handshakes are still
				// accepted if this one throws.
				_handshakeListener.BeginAcceptSocket(AcceptHandshake, null);
				var socket = _handshakeListener.EndAcceptSocket(ar);
				// The continuation closes the socket whether the ten sends succeeded or failed.
				SendHandshakeResponses(socket).ContinueWith(t =>
				{
					socket.Close();
					if (t.Exception != null)
					{
						Console.WriteLine("Handshake failed");
						Console.WriteLine(t.Exception);
					}
				});
			}
			catch (Exception ex)
			{
				Logger.WriteLine("AcceptHandshake failed: " + ex);
			}
		}

		private static async Task SendHandshakeResponses(Socket socket)
		{
			for(int i = 0; i < 10; i++)
			{
				await Task.Delay(50);
				socket.Send(new byte[] { 170 });
				Console.Write(".");
			}
			Console.WriteLine();
		}

		private static void AcceptClient (IAsyncResult ar)
		{
			try
			{
				Logger.WriteLine("Client connected");
				var tcpListener = (TcpListener)ar.AsyncState;

				// setup next connection
				tcpListener.BeginAcceptSocket(AcceptClient, tcpListener);


				// wait for data
				var socket = tcpListener.EndAcceptSocket(ar);

				lock (_sync)
				{
					// Listeners are compared by reference to choose the client set for this
					// socket.
					if (tcpListener == _tcpListener)
						_clients.Add(socket);
					else if (tcpListener == _tcpListener20)
						_clients20.Add(socket);
				}

				StartReceiving(socket, tcpListener);
			}
			catch (Exception ex)
			{
				Logger.WriteLine("AcceptClient failed: " + ex);
			}
		}

		private static void StartReceiving(Socket socket, TcpListener tcpListener)
		{
			try
			{
				// Each receive gets a fresh buffer, so concurrent connections never share one;
				// with the 1024 * 100 template this is 102400 bytes.
				var buffer = new byte[_buffers[tcpListener].Length];
				socket.BeginReceive(buffer, 0, buffer.Length, SocketFlags.None, EndReceive, new ConnectionInfo(socket, tcpListener) { Buffer = buffer });
			}
			catch (Exception ex)
			{
				Logger.WriteLine("BeginReceive failed: " + ex);
				try
				{
					// If BeginReceive throws, another accept is issued on the same listener.
					tcpListener.BeginAcceptSocket(AcceptClient, tcpListener);
				}
				catch (Exception e)
				{
					Logger.WriteLine("BeginAcceptSocket failed: " + e);
				}
			}
		}

		private static void EndReceive(IAsyncResult ar)
		{
			try
			{
				var context = (ConnectionInfo)ar.AsyncState;
				var socket = context.Socket;
				var tcpListener = context.TcpListener;
				var bytesToRead = socket.EndReceive(ar);
				// Any listener other than _tcpListener maps to _clients20.
				var clients = tcpListener == _tcpListener ? _clients : _clients20;
				var buffer = context.Buffer;
				Logger.WriteLine($"Message received ({bytesToRead}), number of clients: {clients.Count}");

				// A zero-byte receive means the peer closed the connection, so the socket is
				// removed and closed without relaying.
				if (bytesToRead == 0)
				{
					lock (_sync)
						clients.Remove(socket);
					socket.Close();
					return;
				}

				var failed = new List<Socket>();

				lock (_sync)
				{
					foreach (var client in clients)
					{
						try
						{
							Logger.WriteLine($"Sending to {client.RemoteEndPoint}");
							client.Send(buffer, 0, bytesToRead, SocketFlags.None);
						}
						catch
						{
							failed.Add(client);
							Logger.WriteLine("Socket failed to send");
						}
					}

					// Failed sockets are removed after the loop, because changing a HashSet while
					// enumerating it throws.
					foreach (var failedClient in failed)
					{
						clients.Remove(failedClient);
						failedClient.Close();
					}
				}

				SendBroadcast(buffer, bytesToRead);

				StartReceiving(socket, tcpListener);
			}
			catch (Exception ex)
			{
				Logger.WriteLine("EndReceive failed: " + ex.Message);
				// The socket is removed from both sets, so this path does not depend on which
				// listener accepted it.
				var failedSocket = ((ConnectionInfo)ar.AsyncState).Socket;
				lock (_sync)
				{
					_clients.Remove(failedSocket);
					_clients20.Remove(failedSocket);
				}
				failedSocket.Close();
			}
		}

		private static void SendBroadcast(byte[] buffer, int bytesToRead)
		{
			try
			{
				var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

				foreach (var networkInterface in networkInterfaces)
				{
					try
					{
						// Interfaces are skipped unless they are up, support multicast, have IPv4
						// properties and are not the loopback index.
						if (networkInterface.OperationalStatus != OperationalStatus.Up)
							continue;

						if (!networkInterface.SupportsMulticast)
							continue;
						
						if (networkInterface.GetIPProperties().GetIPv4Properties() == null)
							continue;

						var index = networkInterface.GetIPProperties().GetIPv4Properties().Index;

						if (NetworkInterface.LoopbackInterfaceIndex == index)
							continue;
						
						foreach (var addr in networkInterface.GetIPProperties().UnicastAddresses)
						{
							if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
								continue;

							using UdpClient client = new UdpClient (new IPEndPoint (addr.Address, 0));
							client.Client.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1);
							client.Client.SetSocketOption (SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
							var broadcastAddress = Environment.GetEnvironmentVariable("EVDATEC_BROADCAST_ADDRESS");
							var endpoint = new IPEndPoint(string.IsNullOrEmpty(broadcastAddress) ? IPAddress.Broadcast : IPAddress.Parse(broadcastAddress), 53050);
							int bytesSent = 0;
							while(bytesSent < bytesToRead)
							{
								// Data goes out in datagrams of at most 5000 bytes; for example,
								// 12000 bytes are sent as 5000, 5000 and 2000.
								int size = Math.Min(bytesToRead - bytesSent, 5000);
								client.Client.SendTo(buffer, bytesSent, size, SocketFlags.None, endpoint);
								bytesSent += size;
							}
						}
					}
					catch (Exception ex)
					{
						Logger.WriteLine("SendBroadcast failed for " + networkInterface.Description);
						Logger.WriteLine(ex.ToString());
					}
				}
			}
			catch (Exception ex)
			{
				Logger.WriteLine("SendBroadcast failed");
				Logger.WriteLine(ex.ToString());
			}
		}

		/// <summary>
		/// Passed as the BeginReceive state, it carries the socket, its accepting listener and its
		/// receive buffer to EndReceive.
		/// </summary>
		private struct ConnectionInfo
		{
			public TcpListener TcpListener;
			public Socket Socket;
			public byte[] Buffer;

			public ConnectionInfo(Socket socket, TcpListener tcpListener)
			{
				Socket = socket;
				TcpListener = tcpListener;
				Buffer = null;
			}
		}
	}
}
