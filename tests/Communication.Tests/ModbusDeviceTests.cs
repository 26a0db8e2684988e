using System;
using System.Collections.Generic;
using System.Threading;
using Communication.Devices;
using Communication.Ports;
using Communication.Protocols;
using Communication.Protocols.Modbus;
using Communication.Protocols.Modbus.Commands;
using CommunicationModule;
using DeviceStandIns;
using Xunit;

namespace Communication.Tests
{
    public class ModbusDeviceTests
    {
        // Serves the stand-in on the transport the module type needs and joins a device to it.
        private static IDisposable Serve(ModbusSlave slave, ModuleType type, out ModbusDevice device)
        {
            // pty stays null for the network transports, and Disposables skips nulls, so the
            // single return statement covers all three cases.
            PtyPair pty = null;
            StandInHost host;
            string name;
            switch (type)
            {
                case ModuleType.ModbusRTU_Serial:
                    pty = new PtyPair();
                    host = StandInHost.Serial(slave, pty.Far);
                    name = pty.Near;
                    break;
                // Both UDP module types share the UDP host; how their frames look depends only on
                // the framing the slave was built with.
                case ModuleType.ModbusRTU_UDP:
                case ModuleType.ModbusUDP:
                    host = StandInHost.Udp(slave);
                    name = host.Endpoint;
                    break;
                // Every other module type, here ModbusRTU_TCP and ModbusTCP, is served over TCP.
                default:
                    host = StandInHost.Tcp(slave);
                    name = host.Endpoint;
                    break;
            }
            device = Modules.Join(new ModbusDevice { Addr = new Device.Address(slave.Address) }, name, type);
            // The host comes first in the array, so it is disposed before the pseudo-terminal it
            // serves.
            return new Disposables(host, pty);
        }

        [Theory]
        [InlineData(ModuleType.ModbusRTU_Serial, ModbusFraming.Rtu)]
        [InlineData(ModuleType.ModbusRTU_TCP, ModbusFraming.Rtu)]
        [InlineData(ModuleType.ModbusRTU_UDP, ModbusFraming.Rtu)]
        [InlineData(ModuleType.ModbusTCP, ModbusFraming.Tcp)]
        [InlineData(ModuleType.ModbusUDP, ModbusFraming.Tcp)]
        public void ReadsAndWritesWhatTheDeviceHolds(ModuleType type, ModbusFraming framing)
        {
            var slave = new ModbusSlave(7, framing);
            slave.InputRegisters[3] = 0x0102;
            slave.InputRegisters[4] = 0xFFEE;
            slave.Identification[ModbusDevice.ID_PRODUCT_NAME] = "Meter stand-in";
            ModbusDevice device;
            using (Serve(slave, type, out device))
            {
                // Three registers at 0x20..0x22 and one at 0x23 make the four-register block read
                // back below, so both write functions are checked against the same holding table.
                device.WriteMultipleRegisters(0x20, new ushort[] { 0x1234, 0xABCD, 7 });
                device.WriteRegister(0x23, 0x5555);
                Assert.Equal(new ushort[] { 0x1234, 0xABCD, 7, 0x5555 }, device.ReadHoldingRegisters(0x20, 4));
                Assert.Equal(new ushort[] { 0x0102, 0xFFEE }, device.ReadInputRegisters(3, 2));

                // Coils pack eight per byte, lowest bit first: coil 1 is bit 1 of byte 0 (0x02)
                // and coil 9 is bit 1 of byte 1 (0x02), so a ten-coil read returns two bytes.
                device.WriteCoil(1, true);
                device.WriteCoil(9, true);
                Assert.Equal(new byte[] { 0x02, 0x02 }, device.ReadCoils(0, 10));
                Assert.True(slave.Coils[9]);

                Assert.Equal("Meter stand-in", device.ReadDeviceIdentification(ModbusDevice.ID_PRODUCT_NAME));
            }
        }

        [Fact]
        public void RegisterReadsAreSplitByMaxRegistersToRead()
        {
            var slave = new ModbusSlave(1);
            for (int i = 0; i < 300; i++) slave.HoldingRegisters[i] = (ushort)(i * 3);
            ModbusDevice device;
            using (Serve(slave, ModuleType.ModbusRTU_TCP, out device))
            {
                // 250 registers at no more than 100 per request split into 100, 100 and 50, hence
                // three requests; register n holds n * 3, so entry i of the result is (i + 10) *
                // 3.
                device.MaxRegistersToRead = 100;
                ushort[] registers = device.ReadHoldingRegisters(10, 250);
                Assert.Equal(3, slave.RequestCount);
                for (int i = 0; i < 250; i++) Assert.Equal((ushort)((i + 10) * 3), registers[i]);
            }
        }

        [Fact]
        public void DeviceExceptionReplyBecomesModbusOperationException()
        {
            var slave = new ModbusSlave(1);
            ModbusDevice device;
            using (Serve(slave, ModuleType.ModbusRTU_Serial, out device))
            {
                var read = Assert.Throws<ModbusOperationException>(() => device.ReadHoldingRegisters(0x1FFF, 2));
                Assert.Equal(ModbusOperationResult.CODE_READ_HOLDING_REGISTER_EX, read.Code);
                Assert.Equal(ConnectionCodes.INVALID_ADDRESS, read.ProtocolException);
                Assert.Equal("Cannot read holding register(s)", read.CodeMessage);
                Assert.Equal("Device exception: illegal data address", read.ProtocolExceptionMessage);

                // A zero count is rejected as incorrect request data rather than as a device
                // exception.
                var zero = Assert.Throws<ModbusOperationException>(() => device.ReadInputRegisters(0, 0));
                Assert.Equal(ModbusOperationResult.CODE_INCORRECT_REQUEST_DATA_EX, zero.Code);
            }
        }

        [Theory]
        [InlineData(ModuleType.ModbusRTU_TCP)]
        [InlineData(ModuleType.ModbusTCP)]
        public void ExceptionReplyOverModbusTcp(ModuleType type)
        {
            // ModbusTCP speaks TCP framing, while ModbusRTU_TCP carries RTU frames over the same
            // TCP transport; both must report the device exception the same way.
            var slave = new ModbusSlave(1, type == ModuleType.ModbusTCP ? ModbusFraming.Tcp : ModbusFraming.Rtu);
            ModbusDevice device;
            using (Serve(slave, type, out device))
            {
                var e = Assert.Throws<ModbusOperationException>(() => device.ReadCoils(0x200, 8));
                Assert.Equal(ModbusOperationResult.CODE_READ_COILS_EX, e.Code);
                Assert.Equal(ConnectionCodes.INVALID_ADDRESS, e.ProtocolException);
            }
        }

        [Fact]
        public void BadCrcIsReported()
        {
            var slave = new ModbusSlave(1) { CorruptCrc = true };
            ModbusDevice device;
            using (Serve(slave, ModuleType.ModbusRTU_TCP, out device))
            {
                var e = Assert.Throws<ModbusOperationException>(() => device.ReadHoldingRegisters(0, 1));
                Assert.Equal(ConnectionCodes.INVALID_CRC, e.ProtocolException);
            }
        }

        [Theory]
        [InlineData(ModuleType.ModbusRTU_Serial)]
        [InlineData(ModuleType.ModbusTCP)]
        [InlineData(ModuleType.ModbusUDP)]
        public void NoAnswerIsRetriedThenTimesOut(ModuleType type)
        {
            var slave = new ModbusSlave(1, type == ModuleType.ModbusRTU_Serial ? ModbusFraming.Rtu : ModbusFraming.Tcp) { Silent = true };
            ModbusDevice device;
            using (Serve(slave, type, out device))
            {
                device.CommunicationSettings.Retries = 3;
                var e = Assert.Throws<ModbusOperationException>(() => device.ReadHoldingRegisters(0, 1));
                Assert.Equal(ConnectionCodes.TIMEOUT, e.ProtocolException);
                Assert.Equal(3, slave.RequestCount);
            }
        }

        [Fact]
        public void CommandOutsideTheSetIsRefusedBeforeSending()
        {
            var slave = new ModbusSlave(1);
            ModbusDevice device;
            using (Serve(slave, ModuleType.ModbusRTU_TCP, out device))
            {
                // No fast stream was begun, so the frame code is 0xFF, which the Modbus set does not hold.
                bool queued;
                var e = Assert.Throws<ModbusOperationException>(() => device.ReadFSFrame(out queued));
                Assert.Equal(ModbusOperationResult.CODE_READ_FS_EX, e.Code);
                Assert.Equal(ConnectionCodes.ILLEGAL_PARAMETERS, e.ProtocolException);
                Assert.Equal(0, slave.RequestCount);
            }
        }

        [Fact]
        public void PortThatCannotOpenAndModuleOutOfRange()
        {
            // The connection to loopback port 1 is expected to be refused, so opening the link
            // fails and the read reports PROTOCOL_CANNOT_OPEN_COMMUNICATION.
            var device = Modules.Join(new ModbusDevice(), "127.0.0.1:1", ModuleType.ModbusRTU_TCP);
            var e = Assert.Throws<ModbusOperationException>(() => device.ReadHoldingRegisters(0, 1));
            Assert.Equal(ProtocolResultBase.PROTOCOL_CANNOT_OPEN_COMMUNICATION, e.ProtocolException);
            Assert.Equal("Cannot open communication", e.ProtocolExceptionMessage);

            // int.MaxValue names no module, and a device keyed to that index fails with
            // CODE_WRONG_COMMUNICATION_MODULE_EX.
            Assert.Equal(ModuleResult.IndexOutOfRange, CommunicationModule.CommunicationModule.ExecuteOnInstance(int.MaxValue, (port, protocol) => { }));
            device.Communication = new KeyValuePair<int, CommunicationModule.CommunicationModule>(int.MaxValue, new CommunicationModule.CommunicationModule());
            e = Assert.Throws<ModbusOperationException>(() => device.WriteRegister(0, 1));
            Assert.Equal(ModbusOperationResult.CODE_WRONG_COMMUNICATION_MODULE_EX, e.Code);

            // -1 is the index of a device without a module.
            Assert.Equal(ModuleResult.IndexOutOfRange, CommunicationModule.CommunicationModule.ExecuteOnInstance(-1, (port, protocol) => { }));
            // Only the index in the key changes, to -1, and the device still fails with the
            // wrong-module code.
            device.Communication = new KeyValuePair<int, CommunicationModule.CommunicationModule>(-1, new CommunicationModule.CommunicationModule());
            e = Assert.Throws<ModbusOperationException>(() => device.ReadHoldingRegisters(0, 1));
            Assert.Equal(ModbusOperationResult.CODE_WRONG_COMMUNICATION_MODULE_EX, e.Code);
        }

        [Fact]
        public void ModulesWithOneNameSharePort()
        {
            var slave = new ModbusSlave(1);
            slave.HoldingRegisters[5] = 55;
            using (var host = StandInHost.Tcp(slave))
            {
                // Both calls name the same endpoint with different module types: each gets its own
                // index and protocol, yet the assertions below show that they hold one port
                // object.
                int first = CommunicationModule.CommunicationModule.ShareIfPossibleOrCreate(host.Endpoint, ModuleType.ModbusRTU_TCP);
                int second = CommunicationModule.CommunicationModule.ShareIfPossibleOrCreate(host.Endpoint, ModuleType.ModbusTCP);
                IPort a = null, b = null;
                IProtocol pa = null, pb = null;
                CommunicationModule.CommunicationModule.ExecuteOnInstance(first, (port, protocol) => { a = port; pa = protocol; });
                // The second module is reached through the instance Execute and the first through
                // the static call; Assert.Same then shows that both hand out the same port.
                new CommunicationModule.CommunicationModule().Execute(second, (port, protocol) => { b = port; pb = protocol; });
                Assert.NotEqual(first, second);
                Assert.Same(a, b);
                Assert.IsType<ModbusProtocol>(pa);
                Assert.IsType<ModbusTCPProtocol>(pb);
                // The shared port names itself by the endpoint, the same string that was used to
                // share it.
                Assert.Equal(host.Endpoint, a.ToString());

                var device = new ModbusDevice { Addr = new Device.Address(1) };
                // Pointing a device at the first index is enough to use the shared link, where
                // register 5 holds 55.
                device.Communication = new KeyValuePair<int, CommunicationModule.CommunicationModule>(first, new CommunicationModule.CommunicationModule());
                Assert.Equal(new ushort[] { 55 }, device.ReadHoldingRegisters(5, 1));
            }
        }

        [Fact]
        public void ListenParsesRequestsAndResponsesOffTheLine()
        {
            // The far end is opened as a file with a one-byte buffer, and each write is flushed,
            // so every frame is handed to the line as soon as it is written.
            using (var pty = new PtyPair())
            using (var line = new System.IO.FileStream(pty.Far, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite, 1))
            {
                var listener = Modules.Join(new ModbusDevice(), pty.Near, ModuleType.ModbusRTU_Serial);
                // The device setting and the port both get a one-second read timeout, longer than
                // the 300 ms gap between frames, so each Listen call can wait out the gap.
                listener.CommunicationSettings.ReadTimeout = 1000;
                CommunicationModule.CommunicationModule.ExecuteOnInstance(listener.Communication.Key, (port, protocol) =>
                {
                    // Listener mode is set on the module's protocol, and the port is opened
                    // directly, before any Listen call.
                    protocol.Mode = ProtocolMode.Listener;
                    port.ReadTimeout = 1000;
                    port.Open();
                });

                // Frame bytes are address, function and then fields, and WithCrc appends the CRC:
                // device 5 asks for two holding registers from 0x10, and the response returns
                // 0x1234 and 0x5678.
                byte[] request = DeviceStandIn.WithCrc(0x05, 0x03, 0x00, 0x10, 0x00, 0x02);
                byte[] response = DeviceStandIn.WithCrc(0x05, 0x03, 0x04, 0x12, 0x34, 0x56, 0x78);
                // Replies shorter than a read request: one register, one coil byte.
                byte[] one_register = DeviceStandIn.WithCrc(0x12, 0x03, 0x02, 0x00, 0x05);
                byte[] one_coil_byte = DeviceStandIn.WithCrc(0x12, 0x01, 0x01, 0x0B);
                // A multiple-register write: the request carries its data, the reply does not.
                byte[] write_request = DeviceStandIn.WithCrc(0x05, 0x10, 0x00, 0x20, 0x00, 0x02, 0x04, 0x34, 0x12, 0x56, 0x99);
                byte[] write_reply = DeviceStandIn.WithCrc(0x05, 0x10, 0x00, 0x20, 0x00, 0x02);
                // Each frame follows a 300 ms pause, so the frames reach the listener apart in
                // time rather than as one run of bytes.
                var writer = new Thread(() =>
                {
                    foreach (byte[] frame in new[] { request, response, one_register, one_coil_byte, write_request, write_reply })
                    {
                        Thread.Sleep(300);
                        line.Write(frame, 0, frame.Length);
                        line.Flush();
                    }
                });
                writer.Start();

                // Listen is called in the order the frames are written, and each call returns one
                // decoded frame with its direction, address, function and fields.
                CommandInfo heard = listener.Listen();
                Assert.True(heard.IsRequest);
                Assert.Equal(5, heard.NetAddress);
                Assert.Equal(ModbusCommands.READ_HOLDING_REGISTERS, heard.Code);
                Assert.Equal(0x10, heard.MemAddress);
                Assert.Equal(2, heard.MemSizeOrValue);

                heard = listener.Listen();
                Assert.False(heard.IsRequest);
                // Register data in a response comes out as ushort values, two bytes each, high
                // byte first.
                Assert.Equal(new ushort[] { 0x1234, 0x5678 }, (ushort[])heard.Data);

                heard = listener.Listen();
                Assert.False(heard.IsRequest);
                Assert.Equal(0x12, heard.NetAddress);
                Assert.Equal(new ushort[] { 0x0005 }, (ushort[])heard.Data);
                heard = listener.Listen();
                Assert.False(heard.IsRequest);
                // Coil replies keep their data as raw bytes.
                Assert.Equal(new byte[] { 0x0B }, (byte[])heard.Data);
                heard = listener.Listen();
                // The write request is reported as a request whose Data is a byte array, while the
                // reply after it has null Data.
                Assert.True(heard.IsRequest);
                Assert.Equal(561234, BitConverter.ToInt32((byte[])heard.Data, 0));
                Assert.Equal(0x99, ((byte[])heard.Data)[4]);
                heard = listener.Listen();
                Assert.False(heard.IsRequest);
                Assert.Null(heard.Data);
                // Joining the writer makes sure it has finished before the pseudo-terminal and
                // file are disposed.
                writer.Join();
            }
        }

        [Fact]
        public void FastStreamAtNormalPeriodOverTcp()
        {
            var slave = new ModbusSlave(1);
            slave.InputRegisters[0] = 0x0A0B;
            slave.InputRegisters[1] = 0x0C0D;
            slave.Identification[ModbusDevice.ID_VENDOR_NAME] = "Stand-ins";
            ModbusDevice device;
            using (Serve(slave, ModuleType.ModbusRTU_TCP, out device))
            {
                device.CommunicationSettings.ReadTimeout = 500;
                CommunicationModule.CommunicationModule.ExecuteOnInstance(device.Communication.Key, (port, protocol) => { port.ReadTimeout = 500; port.Open(); });
                device.BeginReadingFastStream(0x64, 8, 100);
                slave.StartFastStream(0x64, 50, 0, 2);
                try
                {
                    for (int i = 0; i < 3; i++)
                    {
                        bool queued;
                        // The reads keep pace with the stream, so no frame is left queued behind
                        // the one returned.
                        Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C, 0x0D }, device.ReadFSFrame(out queued));
                        Assert.False(queued);
                    }
                    // A request between the frames is answered whole.
                    Assert.Equal("Stand-ins", device.ReadDeviceIdentification(ModbusDevice.ID_VENDOR_NAME));
                }
                finally
                {
                    slave.StopFastStream();
                }
                // After the stream ends, plain requests work on the same link again.
                device.EndReadingFastStream();
                Assert.Equal(new ushort[] { 0x0A0B }, device.ReadInputRegisters(0, 1));
            }
        }

        [Fact]
        public void FastStreamAtVeryFastPeriodOverSerialQueuesFrames()
        {
            var slave = new ModbusSlave(1);
            slave.InputRegisters[0] = 0x0102;
            slave.InputRegisters[1] = 0x0304;
            slave.InputRegisters[2] = 0x0506;
            ModbusDevice device;
            using (Serve(slave, ModuleType.ModbusRTU_Serial, out device))
            {
                CommunicationModule.CommunicationModule.ExecuteOnInstance(device.Communication.Key, (port, protocol) => { port.ReadTimeout = 500; port.Open(); });
                device.BeginReadingFastStream(0x65, 10, 10);
                slave.StartFastStream(0x65, 10, 0, 3);
                Thread.Sleep(100);
                try
                {
                    bool queued = false;
                    for (int i = 0; i < 4; i++)
                    {
                        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, device.ReadFSFrame(out queued));
                    }
                    // Only the flag from the last read is checked: by then frames are waiting
                    // behind the one returned.
                    Assert.True(queued);
                }
                finally
                {
                    slave.StopFastStream();
                }
            }
        }

        /// <summary>
        /// Disposes the items in the order given and skips nulls, so Serve can pass a null
        /// pseudo-terminal for the network transports.
        /// </summary>
        private sealed class Disposables : IDisposable
        {
            private readonly IDisposable[] m_items;
            public Disposables(params IDisposable[] items) { m_items = items; }
            public void Dispose()
            {
                foreach (IDisposable item in m_items) if (item != null) item.Dispose();
            }
        }
    }
}
