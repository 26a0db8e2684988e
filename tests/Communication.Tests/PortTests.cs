using System.IO.Ports;
using System.Net;
using Communication.Ports;
using DeviceStandIns;
using Xunit;

namespace Communication.Tests
{
    public class PortTests
    {
        [Fact]
        public void ComPortSettingChecks()
        {
            var port = new ComPort();
            // A rejected speed throws and leaves the previous value, the default 9600, in place;
            // 115200 is accepted.
            var speed = Assert.Throws<ComPortException>(() => port.Speed = 1000);
            Assert.Equal((int)ComPort.Exceptions.WRONG_SPEED_EX, speed.PortData.Code);
            Assert.Equal("Not supported baud rate: ", speed.Message);
            Assert.Equal(9600, port.Speed);
            port.Speed = 115200;
            Assert.Equal(115200, port.Speed);

            var name = Assert.Throws<ComPortException>(() => port.PortName = "");
            Assert.Equal((int)ComPort.Exceptions.WRONG_PORT_NUMBER_EX, name.PortData.Code);
            // Both the invalid name and the invalid number throw, and the port keeps its name,
            // COM1.
            var number = Assert.Throws<ComPortException>(() => port.PortNumber = 0);
            Assert.Equal(ComPortResult.STATUS_WRONG_PORT_NUMBER, number.PortData.Code);
            Assert.Equal("COM1", port.ToString());

            // A zero read timeout is refused and the value 120 stays.
            Assert.Throws<PortException>(() => port.ReadTimeout = 0);
            Assert.Equal(120, port.ReadTimeout);

            using (var pty = new PtyPair())
            {
                port.PortName = pty.Near;
                port.StopBits = StopBits.One;
                Assert.Equal(0, port.Open().Code);
                // A second Open on an opened port also succeeds, because the port counts its
                // opens.
                Assert.Equal(0, port.Open().Code);
                // While the port is open, its serial settings cannot change.
                var busy = Assert.Throws<ComPortException>(() => port.Speed = 9600);
                Assert.Equal(IPortResult.STATUS_ALREADY_OPENED, busy.PortData.Code);
                Assert.Throws<ComPortException>(() => port.StopBits = StopBits.Two);
                // It takes one Close per Open: after the first Close the port is still open, and
                // after the second it is closed.
                port.Close();
                Assert.True(port.IsOpened());
                port.Close();
                Assert.False(port.IsOpened());
            }
        }

        [Fact]
        public void ComPortSendsReceivesUntilFullOrTimeoutAndClears()
        {
            using (var pty = new PtyPair())
            {
                var device = new ScoreboardStandIn();
                var port = new ComPort { PortName = pty.Near };
                using (StandInHost.Serial(device, pty.Far))
                {
                    Assert.Equal(0, port.Open().Code);
                    Assert.Equal(0, port.Send(new byte[] { 1, 2, 3 }).Code);
                    Modules.Until(() => device.Received.Length >= 3);
                    Assert.Equal(new byte[] { 1, 2, 3 }, device.Received);

                    device.Send(new byte[] { 9, 8, 7, 6 });
                    Modules.Until(() => port.ReminderSize() >= 4);
                    Assert.Equal(4, port.ReminderSize());
                    byte[] buffer = new byte[3];
                    int read = 0;
                    // Four bytes are waiting, and a three-byte buffer takes the first three,
                    // leaving 6 pending.
                    Assert.Equal(0, port.Receive(buffer, ref read).Code);
                    Assert.Equal(3, read);
                    Assert.Equal(new byte[] { 9, 8, 7 }, buffer);

                    buffer = new byte[4];
                    // Only one byte remains for a four-byte buffer, so Receive returns
                    // READ_TIMEOUT_EX but still reports the one byte it read.
                    var partial = port.Receive(buffer, ref read);
                    Assert.Equal((int)ComPort.Exceptions.READ_TIMEOUT_EX, partial.Code);
                    Assert.Equal(1, read);
                    Assert.Equal(6, buffer[0]);

                    device.Send(new byte[] { 1, 1 });
                    Modules.Until(() => port.ReminderSize() >= 2);
                    // Clear drops the two bytes that are waiting.
                    Assert.Equal(0, port.Clear().Code);
                    Assert.Equal(0, port.ReminderSize());
                    port.Close();
                }
            }
        }

        [Fact]
        public void PortsRefuseWorkWhileNotOpened()
        {
            IPort[] ports = { new ComPort { PortName = "/dev/null-port" }, new TcpPort(), new UdpPort() };
            foreach (IPort port in ports)
            {
                int read = 0;
                Assert.Equal(IPortResult.STATUS_IS_NOT_OPENED, port.Send(new byte[1]).Code);
                Assert.Equal(IPortResult.STATUS_IS_NOT_OPENED, port.Receive(new byte[1], ref read).Code);
                Assert.Equal(IPortResult.STATUS_IS_NOT_OPENED, port.Clear().Code);
                // A payload that is not bytes is refused as wrong parameters even on a closed
                // port, so this check comes before the open-state check.
                Assert.Equal(IPortResult.STATUS_WRONG_REQUEST_PARAMETERS, port.Send("not bytes").Code);
            }
            Assert.Equal("Port is not opened: ", ports[1].Send(new byte[1]).ToString());
            var open = ports[0].Open();
            // This device path cannot be opened, so Open reports STATUS_CANNOT_OPEN with a
            // matching message prefix.
            Assert.Equal(IPortResult.STATUS_CANNOT_OPEN, open.Code);
            Assert.StartsWith("Cannot open port: ", open.ToString());
        }

        [Fact]
        public void TcpPortConnectsSendsReceivesAndClears()
        {
            var device = new ScoreboardStandIn();
            TcpPort dropped;
            using (var host = StandInHost.Tcp(device))
            {
                // dropped stays open after the host is disposed, to show how a link closed from
                // the far end is released.
                dropped = new TcpPort { IpAddress = IPAddress.Loopback, IpPort = host.Port };
                Assert.Equal(0, dropped.Open().Code);
                var port = new TcpPort { IpAddress = IPAddress.Loopback, IpPort = host.Port };
                Assert.Equal(host.Endpoint, port.ToString());
                Assert.Equal(0, port.Open().Code);
                Assert.Equal(0, port.Send(new byte[] { 5, 6 }).Code);
                Modules.Until(() => device.Received.Length >= 2);
                Assert.Equal(new byte[] { 5, 6 }, device.Received);

                device.Send(new byte[] { 1, 2, 3, 4, 5 });
                Modules.Until(() => port.ReminderSize() >= 5);
                Assert.Equal(5, port.ReminderSize());
                byte[] buffer = new byte[2];
                int read = 0;
                Assert.Equal(0, port.Receive(buffer, ref read).Code);
                Assert.Equal(new byte[] { 1, 2 }, buffer);
                // Clear drops the three bytes left after the two-byte read, and the next Receive
                // then times out with nothing read.
                Assert.Equal(0, port.Clear().Code);
                Assert.Equal(0, port.ReminderSize());
                var timeout = port.Receive(buffer, ref read);
                Assert.Equal(IPortResult.STATUS_RECEIVE_TIMEOUT, timeout.Code);
                Assert.Equal(0, read);
                Assert.Equal(0, port.Close().Code);
                Assert.False(port.IsOpened());
            }
            // A link the far end dropped is still released by its last holder.
            Modules.Until(() => dropped.Send(new byte[1]).Code != 0);
            Assert.Equal(0, dropped.Close().Code);
            Assert.Equal(0, dropped.OpenedPortsCount);
            var refused = new TcpPort { IpAddress = IPAddress.Loopback, IpPort = 1 };
            // The connection to port 1 is refused, so Open fails and the port stays closed.
            Assert.Equal(IPortResult.STATUS_CANNOT_OPEN, refused.Open().Code);
            Assert.False(refused.IsOpened());
        }

        [Fact]
        public void UdpPortHandsOutOneDatagramPerReceive()
        {
            var device = new ScoreboardStandIn();
            using (var host = StandInHost.Udp(device))
            {
                var port = new UdpPort { IpAddress = IPAddress.Loopback, IpPort = (ushort)host.Port };
                Assert.Equal(0, port.Open().Code);
                Assert.Equal(0, port.Send(new byte[] { 7, 7, 7 }).Code);
                Modules.Until(() => device.Received.Length >= 3);
                Assert.Equal(new byte[] { 7, 7, 7 }, device.Received);

                device.Send(new byte[] { 1, 2, 3, 4, 5 });
                device.Send(new byte[] { 6 });
                Modules.Until(() => port.ReminderSize() > 0);
                byte[] buffer = new byte[8];
                int read = 0;
                // With two datagrams queued, each Receive returns exactly one of them, 5 bytes and
                // then 1, even though the buffer has room for both.
                Assert.Equal(0, port.Receive(buffer, ref read).Code);
                Assert.Equal(5, read);
                Assert.Equal(0, port.Receive(buffer, ref read).Code);
                Assert.Equal(1, read);
                Assert.Equal(6, buffer[0]);

                // A datagram longer than the buffer comes out over two calls.
                device.Send(new byte[] { 10, 11, 12 });
                buffer = new byte[2];
                // The two-byte buffer takes 10 and 11, and 12 stays for the next call.
                Assert.Equal(0, port.Receive(buffer, ref read).Code);
                Assert.Equal(new byte[] { 10, 11 }, buffer);
                Assert.Equal(0, port.Receive(buffer, ref read).Code);
                Assert.Equal(1, read);
                Assert.Equal(12, buffer[0]);

                // Clear takes every queued datagram, not the first alone.
                device.Send(new byte[] { 0xC1, 0xC2, 0xC3 });
                device.Send(new byte[] { 0xD1, 0xD2, 0xD3, 0xD4 });
                Modules.Until(() => port.ReminderSize() > 0);
                // Both queued datagrams go, so nothing is left and the next Receive times out.
                Assert.Equal(0, port.Clear().Code);
                Assert.Equal(0, port.ReminderSize());
                Assert.Equal(IPortResult.STATUS_RECEIVE_TIMEOUT, port.Receive(buffer, ref read).Code);
                Assert.Equal(0, port.Close().Code);
            }
        }
    }
}
