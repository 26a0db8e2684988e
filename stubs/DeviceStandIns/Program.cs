/*
 * Runs one device stand-in until Ctrl+C:
 *   dotnet run --project stubs/DeviceStandIns -- <kind> <endpoint>
 * kind: modbus (RTU framing), modbus-tcp (Modbus TCP framing), camera, backplane, bridge,
 * scoreboard or aduc; endpoint: tcp:PORT, udp:PORT or serial:PATH (the far end of a pty pair).
 */
using System;
using System.Threading;

namespace DeviceStandIns
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: <modbus|modbus-tcp|camera|backplane|bridge|scoreboard|aduc> <tcp:PORT|udp:PORT|serial:PATH>");
                return 2;
            }
            DeviceStandIn device = Create(args[0]);
            string[] endpoint = args[1].Split(new[] { ':' }, 2);
            StandInHost host;
            switch (endpoint[0])
            {
                case "tcp": host = StandInHost.Tcp(device, int.Parse(endpoint[1])); break;
                case "udp": host = StandInHost.Udp(device, int.Parse(endpoint[1])); break;
                case "serial": host = StandInHost.Serial(device, endpoint[1]); break;
                default: throw new ArgumentException("Unknown endpoint " + args[1]);
            }
            Console.WriteLine("{0} stand-in on {1}", args[0], endpoint[0] == "serial" ? endpoint[1] : host.Endpoint);
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.Wait();
            host.Dispose();
            return 0;
        }

        private static DeviceStandIn Create(string kind)
        {
            switch (kind)
            {
                case "modbus":
                case "modbus-tcp":
                    var slave = new ModbusSlave(1, kind == "modbus" ? ModbusFraming.Rtu : ModbusFraming.Tcp);
                    slave.Identification[0] = "Device stand-in";
                    // A meter's memories, for ModbusMeter and its memory maps.
                    slave.Ram = new byte[0x1000];
                    slave.Eeprom = new byte[0x1000];
                    return slave;
                case "camera": return new ThermalCameraStandIn();
                case "backplane":
                    var backplane = new BackplaneStandIn(1, 0x0A0B0C);
                    backplane.AddTray(1, 0x000101, 1, 2);
                    return backplane;
                case "bridge": return new BridgeBoardStandIn();
                case "scoreboard": return new ScoreboardStandIn();
                case "aduc": return new AducLoaderStandIn();
            }
            throw new ArgumentException("Unknown stand-in " + kind);
        }
    }
}
