/*
 * Keeps a polled TCP terminal connection to a fixed host and port. Tick drives it: when not
 * connected it calls TryConnect, and when connected it runs one send/receive pass, hanging up if
 * that pass fails so the next Tick reconnects. Incoming bytes are raised one at a time through
 * CharReceived, while outgoing text builds up in sendData and is flushed on later passes.
 * isConnected, clientSocket and sendData are the state shared across these calls.
 */
using System;
using System.Net.Sockets;
using System.Text;

namespace Emulated.HW.Common.Telnet
{
    internal static class SocketExtensions
    {
        /// <summary>
        /// Poll with SelectRead is true when data is waiting or the peer has closed, so readable
        /// with zero bytes available means closed; a SocketException also counts as disconnected.
        /// </summary>
        public static bool IsConnected(this Socket socket)
        {
            try
            {
                return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (SocketException) { return false; }
        }
    }

    public class TelnetClient
    {
        public event Action<char> CharReceived;
        TcpClient? client = null;       // client
        public System.Net.Sockets.Socket? clientSocket = null;
        bool isConnected = false;

        int _port = 0; 
        private string sendData = "";   // String to buffer text that will be sent through the existing socket connection

        private string _host = "";

        public TelnetClient(string host, int port)
        {
            _host = host;
            _port = port;
        }

        /// <summary>
        /// Try connecting to the host:port
        /// </summary>
        /// <returns></returns>
        public bool TryConnect()
        {
            // A port of zero makes every attempt fail, so Tick keeps calling this and never
            // connects.
            if (_port == 0)
                return false;

            try
            {

                // SetupTcpConnection
                client = new TcpClient();
                client.Connect( _host, _port);

                // Use existing obvject
                clientSocket = client.GetStream().Socket;
                clientSocket.NoDelay = true;  // Allow partial packets!

                isConnected = true;

                System.Console.WriteLine($"Connected successfullt to {_host}:{_port}");
                return true;
            }
            catch (Exception e)
            {
                System.Console.WriteLine("An error occurred during connection initialization: " + e.Message);
            }

            return false;
        }

        public void HangupConnection()
        {
            try
            {
                // DestroyTcpConnection

                clientSocket = null;
                // With clientSocket cleared, a send/receive pass returns false until TryConnect
                // sets it again; sendData is kept, so queued text goes out after reconnecting.
                client?.Close();
                client?.Dispose();
                client = null;
                isConnected = false;
                System.Console.WriteLine("Disconnected!");
            }
            catch (Exception e)
            {
                System.Console.WriteLine("An error occurred during connection hangup: " + e.Message);
            }
        }

        public void SendData(String text)
        {
            // Text passed while disconnected is dropped, whereas the char overload below buffers
            // in any state.
            if (isConnected)
                this.sendData += text;
        }

        public void SendData(Char c)
        {
            this.sendData += c;
        }

        /// <summary>
        /// Each call can block inside TryConnect while the host is unreachable, since a connect is
        /// tried on every tick until one succeeds.
        /// </summary>
        public void Tick()
        {
            if (!isConnected)
                TryConnect();

            if (isConnected)
            {
                if (!ExecuteTcpTrySendReceive())
                {
                    HangupConnection();
                }
            }
        }

        /// <summary>
        /// Main execution loop for the terminal
        /// </summary>
        private bool ExecuteTcpTrySendReceive()
        {
            if (clientSocket == null)
                return false;
            if (clientSocket.Connected == false)
                return false;
            const int BUF_SIZE = 1024;
            
            byte[] buf = new byte[BUF_SIZE];  // Creates a byte buffer to read incoming data into

            try
            {
                if (clientSocket.Poll(10, SelectMode.SelectError)) // COntrols how Telnet timing works
                    return false;;

                if (clientSocket.Poll(10, SelectMode.SelectRead)) // COntrols how Telnet timing works
                {
                    // Reads
                    int remaining = clientSocket.Available;

                    // Readable with nothing available means the peer closed; returning false makes
                    // Tick hang up.
                    if (remaining == 0)
                        return false;

                    if (remaining > 0)
                    {
                        // At most 1024 bytes are taken per pass; the rest stay in the socket for
                        // the next tick.
                        if (remaining > BUF_SIZE)
                            remaining = BUF_SIZE;

                        int success = clientSocket.Receive(buf, 0, remaining, 0);
                        for (int i = 0; i < success; i++)
                        {
                            // Each byte is cast straight to a char with no decoding, so 0x41
                            // raises 'A' and bytes above 0x7F become the same code point.
                            Char charbuf = (char)buf[i];
                            CharReceived?.Invoke(charbuf);
                        }
                    }
                }

                if (sendData.Length > 0)
                {
                    // Encoding.ASCII turns any character above 0x7F into '?', keeping one byte per
                    // buffered character.
                    byte[] outData = System.Text.Encoding.ASCII.GetBytes(sendData);
                    int remaining = clientSocket.Send(outData);
                    if (remaining < 0)
                        return false;
                    // Send returns the bytes written, equal to the characters consumed; with 5
                    // buffered and 3 sent, the last 2 wait for the next pass.
                    this.sendData = this.sendData.Substring(remaining);
                }

                return true;
            }
            catch (SocketException eex)
            {
                // WouldBlock falls through to the final return false, while other socket errors
                // are logged and the connection is kept.
                if (eex.SocketErrorCode != SocketError.WouldBlock)
                {
                    System.Console.WriteLine("SocketException in tryReceive " + eex.ToString());
                    return true;
                }
            }
            catch (Exception ex)
            {
                    System.Console.WriteLine("Exception in tryReceive " + ex.ToString());
                    return false;
            }
            return false;
        }
    }
}
