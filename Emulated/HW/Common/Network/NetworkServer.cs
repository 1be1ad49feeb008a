/*
 * Runs a small non-blocking TCP server that the host drives through ClockTick. Each tick accepts
 * at most one new client, sends queued text, then reads incoming text and passes it to
 * OnReceivedString. Connections live in a table keyed by a slot id below the client limit. Each
 * can be bound to a device number chosen by the OnConnected handler, and SendData uses that number
 * to route output. All socket work happens on the thread that calls ClockTick, with microsecond
 * polls instead of blocking waits, and OnDisConnected reports dropped clients so the host can
 * release their devices.
 */
using Emulated.Lib;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using static Emulated.HW.Common.Network.ConnectionState;

namespace Emulated.HW.Common.Network
{
    /// <summary>
    /// Passed to the connect, receive and disconnect handlers. In OnConnected a handler sets
    /// Handled, DeviceIDReference and DeviceInfo to claim or reject the client.
    /// </summary>
    public class ConnectInfo
    {
        public ConnectInfo(int id)
        {
            this.ConnectionID = id;
            // -1 means no device; a handled connect that leaves it negative rejects the client.
            this.DeviceIDReference = -1;
            this.Handled = false;
            this.DeviceInfo = null;
        }
        public int ConnectionID { get; set; }
        public int DeviceIDReference { get; set; }
        public bool Handled { get; set; }
        public string DeviceInfo { get; set; }
    }

    public class NetworkServer
    {
        private const int DEFAULT_MAX_CONNECTIONS = 10;
        /// <summary>
        /// Limits the slot ids that CreateNewConnection hands out; StartServer replaces it with
        /// maxClients.
        /// </summary>
        private int maxConnections = DEFAULT_MAX_CONNECTIONS;

        private IPEndPoint localEP;
        private Socket listener;

        /// <summary>
        /// Keyed by ConnectionState.ID; a removed id becomes free for the next client.
        /// </summary>
        private Dictionary<int, ConnectionState> connectionStates = new Dictionary<int, ConnectionState>();

        public event ReceivedString OnReceivedString;
        public event Connected OnConnected;
        public event DisConnected OnDisConnected;

        private string _helloMessage;
        private TextEncoding textEncoding;

        public enum TextEncoding
        {
            ASCII,
            UTF,
        }
        public delegate void ReceivedString(ConnectInfo ci, string data);
        public delegate void Connected(ConnectInfo ci);

        public delegate void DisConnected(ConnectInfo i);

        /// <summary>
        /// An empty host binds to all IPv4 interfaces. Listen and socket errors are logged,
        /// and false is returned.
        /// </summary>
        public bool StartServer(string hostIP, int port, int maxClients = DEFAULT_MAX_CONNECTIONS, TextEncoding encoding = TextEncoding.ASCII)
        {
            // Stored before listening, so every later connection gets this limit and encoding.
            this.maxConnections = maxClients;
            textEncoding = encoding;
            if (string.IsNullOrEmpty(hostIP))
            {
                localEP = new IPEndPoint(IPAddress.Any, port);
            }
            else
            {
                localEP = new IPEndPoint(IPAddress.Parse(hostIP), port);
            }
            if (localEP == null)
            {
                Logger.Dbg("Didnt find ip4 network", Logger.LogLevel.Error);
                return false;
            }
            Logger.Dbg($"Network server listening on local address and port : {localEP.ToString()}", Logger.LogLevel.Error);
            StartListen();
            // Success means StartListen kept a listener; it sets listener to null on any failure.
            return listener != null;
        }


        private void StartListen()
        {
            try
            {
                listener = new Socket(localEP.Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                // The listener is non-blocking, so Accept is called only after Poll reports a
                // pending client.
                listener.Blocking = false;
                listener.NoDelay = true;
                listener.Bind(localEP);
                // The backlog is always the default of 10, whatever maxClients is.
                listener.Listen(DEFAULT_MAX_CONNECTIONS);
            }
            catch (Exception exp)
            {
                Logger.Dbg("StartListen, exception " + exp.ToString(), Logger.LogLevel.Error);
                listener?.Close();
                listener = null;
            }
        }

        private void StopListening()
        {
            try
            {
                if (listener != null)
                {
                    listener.Close();
                    listener = null;
                }
            }
            catch (Exception exp)
            {
                Logger.Dbg("StopListening, exception " + exp.ToString(), Logger.LogLevel.Error);
            }
        }
        internal ConnectionState CreateNewConnection()
        {
            ConnectionState connection;
            // Takes the lowest free id: with ids 0 and 2 in use, the next client gets 1. When
            // every id below maxConnections is in use, null reports a full server.
            for (int id = 0; id < maxConnections; id++)
            {
                if (!connectionStates.TryGetValue(id, out connection))
                {
                    connection = new ConnectionState(id, textEncoding);

                    // Without a connect handler, the client is accepted without a device binding.
                    if (OnConnected != null)
                    {
                        ConnectInfo ci = new ConnectInfo(id);
                        OnConnected(ci);
                        if (ci.Handled)
                        {
                            // A handler that marks the connect as handled but gives no device
                            // rejects the client, and the caller treats this like a full server.
                            if (ci.DeviceIDReference < 0)
                            {
                                // no devices available, return null to disconnect
                                return null;
                            }
                            else
                            {
                                connection.DeviceIDReference = ci.DeviceIDReference;
                                connection.DeviceInfo = ci.DeviceInfo;
                            }
                        }
                    }
                    // The connection is stored only after the handler accepted it, so a rejected
                    // client never occupies an id.
                    connectionStates.Add(connection.ID, connection);
                    return connection;
                }
            }
            return null;
        }
        internal ConnectionState FindConnection(int connectionID)
        {
            ConnectionState connection;
            if (connectionStates.TryGetValue(connectionID, out connection))
            {
                return connection;
            }
            return null;
        }
        /// <summary>
        /// Returns the first connection bound to refID in the table's enumeration order, or null.
        /// </summary>
        internal ConnectionState FindConnectionByRef(int refID)
        {
            foreach (ConnectionState cs in connectionStates.Values)
            {
                if (cs.DeviceIDReference == refID)
                {
                    return cs;
                }
            }
            return null;
        }
        /// <summary>
        /// Only queues the char; it reaches the client on the next ClockTick or Flush. Returns
        /// false when no connection is bound to that device.
        /// </summary>
        public bool SendData(int deviceReferenceID, char data)
        {
            ConnectionState cs = FindConnectionByRef(deviceReferenceID);
            if (cs != null)
            {
                return cs.SendData(data.ToString());
            }
            return false;
        }
        public void SendData(int deviceReferenceID, string data)
        {
            ConnectionState cs = FindConnectionByRef(deviceReferenceID);
            if (cs != null)
            {
                cs.SendData(data.ToString());
            }
        }
        /// <summary>
        /// Must be called repeatedly by the host, since nothing is accepted, sent or received
        /// between calls. Queued output goes out before new input is read and handed to
        /// OnReceivedString within the same call.
        /// </summary>
        public void ClockTick()
        {
            TryAccept();

            if (connectionStates.Count > 0)
            {
                TrySend();
                TryReceive();
            }
        }

        private void DisconnectConnection(int connectionID)
        {
            ConnectionState connection = FindConnection(connectionID);
            if (connection != null)
            {
                TimeSpan timeConnected = DateTime.Now - connection.ConnectedTime;
                ConnectInfo ci = new ConnectInfo(connectionID);
                ci.DeviceIDReference = connection.DeviceIDReference;

                Logger.Dbg($"Disconnected client {connectionID} at {DateTime.Now.ToString()}. Time connected: {timeConnected.ToString()}. Sent {connection.sentBytes} bytes, Received {connection.receivedBytes}  ", Logger.LogLevel.Error);
                // The handler runs while the connection is still in the table, with its device
                // reference copied so the host can release that device.
                OnDisConnected?.Invoke(ci);
                RemoveConnection(connection);
            }
        }
        private void RemoveConnection(ConnectionState connection)
        {
            int connectionID = connection.ID;
            // Removing the entry before Dispose frees the id for CreateNewConnection.
            connectionStates.Remove(connectionID);
            connection.Dispose();
            connection = null;
        }
        private void TrySend()
        {
            try
            {
                foreach (ConnectionState cs in connectionStates.Values)
                {
                    if (!cs.ExecuteTcpSend())
                    {
                        // Disconnecting removes an entry from the dictionary being enumerated, so
                        // the loop must stop here. Connections after this one wait for the next
                        // tick, and at most one is dropped per call.
                        DisconnectConnection(cs.ID);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Dbg("Unexpected in TrySend: " + ex.Message, Logger.LogLevel.Error);
            }
        }
        private void TryReceive()
        {
            try
            {
                foreach (ConnectionState cs in connectionStates.Values)
                {
                    if (!cs.ExecuteTcpTryReceive())
                    {
                        DisconnectConnection(cs.ID);
                        return;

                    }
                    else
                    {
                        // Text gathered by this receive is delivered once and then cleared;
                        // without a handler it is discarded.
                        if (!string.IsNullOrEmpty(cs.receivedText))
                        {
                            if (OnReceivedString != null)
                            {
                                ConnectInfo ci = new ConnectInfo(cs.ID);
                                ci.DeviceIDReference = cs.DeviceIDReference;
                                OnReceivedString(ci, cs.receivedText);
                            }
                            cs.receivedText = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Dbg("Exception in TryReceive " + ex.ToString(), Logger.LogLevel.Error);
            }
        }
        private void TryAccept()
        {
            try
            {
                // The poll waits DEFAULT_MAX_CONNECTIONS microseconds, that is 10, for a pending
                // client.
                if (listener != null && listener.Poll(DEFAULT_MAX_CONNECTIONS, SelectMode.SelectRead))
                {
                    Socket handler = listener.Accept();
                    if (handler != null)
                    {
                        ConnectionState connectionState = CreateNewConnection();
                        if (connectionState != null)
                        {
                            connectionState.AttachSocket(handler);
                            string cstr = $"#{connectionState.ID} Connected at {DateTime.Now.ToString()} from {handler.RemoteEndPoint} to {connectionState.DeviceInfo}";
                            Logger.Dbg(cstr, Logger.LogLevel.Error);
                            // The greeting goes out in this order: the connect line, the hello
                            // message, then Flush. Only after that does InitIACDefault write its
                            // negotiations straight to the socket, so flushing first keeps the
                            // text ahead of them. A null hello message yields just a line break.
                            connectionState.SendDataLine(cstr);
                            connectionState.SendData(_helloMessage + "\r\n");
                            connectionState.Flush();
                            connectionState.InitIACDefault();
                        }
                        else
                        {
                            // server is full
                            handler.Send(System.Text.Encoding.ASCII.GetBytes("Server full! Come back later.\r\n"));
                            // Blocks the tick for 200 ms, which gives the notice time to be sent
                            // before the socket is disconnected.
                            Thread.Sleep(200);
                            handler.Disconnect(true);
                            handler.Dispose();
                            handler = null;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Dbg("Exception in TryAccept " + ex.ToString(), Logger.LogLevel.Error);
            }
        }
        public void SetHelloMessage(string helloMessage)
        {
            _helloMessage = helloMessage;
        }
        public int ClientCount()
        {
            return connectionStates.Count;
        }
    }
}
