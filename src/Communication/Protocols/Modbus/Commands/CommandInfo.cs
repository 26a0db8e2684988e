/*
 * One parsed Modbus frame, request or response, as the command sets return it.
 */
namespace Communication.Protocols.Modbus.Commands
{
    public class CommandInfo
    {
        public byte NetAddress { get; set; }
        public byte Code { get; set; }
        public bool IsRequest { get; set; }
        public ushort MemAddress { get; set; }
        public ushort MemSizeOrValue { get; set; }
        public object Data { get; set; }
    }
}
