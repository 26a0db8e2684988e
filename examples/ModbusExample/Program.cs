/*
 * Writes three holding registers of a Modbus device and reads them back:
 *   dotnet run --project examples/ModbusExample -- 127.0.0.1:5020 [ModbusRTU_TCP|ModbusTCP|ModbusRTU_UDP|ModbusUDP|ModbusRTU_Serial]
 * For ModbusRTU_Serial the endpoint is the serial port's name or path.
 */
using System;
using System.Collections.Generic;
using Communication.Devices;
using CommunicationModule;

namespace ModbusExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string endpoint = args.Length > 0 ? args[0] : "127.0.0.1:5020";
            ModuleType type = args.Length > 1 ? Enum.Parse<ModuleType>(args[1]) : ModuleType.ModbusRTU_TCP;

            // The int that comes back becomes the Key of the device's Communication pair on the
            // next lines.
            int module = CommunicationModule.CommunicationModule.ShareIfPossibleOrCreate(endpoint, type);
            var device = new ModbusDevice { Addr = new Device.Address(1) };
            device.Communication = new KeyValuePair<int, CommunicationModule.CommunicationModule>(module, new CommunicationModule.CommunicationModule());
            try
            {
                // Registers 0, 1 and 2 get 100, 200 and 300, and the same three are then read
                // back, so a device that keeps them prints "100, 200, 300".
                device.WriteMultipleRegisters(0, new ushort[] { 100, 200, 300 });
                ushort[] registers = device.ReadHoldingRegisters(0, 3);
                Console.WriteLine("Holding registers 0-2: {0}", string.Join(", ", registers));
                return 0;
            }
            catch (ModbusOperationException e)
            {
                // Only ModbusOperationException maps to exit code 1. Any other exception leaves
                // Main.
                Console.WriteLine("{0}: {1}", e.CodeMessage, e.ProtocolExceptionMessage);
                return 1;
            }
        }
    }
}
