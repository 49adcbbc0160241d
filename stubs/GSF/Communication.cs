// Stand-in for the GSF library (not served by any registry): only the members that the adapter,
// the example host and the tests call, written from those callers, over System.Net.Sockets.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace GSF.Communication
{
    /// <summary>
    /// A client that connects to a server and sends data to it.
    /// </summary>
    public interface IClient : IDisposable
    {
        /// <summary>
        /// Occurs when a connection attempt starts.
        /// </summary>
        event EventHandler<EventArgs> ConnectionAttempt;

        /// <summary>
        /// Occurs when the connection is established.
        /// </summary>
        event EventHandler<EventArgs> ConnectionEstablished;

        /// <summary>
        /// Occurs when the connection ends.
        /// </summary>
        event EventHandler<EventArgs> ConnectionTerminated;

        /// <summary>
        /// Occurs when a connection attempt fails.
        /// </summary>
        event EventHandler<EventArgs<Exception>> ConnectionException;

        /// <summary>
        /// Occurs when an event handler throws.
        /// </summary>
        event EventHandler<EventArgs<Exception>> UnhandledUserException;

        /// <summary>
        /// Gets the name of the client.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Gets the URI of the server.
        /// </summary>
        string ServerUri { get; }

        /// <summary>
        /// Gets or sets the number of connection attempts that <see cref="ConnectAsync"/> makes.
        /// </summary>
        int MaxConnectionAttempts { get; set; }

        /// <summary>
        /// Connects to the server on a background thread.
        /// </summary>
        void ConnectAsync();

        /// <summary>
        /// Sends <paramref name="length"/> bytes of <paramref name="data"/> from <paramref name="offset"/>
        /// once a pending connection attempt has ended.
        /// </summary>
        void SendAsync(byte[] data, int offset, int length);
    }

    /// <summary>
    /// Base class of the clients.
    /// </summary>
    public abstract class ClientBase : IClient
    {
        private readonly object m_sendLock = new object();
        private Task m_connecting = Task.CompletedTask;
        private int m_connected;

        /// <summary>
        /// Creates a new <see cref="ClientBase"/> for the "server=host:port" of <paramref name="settings"/>.
        /// </summary>
        protected ClientBase(string protocol, Dictionary<string, string> settings)
        {
            string[] server = settings["server"].Split(':');

            Host = server[0];
            Port = int.Parse(server[1]);
            ServerUri = $"{protocol}://{settings["server"]}";
        }

        /// <inheritdoc/>
        public event EventHandler<EventArgs> ConnectionAttempt;

        /// <inheritdoc/>
        public event EventHandler<EventArgs> ConnectionEstablished;

        /// <inheritdoc/>
        public event EventHandler<EventArgs> ConnectionTerminated;

        /// <inheritdoc/>
        public event EventHandler<EventArgs<Exception>> ConnectionException;

        /// <inheritdoc/>
        public event EventHandler<EventArgs<Exception>> UnhandledUserException;

        /// <summary>
        /// Gets or sets the settings category of the client, also its <see cref="Name"/>.
        /// </summary>
        public string SettingsCategory { get; set; }

        /// <inheritdoc/>
        public string Name => SettingsCategory;

        /// <inheritdoc/>
        public string ServerUri { get; }

        /// <inheritdoc/>
        public int MaxConnectionAttempts { get; set; } = 1;

        /// <summary>
        /// Gets the server's host.
        /// </summary>
        protected string Host { get; }

        /// <summary>
        /// Gets the server's port.
        /// </summary>
        protected int Port { get; }

        /// <summary>
        /// Creates a client from "protocol=TCP|UDP; server=host:port".
        /// </summary>
        public static IClient Create(string connectionString)
        {
            Dictionary<string, string> settings = connectionString.ParseKeyValuePairs(';', '=', '{', '}', true);

            return settings["protocol"].ToUpperInvariant() switch
            {
                "TCP" => new TcpClient(settings),
                "UDP" => new UdpClient(settings),
                _ => throw new ArgumentException($"Protocol \"{settings["protocol"]}\" is not supported.")
            };
        }

        /// <inheritdoc/>
        public void ConnectAsync()
        {
            // A thread of its own, so that a send waiting for the attempt never waits for a free pool thread.
            m_connecting = Task.Factory.StartNew(() =>
            {
                for (int attempt = 0; attempt < MaxConnectionAttempts && m_connected == 0; attempt++)
                {
                    OnEvent(ConnectionAttempt, EventArgs.Empty);

                    try
                    {
                        Connect();
                        m_connected = 1;
                        OnEvent(ConnectionEstablished, EventArgs.Empty);
                    }
                    catch (Exception ex)
                    {
                        OnEvent(ConnectionException, new EventArgs<Exception>(ex));
                    }
                }
            }, TaskCreationOptions.LongRunning);
        }

        /// <inheritdoc/>
        public void SendAsync(byte[] data, int offset, int length)
        {
            m_connecting.Wait();

            lock (m_sendLock)
            {
                if (m_connected == 0)
                    throw new InvalidOperationException($"{Name} client is not connected.");

                Send(data, offset, length);
            }
        }

        /// <summary>
        /// Waits for a pending connection attempt, raises <see cref="ConnectionTerminated"/> and closes the connection.
        /// </summary>
        public void Dispose()
        {
            m_connecting.Wait();
            OnConnectionTerminated();
            Close();
        }

        /// <summary>
        /// Raises <see cref="ConnectionTerminated"/> once for an established connection.
        /// </summary>
        protected void OnConnectionTerminated()
        {
            if (Interlocked.Exchange(ref m_connected, 0) == 1)
                OnEvent(ConnectionTerminated, EventArgs.Empty);
        }

        /// <summary>
        /// Connects to <see cref="Host"/> and <see cref="Port"/>.
        /// </summary>
        protected abstract void Connect();

        /// <summary>
        /// Sends bytes over the connection.
        /// </summary>
        protected abstract void Send(byte[] data, int offset, int length);

        /// <summary>
        /// Closes the connection.
        /// </summary>
        protected abstract void Close();

        private void OnEvent<T>(EventHandler<T> handler, T args)
        {
            try
            {
                handler?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                UnhandledUserException?.Invoke(this, new EventArgs<Exception>(ex));
            }
        }
    }

    /// <summary>
    /// A TCP client; a peer that closes raises <see cref="ClientBase.ConnectionTerminated"/>.
    /// </summary>
    public class TcpClient : ClientBase
    {
        private Socket m_socket;

        internal TcpClient(Dictionary<string, string> settings) : base("tcp", settings)
        {
        }

        /// <inheritdoc/>
        protected override void Connect()
        {
            m_socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            m_socket.Connect(Host, Port);

            Socket socket = m_socket;

            Task.Run(async () =>
            {
                byte[] buffer = new byte[1024];

                try
                {
                    while (await socket.ReceiveAsync(buffer, SocketFlags.None) > 0)
                    {
                    }
                }
                catch (Exception)
                {
                    // A closed or reset socket ends the connection as a peer's close does.
                }

                OnConnectionTerminated();
            });
        }

        /// <inheritdoc/>
        protected override void Send(byte[] data, int offset, int length) => m_socket.Send(data, offset, length, SocketFlags.None);

        /// <inheritdoc/>
        protected override void Close()
        {
            // A graceful shutdown first, so the peer reads the end of the stream rather than a reset.
            if (m_socket?.Connected == true)
                m_socket.Shutdown(SocketShutdown.Both);

            m_socket?.Dispose();
        }
    }

    /// <summary>
    /// A UDP client sending one datagram per send. The local "port" setting is not read: the adapter
    /// passes -1, no fixed local port, which an unbound socket gives.
    /// </summary>
    public class UdpClient : ClientBase
    {
        private System.Net.Sockets.UdpClient m_client;

        internal UdpClient(Dictionary<string, string> settings) : base("udp", settings)
        {
        }

        /// <inheritdoc/>
        protected override void Connect()
        {
            m_client = new System.Net.Sockets.UdpClient();
            m_client.Connect(Host, Port);
        }

        /// <inheritdoc/>
        protected override void Send(byte[] data, int offset, int length) => m_client.Send(data.AsSpan(offset, length));

        /// <inheritdoc/>
        protected override void Close() => m_client?.Dispose();
    }
}
