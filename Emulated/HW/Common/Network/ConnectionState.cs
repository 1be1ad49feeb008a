/*
 * Holds one telnet-style client connection for the network server. Outgoing text is queued in
 * sendData and reaches the socket only when ExecuteTcpSend runs. Incoming bytes are read by
 * ExecuteTcpTryReceive, stripped of leading telnet negotiations, decoded and added to receivedText
 * for the server to collect. Negotiation replies are written to the socket at once and bypass the
 * text queue. Both Execute methods return false when the connection should be dropped, and both
 * directions use ASCII when the server chose ASCII and UTF-8 otherwise.
 */
using Emulated.Lib;
using System;
using System.Net.Sockets;

namespace Emulated.HW.Common.Network
{
    public class ConnectionState : IDisposable
    {
        /// <summary>
        /// Slot number assigned by the server, which is also the key in its connection table.
        /// </summary>
        public int ID;
        /// <summary>
        /// Device this connection is bound to; it stays 0 unless the server's connect handler
        /// supplies another value.
        /// </summary>
        public int DeviceIDReference;

        public Socket clientSocket;
        /// <summary>
        /// Text decoded since the server last collected it; null or empty means there is nothing
        /// new.
        /// </summary>
        public string receivedText;

        bool disposedValue;
        private NetworkServer.TextEncoding textEncoding;

        /// <summary>
        /// Outgoing text that the socket has not yet accepted; it is encoded only at send time.
        /// </summary>
        public string sendData = "";

        public ConnectionState(int id, NetworkServer.TextEncoding useEncoding)
        {
            this.ID = id;
            this.textEncoding = useEncoding;
            this.ConnectedTime = DateTime.Now;
        }

        internal void SendDataLine(string text)
        {
            SendData(text + "\r\n");
        }

        public bool SendData(string text)
        {
            sendData += text;
            return true;
        }

        public bool SendData(byte btext)
        {
            // The byte is queued as the char with the same code and goes through the connection's
            // encoding when it is sent.
            sendData += (char)btext;
            return true;
        }

        public bool SendIAC(TelnetOptionCode optionCode)
        {
            // Queues only the single code byte, not a three-byte sequence; sendIAC is the path
            // that writes full negotiations.
            byte val = (byte)optionCode;
            sendData += ((char)val);
            return true;
        }

        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes every Dispose call after the first do nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (clientSocket != null)
                    {
                        try
                        {
                            clientSocket.Disconnect(false);
                            clientSocket.Close();
                        }
                        catch (Exception e)
                        {
                            Logger.Dbg("Unexpected in ConnectionState.Dispose: " + e.Message, Logger.LogLevel.Error);
                        }
                        // Dispose and clearing the field run even when Disconnect or Close threw,
                        // and the null makes later send and receive calls report failure.
                        clientSocket.Dispose();
                        clientSocket = null;
                    }
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        internal bool ExecuteTcpSend()
        {
            try
            {
                if (clientSocket == null)
                {
                    return false;
                }
                // An empty queue counts as success, so an idle connection is kept.
                if (string.IsNullOrEmpty(sendData))
                {
                    return true;
                }
                if (!clientSocket.Connected)
                {
                    return false;
                }
                byte[] array;
                // The whole queue is encoded on each call; in UTF-8 a non-ASCII char becomes
                // several bytes, so sentBytes counts bytes, not chars.
                switch (textEncoding)
                {
                    case NetworkServer.TextEncoding.ASCII:
                        array = System.Text.Encoding.ASCII.GetBytes(sendData);
                        break;
                    case NetworkServer.TextEncoding.UTF:
                        array = System.Text.Encoding.UTF8.GetBytes(sendData);
                        break;
                    default:
                        array = System.Text.Encoding.UTF8.GetBytes(sendData);
                        break;
                }
                int num = clientSocket.Send(array);
                sentBytes += num;
                // Send can accept fewer bytes than requested, and the rest is kept for the next
                // tick. The unsent bytes are decoded back to text with the same encoding.
                sendData = num >= array.Length ? "" : (textEncoding == NetworkServer.TextEncoding.ASCII ? System.Text.Encoding.ASCII : System.Text.Encoding.UTF8).GetString(array, num, array.Length - num);
                return true;
            }
            catch (SocketException)
            {
                // A socket error leaves sendData as it is and asks the server to drop the
                // connection.
                return false;
            }
            catch (Exception)
            {
                // Any other error discards the queued text before reporting failure.
                sendData = null;
                return false;
            }
        }

        /// <summary>
        /// Set when the object is created; the server uses it to log how long a client stayed
        /// connected.
        /// </summary>
        public DateTime ConnectedTime { get; internal set; }
        public long sentBytes { get; internal set; }
        public long receivedBytes { get; internal set; }
        public string DeviceInfo { get; internal set; }

        internal bool ExecuteTcpTryReceive()
        {
            if (clientSocket == null)
            {
                return false;
            }
            if (!clientSocket.Connected)
            {
                return false;
            }
            // At most 1024 bytes are taken per call, and the rest stays in the socket for later
            // ticks.
            byte[] receiveBuf = new byte[1024];
            try
            {
                // The 10-microsecond polls keep this call from blocking the caller's loop.
                if (clientSocket.Poll(10, SelectMode.SelectError))
                {
                    return false;
                }
                if (clientSocket.Poll(10, SelectMode.SelectRead))
                {
                    // A socket that polls readable with nothing available means the peer closed
                    // the connection, so false is returned.
                    int num = clientSocket.Available;
                    if (num == 0)
                    {
                        return false;
                    }
                    if (num > 0)
                    {
                        if (num > receiveBuf.Length)
                        {
                            num = receiveBuf.Length;
                        }
                        int recvBytes = clientSocket.Receive(receiveBuf, 0, num, SocketFlags.None);
                        receivedBytes += recvBytes;
                        if (recvBytes == 0)
                        {
                            return false;
                        }
                        // Negotiations are stripped only when the chunk starts with IAC (255) and
                        // holds at least one full three-byte sequence.
                        if (recvBytes >= 3 && receiveBuf[0] == 255)
                        {
                            recvBytes = processIAC(receiveBuf, recvBytes);
                        }
                        if (recvBytes > 0)
                        {
                            string text = "";
                            switch (textEncoding)
                            {
                                case NetworkServer.TextEncoding.ASCII:
                                    text = System.Text.Encoding.ASCII.GetString(receiveBuf, 0, recvBytes);
                                    break;
                                case NetworkServer.TextEncoding.UTF:
                                    text = System.Text.Encoding.UTF8.GetString(receiveBuf, 0, recvBytes);
                                    break;
                                default:
                                    text = System.Text.Encoding.UTF8.GetString(receiveBuf, 0, recvBytes);
                                    break;
                            }
                            // NUL chars are removed, and text that becomes empty adds nothing to
                            // receivedText.
                            text = text.Replace("\0", "");
                            if (!string.IsNullOrEmpty(text))
                            {
                                if (receivedText == null)
                                {
                                    receivedText = text;
                                }
                                else
                                {
                                    receivedText += text;
                                }
                            }
                            return true;
                        }
                    }
                }
                // Having nothing to read yet counts as a live connection.
                return true;
            }
            catch (SocketException ex2)
            {
                // A socket error other than WouldBlock is logged, and the connection is kept
                // alive.
                if (ex2.SocketErrorCode != SocketError.WouldBlock)
                {
                    Logger.Dbg("SocketException in tryReceive " + ex2.ToString(), Logger.LogLevel.Error);
                    return true;
                }
            }
            catch (Exception ex3)
            {
                Logger.Dbg("Exception in tryReceive " + ex3.ToString(), Logger.LogLevel.Error);
                return false;
            }
            return false;
        }
        /// <summary>
        /// True when the buffer starts with IAC followed by WILL, WONT, DO or DONT; the option byte
        /// is not checked.
        /// </summary>
        private bool HaveIac(byte[] buf)
        {
            if (buf == null)
            {
                return false;
            }
            if (buf.Length < 3)
            {
                return false;
            }
            if (buf[0] == 255)
            {
                TelnetOptionCode tcommand = (TelnetOptionCode)buf[1];
                byte topt = buf[2];
                switch (tcommand)
                {
                    case TelnetOptionCode.WILL:
                    case TelnetOptionCode.WONT:
                    case TelnetOptionCode.DO:
                    case TelnetOptionCode.DONT:
                        return true;
                }
                return false;
            }
            return false;
        }
        /// <summary>
        /// Removes negotiation sequences from the front of the buffer one at a time, answers each,
        /// and returns the byte count left. For example, seven bytes that start with two sequences
        /// leave one byte at index 0 and a return of 1. WILL ECHO is accepted with DO and any other
        /// WILL is refused with DONT. DO ECHO, SGA or LINEMODE gets no reply, and any other DO is
        /// answered with WONT. WONT and DONT get no reply.
        /// </summary>
        private int processIAC(byte[] receiveBuf, int receivedLen)
        {
            while (HaveIac(receiveBuf))
            {
                TelnetOptionCode telnetOptionCode = (TelnetOptionCode)receiveBuf[1];
                TelnetOptionCode tOption = (TelnetOptionCode)receiveBuf[2];
                // Shifts the whole buffer left by three, so the next sequence or the text starts
                // at index 0.
                Array.Copy(receiveBuf, 3, receiveBuf, 0, receiveBuf.Length - 3);
                receivedLen -= 3;
                if (telnetOptionCode == TelnetOptionCode.WILL)
                {
                    switch (tOption)
                    {
                        case TelnetOptionCode.ECHO:
                            Send_IAC_DO(tOption);
                            break;
                        default:
                            Send_IAC_DONT(tOption);
                            break;
                    }
                }
                else
                {
                    if (telnetOptionCode != TelnetOptionCode.DO)
                    {
                        continue;
                    }
                    switch (tOption)
                    {
                        default:
                            Send_IAC_WONT(tOption);
                            break;
                        case TelnetOptionCode.ECHO:
                        case TelnetOptionCode.SGA:
                        case TelnetOptionCode.LINEMODE:
                            break;
                    }
                }
            }
            return receivedLen;
        }

        /// <summary>
        /// Sends whatever is queued right away instead of waiting for the next server tick.
        /// </summary>
        internal void Flush()
        {
            ExecuteTcpSend();
        }

        internal void AttachSocket(Socket handler)
        {
            clientSocket = handler;
            // NoDelay turns off Nagle buffering, so single chars and three-byte negotiations leave
            // without delay.
            clientSocket.NoDelay = true;
        }

        internal void InitIACDefault()
        {
            // client will use server's
            Send_IAC_WILL(TelnetOptionCode.SGA);
            // client sends server's
            Send_IAC_WILL(TelnetOptionCode.ECHO);
            // doesn't do my linemode
            Send_IAC_WONT(TelnetOptionCode.LINEMODE);
        }
        /// <summary>
        /// Writes the three-byte sequence straight to the socket, so it can reach the client before
        /// text still waiting in sendData.
        /// </summary>
        private void sendIAC(TelnetOptionCode option1, TelnetOptionCode option2)
        {
            byte[] buffer = new byte[3] { 255, (byte)option1, (byte)option2 };
            clientSocket.Send(buffer);
        }


        internal void Send_IAC_WILL(TelnetOptionCode option)
        {
            sendIAC(TelnetOptionCode.WILL, option);
        }
        internal void Send_IAC_WONT(TelnetOptionCode option)
        {
            sendIAC(TelnetOptionCode.WONT, option);
        }
        internal void Send_IAC_DO(TelnetOptionCode option)
        {
            sendIAC(TelnetOptionCode.DO, option);
        }
        internal void Send_IAC_DONT(TelnetOptionCode option)
        {
            sendIAC(TelnetOptionCode.DONT, option);
        }
    }
}
