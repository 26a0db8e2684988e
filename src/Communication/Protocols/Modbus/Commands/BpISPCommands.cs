/*
 * In-system programming commands of the backplane's COP: reset, erase of a region or segment, and
 * read or write of a 16-byte flash block. The COP answers from address 0xFF; reset and erase are
 * answered with function 0x47 and the command, a block read with the address and the 16 bytes, a
 * block write with the address.
 */
using System;
using System.Text;

namespace Communication.Protocols.Modbus.Commands
{
    public class BpISPCommands : ModbusCommands
    {
        public const byte CMD_RESET_COP = 0x04;
        public const byte CMD_ERASE_REGION = 0x81;
        public const byte CMD_ERASE_SEGMENT = 0x82;
        public const byte CMD_READ_BLOCK = 0x45;
        public const byte CMD_WRITE_BLOCK = 0x42;

        public const byte ACK_FUNCTION = 0x47;
        public static readonly byte[] RESET_KEY = Encoding.ASCII.GetBytes("RESTART");

        public override CommandType CommandType
        {
            get { return CommandType.ISPModBus; }
        }

        public override bool IsCommand(byte cmd)
        {
            switch (cmd)
            {
                case CMD_RESET_COP:
                case CMD_ERASE_REGION:
                case CMD_ERASE_SEGMENT:
                case CMD_READ_BLOCK:
                case CMD_WRITE_BLOCK:
                    return true;
            }
            return false;
        }

        public override int ResponseSize(byte cmd, byte[] inbuffer)
        {
            switch (cmd)
            {
                case CMD_READ_BLOCK:
                    return 6 + inbuffer[2];
                case CMD_WRITE_BLOCK:
                    return 6;
                default:
                    return 5;
            }
        }

        /// <summary>
        /// Erase of the region or segment given by prm.
        /// </summary>
        public byte[] BuildCommand(byte cmd, byte prm)
        {
            if (cmd != CMD_ERASE_REGION && cmd != CMD_ERASE_SEGMENT) return null;
            return new byte[] { 0x01, prm };
        }

        public byte[] BuildCommand(byte cmd, uint address, byte[] data)
        {
            switch (cmd)
            {
                case CMD_RESET_COP:
                    byte[] reset = new byte[1 + RESET_KEY.Length];
                    reset[0] = (byte)RESET_KEY.Length;
                    RESET_KEY.CopyTo(reset, 1);
                    return reset;
                case CMD_READ_BLOCK:
                    return new byte[] { (byte)(address >> 8), (byte)address, 16 };
                case CMD_WRITE_BLOCK:
                    if (data == null) return null;
                    byte[] write = new byte[3 + data.Length];
                    write[0] = (byte)(address >> 8);
                    write[1] = (byte)address;
                    write[2] = (byte)data.Length;
                    data.CopyTo(write, 3);
                    return write;
            }
            return null;
        }
    }
}
