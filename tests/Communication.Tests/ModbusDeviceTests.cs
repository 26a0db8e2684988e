using System;
using Communication.Devices;
using CommunicationModule;
using DeviceStandIns;
using Xunit;

namespace Communication.Tests
{
    public class ModbusDeviceTests
    {
        [Fact]
        public void RegistersOverRtuOnSerial()
        {
            using (var pty = new PtyPair())
            {
                var slave = new ModbusSlave(1);
                using (StandInHost.Serial(slave, pty.Far))
                {
                    var device = Modules.Join(new ModbusDevice { Addr = new Device.Address(1) }, pty.Near, ModuleType.ModbusRTU_Serial);
                    device.WriteMultipleRegisters(0x10, new ushort[] { 0x1234, 0xABCD });
                    Assert.Equal(new ushort[] { 0x1234, 0xABCD }, device.ReadHoldingRegisters(0x10, 2));
                }
            }
        }
    }
}
