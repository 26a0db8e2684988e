/*
 * Connects a TcpClient, giving up when the connection is not made within the timeout.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Communication.Ports
{
    public static class TimeOutSocket
    {
        public static void Connect(TcpClient client, IPAddress address, int port, int timeout_ms)
        {
            if (!client.ConnectAsync(address, port).Wait(timeout_ms))
            {
                client.Close();
                throw new TimeoutException(string.Format("Connection to {0}:{1} timed out", address, port));
            }
        }
    }
}
