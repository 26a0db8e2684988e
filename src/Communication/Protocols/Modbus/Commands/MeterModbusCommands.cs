/*
 * Modbus command set of the meters: the standard functions plus reads and writes of the meter's
 * RAM and EEPROM. A memory request carries the address big-endian and a byte count, a write adds
 * the bytes; a read answers the count and the bytes, a write echoes address and count.
 */
namespace Communication.Protocols.Modbus.Commands
{
    public class MeterModbusCommands : ModbusCommands
    {
        public const byte WRITE_RAM = 65;
        public const byte WRITE_EEPROM = 67;
        public const byte READ_RAM = 68;
        public const byte READ_EEPROM = 70;

        public override bool IsCommand(byte cmd)
        {
            switch (cmd)
            {
                case WRITE_RAM:
                case WRITE_EEPROM:
                case READ_RAM:
                case READ_EEPROM:
                    return true;
            }
            return base.IsCommand(cmd);
        }

        public override CommandType CommandType
        {
            get { return CommandType.MeterModbus; }
        }

        public override int ResponseSize(byte cmd, byte[] inbuffer)
        {
            switch (cmd)
            {
                // Address, function, byte count, the bytes and CRC.
                case READ_RAM:
                case READ_EEPROM:
                    if (inbuffer == null || inbuffer.Length < 3) return 4;
                    return 5 + inbuffer[2];
                // Address, function, echoed memory address and count, CRC.
                case WRITE_RAM:
                case WRITE_EEPROM:
                    return 7;
            }
            return base.ResponseSize(cmd, inbuffer);
        }

        /// <summary>
        /// Builds a memory request; any other code gives null.
        /// </summary>
        public byte[] BuildCommand(byte cmd, ushort address, byte size, byte[] data)
        {
            byte[] header = new byte[] { (byte)(address >> 8), (byte)address, size };
            switch (cmd)
            {
                case READ_RAM:
                case READ_EEPROM:
                    return header;
                case WRITE_RAM:
                case WRITE_EEPROM:
                    if (data == null) return null;
                    byte[] request = new byte[header.Length + size];
                    header.CopyTo(request, 0);
                    System.Array.Copy(data, 0, request, header.Length, size);
                    return request;
            }
            return null;
        }
    }
}
