/*
 * Stand-in plumbing, not a device: carries bytes between a device stand-in and a TCP client, a UDP
 * peer or the far end of a pty pair. A stand-in takes the bytes received so far and says how many
 * of them made up a whole request; what it answers goes back to the same peer. Everything binds to
 * 127.0.0.1 only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DeviceStandIns
{
    public abstract class DeviceStandIn
    {
        private Action<byte[]> m_output;

        /// <summary>
        /// Takes the bytes received so far and returns how many of them it used; 0 waits for more.
        /// </summary>
        protected internal abstract int Consume(byte[] buffer, int count);

        /// <summary>
        /// Sends bytes to the peer of the last request, or of the connection.
        /// </summary>
        public void Send(byte[] data)
        {
            var output = m_output;
            if (output != null) output(data);
        }

        internal void Attach(Action<byte[]> output)
        {
            m_output = output;
        }

        /// <summary>
        /// Modbus RTU CRC, low byte first on the line.
        /// </summary>
        public static ushort Crc16(byte[] data, int count)
        {
            uint crc = 0xFFFF;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int j = 0; j < 8; j++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return (ushort)crc;
        }

        public static byte[] WithCrc(params byte[] body)
        {
            byte[] frame = new byte[body.Length + 2];
            body.CopyTo(frame, 0);
            ushort crc = Crc16(body, body.Length);
            frame[body.Length] = (byte)crc;
            frame[body.Length + 1] = (byte)(crc >> 8);
            return frame;
        }

        /// <summary>
        /// Length of the frame at the start of the buffer, or 0 while it is incomplete: known is
        /// the length its header gives (0 when it gives none), else the shortest whose CRC checks.
        /// </summary>
        public static int RtuFrameLength(byte[] buffer, int count, int known = 0)
        {
            if (known > 0) return count >= known ? known : 0;
            for (int n = 4; n <= count; n++)
                if (CrcMatches(buffer, n)) return n;
            return 0;
        }

        /// <summary>
        /// A 24-bit value (IDs, signatures) high byte first.
        /// </summary>
        public static byte[] Bytes24(uint value)
        {
            return new byte[] { (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        public static bool CrcMatches(byte[] frame, int length)
        {
            ushort crc = Crc16(frame, length - 2);
            return frame[length - 2] == (byte)crc && frame[length - 1] == (byte)(crc >> 8);
        }
    }

    public sealed class StandInHost : IDisposable
    {
        private readonly DeviceStandIn m_device;
        private readonly List<IDisposable> m_resources = new List<IDisposable>();
        private volatile bool m_stopped;

        public int Port { get; private set; }
        public string Endpoint { get { return "127.0.0.1:" + Port; } }

        private StandInHost(DeviceStandIn device)
        {
            m_device = device;
        }

        /// <summary>
        /// Serves the stand-in to TCP clients on 127.0.0.1; port 0 takes a free one.
        /// </summary>
        public static StandInHost Tcp(DeviceStandIn device, int port = 0)
        {
            var host = new StandInHost(device);
            TcpListener listener;
            while (true)
            {
                listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                host.Port = ((IPEndPoint)listener.LocalEndpoint).Port;
                if (port != 0 || FirstUse(host.Port)) break;
                listener.Stop();
            }
            host.m_resources.Add(new Releaser(listener.Stop));
            host.StartThread(() =>
            {
                while (!host.m_stopped)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); }
                    catch (SocketException) { return; }
                    catch (ObjectDisposedException) { return; }
                    lock (host.m_resources) host.m_resources.Add(client);
                    NetworkStream stream = client.GetStream();
                    device.Attach(data => { try { stream.Write(data, 0, data.Length); } catch (Exception) { } });
                    host.StartThread(() => host.Pump(stream.Read));
                }
            });
            return host;
        }

        /// <summary>
        /// Serves the stand-in to UDP peers on 127.0.0.1, one request per datagram.
        /// </summary>
        public static StandInHost Udp(DeviceStandIn device, int port = 0)
        {
            var host = new StandInHost(device);
            UdpClient socket;
            while (true)
            {
                socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
                host.Port = ((IPEndPoint)socket.Client.LocalEndPoint).Port;
                if (port != 0 || FirstUse(host.Port)) break;
                socket.Dispose();
            }
            host.m_resources.Add(socket);
            host.StartThread(() =>
            {
                while (!host.m_stopped)
                {
                    IPEndPoint peer = new IPEndPoint(IPAddress.Any, 0);
                    byte[] datagram;
                    try { datagram = socket.Receive(ref peer); }
                    catch (Exception) { return; }
                    IPEndPoint reply_to = peer;
                    device.Attach(data => { try { socket.Send(data, data.Length, reply_to); } catch (Exception) { } });
                    lock (device) device.Consume(datagram, datagram.Length);
                }
            });
            return host;
        }

        /// <summary>
        /// Serves the stand-in on a serial line: the far end of a pty pair, by its path.
        /// </summary>
        public static StandInHost Serial(DeviceStandIn device, string path)
        {
            var host = new StandInHost(device);
            var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            host.m_resources.Add(stream);
            device.Attach(data => { try { stream.Write(data, 0, data.Length); stream.Flush(); } catch (Exception) { } });
            host.StartThread(() => host.Pump(stream.Read));
            return host;
        }

        // Collects bytes from a stream and hands them to the stand-in; bytes left unused for more
        // than 200 ms are dropped when the next ones come, as a line goes quiet between frames.
        private void Pump(Func<byte[], int, int, int> read)
        {
            byte[] buffer = new byte[4096];
            int count = 0;
            DateTime last = DateTime.UtcNow;
            while (!m_stopped)
            {
                int n;
                try { n = read(buffer, count, buffer.Length - count); }
                catch (Exception) { return; }
                if (n <= 0) return;
                DateTime now = DateTime.UtcNow;
                if (count > 0 && (now - last).TotalMilliseconds > 200)
                {
                    Array.Copy(buffer, count, buffer, 0, n);
                    count = 0;
                }
                last = now;
                count += n;
                int used;
                do
                {
                    lock (m_device) used = m_device.Consume(buffer, count);
                    if (used > 0)
                    {
                        Array.Copy(buffer, used, buffer, 0, count - used);
                        count -= used;
                    }
                } while (used > 0 && count > 0);
                if (count == buffer.Length) count = 0;
            }
        }

        // A free port is taken only once in a process, so an endpoint names one stand-in: the
        // library keeps its modules by port name for the life of the process.
        private static readonly HashSet<int> s_taken_ports = new HashSet<int>();

        private static bool FirstUse(int port)
        {
            lock (s_taken_ports) return s_taken_ports.Add(port);
        }

        private void StartThread(Action action)
        {
            var thread = new Thread(() => action()) { IsBackground = true };
            thread.Start();
        }

        public void Dispose()
        {
            m_stopped = true;
            lock (m_resources)
            {
                foreach (IDisposable resource in m_resources)
                {
                    try { resource.Dispose(); } catch (Exception) { }
                }
            }
        }

        private sealed class Releaser : IDisposable
        {
            private readonly Action m_release;
            public Releaser(Action release) { m_release = release; }
            public void Dispose() { m_release(); }
        }
    }
}
