/*
 * Command set of the LormeRex backplane and its trays. Frames go to address 255 and the backplane
 * is chosen by its 24-bit ID (0xFFFFFE while it is unknown). A request body is the backplane
 * function 0x47, the command, the ID and the command's parameters; tray commands add the tray's
 * position and ID. A reply is the backplane's address, 0x47, the command, the ID and the data, so
 * the data the callers read starts at Response[4] (Response[5] for EEPROM and memory reads, after
 * the byte count, and for tray commands, after the tray position).
 */
using System;
using System.Collections.Generic;

namespace Communication.Protocols.Modbus.Commands
{
    /// <summary>
    /// Each value is the command byte that Body places second in a request. The tray commands 129
    /// to 131 and 0xB9 sit outside the 0x10 to 0x25 run. IsCommand accepts exactly the values
    /// listed here.
    /// </summary>
    public enum EnumBpTrayModbusCommands : byte
    {
        CMD_GET_STATUS = 0x10,
        CMD_GET_ALL_TRAYS_ID = 0x11,
        CMD_GET_SW_REV = 0x12,
        CMD_RESET = 0x13,
        CMD_SET_ALL_TRAYS_POWER = 0x14,
        CMD_SET_TRAY_POWER = 0x15,
        CMD_TRANSPARENT_ON = 0x16,
        CMD_TRANSPARENT_OFF = 0x17,
        CMD_CONFIGURE = 0x18,
        CMD_START_PROCESS = 0x19,
        CMD_STOP_PROCESS = 0x1A,
        CMD_REGISTER_TRAY = 0x1B,
        CMD_EEPROM_READ = 0x1C,
        CMD_WRITE_EEPROM = 0x1D,
        CMD_WRITE_ALL_TRAYS_EEPROM = 0x1E,
        CMD_COP_READ_CHIP_MEM = 0x1F,
        CMD_GO_TO_PRODUCTION = 0x20,
        CMD_GO_TO_ISP = 0x21,
        BP_ISP_CMD_CHECK_SILICON_ID = 0x22,
        BP_ISP_CMD_ERASE = 0x23,
        CMD_ISP_PROGRAM_FLASH_BLOCK = 0x24,
        CMD_ISP_WRITE_SECURITY_DATA_CHECK_CHECKSUM = 0x25,
        CMD_TRAY_EEPROM_READ = 129,
        CMD_TRAY_EEPROM_WRITE = 130,
        CMD_TRAY_GET_STATUS = 131,
        CMD_GET_ALL_REV = 0xB9,
    }

    public enum EnumPowerState : byte
    {
        POWER_OFF = 0,
        POWER_ON = 1,
    }

    public class BpTrayModbusCommands : ModbusCommands
    {
        /// <summary>
        /// Every request body built by Body starts with this byte.
        /// </summary>
        public const byte BP_FUNCTION = 0x47;

        // Reply sizes: address, function, command, ID (3 bytes), data, CRC.
        private const int REPLY_HEADER_SIZE = 8;

        public override CommandType CommandType
        {
            get { return CommandType.BpTrayModbus; }
        }

        public override bool IsCommand(byte cmd)
        {
            // The byte is checked against the byte-backed enum, so 0xB9 gives true and 0x26 gives
            // false.
            return Enum.IsDefined(typeof(EnumBpTrayModbusCommands), cmd);
        }

        public override int ResponseSize(byte cmd, byte[] inbuffer)
        {
            // The 8-byte base is address, function, command, the 3-byte ID and the 2-byte CRC.
            // Commands without a case here expect that bare reply. For example, CMD_GET_STATUS
            // expects 8 + 7 = 15 bytes.
            switch ((EnumBpTrayModbusCommands)cmd)
            {
                case EnumBpTrayModbusCommands.CMD_GET_STATUS:
                    return REPLY_HEADER_SIZE + 7;
                case EnumBpTrayModbusCommands.CMD_GET_ALL_TRAYS_ID:
                    return REPLY_HEADER_SIZE + 12;
                case EnumBpTrayModbusCommands.CMD_GET_SW_REV:
                    return REPLY_HEADER_SIZE + 10;
                case EnumBpTrayModbusCommands.CMD_GET_ALL_REV:
                    return REPLY_HEADER_SIZE + 22;
                case EnumBpTrayModbusCommands.CMD_TRAY_GET_STATUS:
                    return REPLY_HEADER_SIZE + 18;
                case EnumBpTrayModbusCommands.CMD_TRAY_EEPROM_WRITE:
                    return REPLY_HEADER_SIZE + 1;
                case EnumBpTrayModbusCommands.CMD_EEPROM_READ:
                case EnumBpTrayModbusCommands.CMD_COP_READ_CHIP_MEM:
                    // The data byte count is read at inbuffer[7], so at least 8 bytes must already
                    // be received. A count of 16 gives 8 + 1 + 16 = 25.
                    return REPLY_HEADER_SIZE + 1 + inbuffer[7];
                case EnumBpTrayModbusCommands.CMD_TRAY_EEPROM_READ:
                    // The tray read reads its count 4 bytes later, past the tray position and tray
                    // ID, so at least 12 bytes must already be received.
                    return REPLY_HEADER_SIZE + 1 + inbuffer[11];
                default:
                    return REPLY_HEADER_SIZE;
            }
        }

        /// <summary>
        /// This overload covers commands that carry only the backplane ID, giving a 5-byte body.
        /// For example, CMD_GET_STATUS with ID 0x123456 gives 47 10 12 34 56. Any other command
        /// gives null, so the caller must choose the overload whose parameters match the command.
        /// </summary>
        public byte[] BuildCommand(byte cmd, uint id)
        {
            switch ((EnumBpTrayModbusCommands)cmd)
            {
                case EnumBpTrayModbusCommands.CMD_GET_STATUS:
                case EnumBpTrayModbusCommands.CMD_GET_ALL_TRAYS_ID:
                case EnumBpTrayModbusCommands.CMD_GET_SW_REV:
                case EnumBpTrayModbusCommands.CMD_RESET:
                case EnumBpTrayModbusCommands.CMD_TRANSPARENT_OFF:
                case EnumBpTrayModbusCommands.CMD_CONFIGURE:
                case EnumBpTrayModbusCommands.CMD_START_PROCESS:
                case EnumBpTrayModbusCommands.CMD_STOP_PROCESS:
                case EnumBpTrayModbusCommands.CMD_REGISTER_TRAY:
                case EnumBpTrayModbusCommands.CMD_GO_TO_PRODUCTION:
                case EnumBpTrayModbusCommands.CMD_GO_TO_ISP:
                case EnumBpTrayModbusCommands.BP_ISP_CMD_CHECK_SILICON_ID:
                case EnumBpTrayModbusCommands.BP_ISP_CMD_ERASE:
                    return Body(cmd, id);
            }
            return null;
        }

        /// <summary>
        /// The body is the 5 base bytes, 4 tray bytes and the meter byte, 10 bytes in all.
        /// </summary>
        public byte[] BuildCommand(byte cmd, uint id, byte tray, uint tray_id, byte meter)
        {
            if (cmd != (byte)EnumBpTrayModbusCommands.CMD_TRANSPARENT_ON) return null;
            return Body(cmd, id, Tray(tray, tray_id), new byte[] { meter });
        }

        /// <summary>
        /// param follows the tray bytes high byte first, giving 11 bytes. CMD_SET_ALL_TRAYS_POWER
        /// also carries the tray fields.
        /// </summary>
        public byte[] BuildCommand(byte cmd, uint id, byte tray, uint tray_id, ushort param)
        {
            switch ((EnumBpTrayModbusCommands)cmd)
            {
                case EnumBpTrayModbusCommands.CMD_SET_ALL_TRAYS_POWER:
                case EnumBpTrayModbusCommands.CMD_SET_TRAY_POWER:
                case EnumBpTrayModbusCommands.CMD_TRAY_GET_STATUS:
                    return Body(cmd, id, Tray(tray, tray_id), new byte[] { (byte)(param >> 8), (byte)param });
            }
            return null;
        }

        /// <summary>
        /// A tray EEPROM read is 5 + 4 + 3 = 12 bytes. A write appends data after the size byte.
        /// The size byte and the data bytes are appended independently of each other.
        /// </summary>
        public byte[] BuildCommand(byte cmd, uint id, byte tray, uint tray_id, uint address, byte size, byte[] data)
        {
            switch ((EnumBpTrayModbusCommands)cmd)
            {
                case EnumBpTrayModbusCommands.CMD_TRAY_EEPROM_READ:
                    return Body(cmd, id, Tray(tray, tray_id), Memory(address, size, null));
                case EnumBpTrayModbusCommands.CMD_TRAY_EEPROM_WRITE:
                    return data == null ? null : Body(cmd, id, Tray(tray, tray_id), Memory(address, size, data));
            }
            return null;
        }

        /// <summary>
        /// This overload covers the backplane's own memory. A read is 8 bytes, and the three write
        /// commands need non-null data.
        /// </summary>
        public byte[] BuildCommand(byte cmd, uint id, uint address, byte size, byte[] data)
        {
            switch ((EnumBpTrayModbusCommands)cmd)
            {
                case EnumBpTrayModbusCommands.CMD_EEPROM_READ:
                    return Body(cmd, id, Memory(address, size, null));
                case EnumBpTrayModbusCommands.CMD_WRITE_EEPROM:
                case EnumBpTrayModbusCommands.CMD_WRITE_ALL_TRAYS_EEPROM:
                case EnumBpTrayModbusCommands.CMD_ISP_PROGRAM_FLASH_BLOCK:
                    return data == null ? null : Body(cmd, id, Memory(address, size, data));
            }
            return null;
        }

        /// <summary>
        /// Only CMD_GET_ALL_REV uses this overload, with one value byte, giving 6 bytes.
        /// </summary>
        public byte[] BuildCommand(byte cmd, uint id, byte value)
        {
            if (cmd != (byte)EnumBpTrayModbusCommands.CMD_GET_ALL_REV) return null;
            return Body(cmd, id, new byte[] { value });
        }

        /// <summary>
        /// The ushort address is widened to uint for Memory, so its two bytes go out unchanged.
        /// </summary>
        public byte[] BuildCommand(byte cmd, uint id, ushort address, byte size)
        {
            if (cmd != (byte)EnumBpTrayModbusCommands.CMD_COP_READ_CHIP_MEM) return null;
            return Body(cmd, id, Memory(address, size, null));
        }

        /// <summary>
        /// The address byte is placed before data, and there is no size byte, unlike Memory.
        /// </summary>
        public byte[] BuildCommand(byte cmd, uint id, byte address, byte[] data)
        {
            if (cmd != (byte)EnumBpTrayModbusCommands.CMD_ISP_WRITE_SECURITY_DATA_CHECK_CHECKSUM || data == null) return null;
            return Body(cmd, id, new byte[] { address }, data);
        }

        /// <summary>
        /// The tray position is followed by the low 24 bits of tray_id, high byte first. For
        /// example, 0x01ABCDEF gives AB CD EF, and the 0x01 is dropped.
        /// </summary>
        private static byte[] Tray(byte tray, uint tray_id)
        {
            return new byte[] { tray, (byte)(tray_id >> 16), (byte)(tray_id >> 8), (byte)tray_id };
        }

        /// <summary>
        /// Only the low 16 bits of address are sent, high byte first, followed by size and then
        /// data when it is present.
        /// </summary>
        private static byte[] Memory(uint address, byte size, byte[] data)
        {
            var memory = new List<byte> { (byte)(address >> 8), (byte)address, size };
            if (data != null) memory.AddRange(data);
            return memory.ToArray();
        }

        /// <summary>
        /// The parts are appended in argument order after the 5-byte head, and with no parts only
        /// the head remains. The ID is cut to its low 24 bits.
        /// </summary>
        private static byte[] Body(byte cmd, uint id, params byte[][] parts)
        {
            var body = new List<byte> { BP_FUNCTION, cmd, (byte)(id >> 16), (byte)(id >> 8), (byte)id };
            foreach (byte[] part in parts) body.AddRange(part);
            return body.ToArray();
        }
    }
}
