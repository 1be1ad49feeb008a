/*
 * Publishes UTF-8 strings to NATS over one lazily opened connection, which is dropped after a
 * failed publish so the next Send opens a new one.
 */
using System;
using System.Text;

namespace Emulated.Lib
{
    internal class NatsClient
    {
        private NATS.Client.IConnection connection;

        /// <summary>
        /// Returns true at once if already connected; a failed connect is caught and reported as
        /// false, leaving connection null.
        /// </summary>
        public bool ConnecNats()
        {
            if (connection != null)
            {
                return true;
            }

            
            NATS.Client.ConnectionFactory cf = new NATS.Client.ConnectionFactory();
            try
            {
                connection = cf.CreateConnection(false);
            }
            catch (Exception ex)
            {
                return false;
            }

            return true;

        }
        public void Disconnect()
        {
            if (connection != null) {
                connection.Close();
                connection.Dispose();
                connection = null;
            }
        }
        /// <summary>
        /// With autoConnect false and no connection, nothing is sent and the result is false.
        /// </summary>
        public bool Send(string subject, string message, bool autoConnect = true)
        {
            if (connection == null & autoConnect)
            {
                ConnecNats();
            }

            try
            {
                if (connection != null)
                {
                    var bytes = System.Text.Encoding.UTF8.GetBytes(message);
                    connection.Publish(subject, bytes);
                    return true;
                }
            }catch (Exception ex)
            {
                Disconnect();
            }

            return false;
        }

    }
}
