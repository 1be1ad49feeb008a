using System;
using System.Net;
using System.Net.Sockets;

namespace Emulated.HW.Common.Telnet
{
    public class TelnetServer
    { 
        /// <summary>
        /// Blocks forever and serves one client at a time.
        /// </summary>
        public void StartListen(int portNo = 13000)
        {
            TcpListener server = null;

            // Buffer for reading data
            Byte[] bytes = new Byte[256];
            String data = null;

            try
            {
                // Setting for simh connection
                Int32 port = portNo;
                // Listens on loopback only.
                server = new TcpListener(IPAddress.Parse("127.0.0.1"), port);

                // Begin listening
                server.Start();

                // This is the main loop for recieving data
                while (true)
                {
                    // Show infomation message
                    Console.Write("Waiting for a connection... ");

                    // Wait for client to connect
                    TcpClient client = server.AcceptTcpClient();
                    Console.WriteLine("Connected!");

                    // Buffer for data is cleared
                    data = null;

                    // Allow simh client to send and read data
                    NetworkStream stream = client.GetStream();

                    int i;

                    try
                    {
                        // A Read of 0 means the client closed the connection. The loop then moves on
                        // to accept the next one.
                        while ((i = stream.Read(bytes, 0, bytes.Length)) != 0)
                        {
                            // Translate custom encoding to comprehensible ASCII
                            data = System.Text.Encoding.ASCII.GetString(bytes, 0, i);
                            // Show transmitting data on the console
                            Console.WriteLine("Received: {0}", data);

                            // Replace all incoming bytes to uppercase
                            data = data.ToUpper();

                            // Translate ASCII to encoded bytes
                            byte[] msg = System.Text.Encoding.ASCII.GetBytes(data);

                            // Send to client
                            stream.Write(msg, 0, msg.Length);
                            // Print out response bytes to the console
                            Console.WriteLine("Sent: {0}", data);
                        }
                    }
                    catch (System.IO.IOException e)
                    {
                        Console.WriteLine("IOException: {0}", e);
                    }
                    finally
                    {
                        // Remove client
                        client.Close();
                    }
                }
            }
            catch (SocketException e)
            {
                Console.WriteLine("SocketException: {0}", e);
            }
            finally
            {
                // Stop listening for new clients.
                server?.Stop();
            }

            // Reached only after a SocketException ends the loop.
            Console.WriteLine("\nHit enter to continue...");
            Console.Read();
        }
    }
}
