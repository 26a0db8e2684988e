/*
 * Connects a TcpClient, giving up when the connection is not made within the timeout.
 * The connect runs on a thread of its own, so a busy thread pool cannot delay it past the timeout.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Communication.Ports
{
    public static class TimeOutSocket
    {
        public static void Connect(TcpClient client, IPAddress address, int port, int timeout_ms)
        {
            Exception error = null;
            var connecting = new Thread(() =>
            {
                try { client.Connect(address, port); }
                catch (Exception e) { error = e; }
            }) { IsBackground = true };
            connecting.Start();
            if (!connecting.Join(timeout_ms))
            {
                client.Close();
                throw new TimeoutException(string.Format("Connection to {0}:{1} timed out", address, port));
            }
            if (error != null)
                throw error;
        }
    }
}
