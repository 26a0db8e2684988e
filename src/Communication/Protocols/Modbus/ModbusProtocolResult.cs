/*
 * Result of a Modbus exchange. ConnectionCodes numbers every outcome once; codes 0 to 3 are the
 * ProtocolResultBase ones, and the other names below take their values from it.
 */
namespace Communication.Protocols.Modbus
{
    /// <summary>
    /// Codes 4 to 19 are specific to Modbus and follow on from the ProtocolResultBase codes 0 to 3
    /// without overlapping them.
    /// </summary>
    public static class ConnectionCodes
    {
        public const int OK = ProtocolResultBase.PROTOCOL_OK;
        public const int CANNOT_CLEAR_PORT = 4;
        public const int CANNOT_SEND = 5;
        public const int CANNOT_READ = 6;
        public const int TIMEOUT = 7;
        public const int INVALID_FRAME = 8;
        public const int INVALID_FRAME_LENGTH = 9;
        public const int INVALID_CRC = 10;
        public const int INVALID_FUNC_CODE = 11;
        public const int INVALID_ADDRESS = 12;
        // ProtocolBase.Address throws with this code for an address it refuses.
        public const int ILLEGAL_PARAMETERS = 13;
        public const int INVALID_DATA = 14;
        public const int EXCEPTION = 15;
        public const int CONTROLLER_BUSY = 16;
        public const int UNKNOWN_ERROR = 17;
        // A fast stream frame is returned and more are queued.
        public const int FS_BUFFER_HAVE_DATA = 18;
        public const int NO_REQUEST = 19;
    }

    public enum ModbusProtocolResultCode
    {
        /// <summary>
        /// The single member, equal to OK, lets the constructor at 645 be called with an enum name.
        /// </summary>
        mb_reply_ok = ConnectionCodes.OK,
    }

    /// <summary>
    /// The code is stored in the base class's m_result. ToString turns it into text and appends
    /// m_add_info.
    /// </summary>
    public class ModbusProtocolResult : ProtocolResultBase
    {
        /// <summary>
        /// These are the same numbers as ConnectionCodes.OK and FS_BUFFER_HAVE_DATA, so tests
        /// written against either name agree.
        /// </summary>
        public const int Successfull = ConnectionCodes.OK;
        public const int NextDataNotReady = ConnectionCodes.FS_BUFFER_HAVE_DATA;

        public static class EnumResultCode
        {
            public const int OK = ConnectionCodes.OK;
        }

        public ModbusProtocolResult(int code)
            : base(code)
        {
        }

        public ModbusProtocolResult(int code, string add_info)
            : base(code)
        {
            // A null detail becomes empty, so ToString adds no ": " suffix for it.
            m_add_info = add_info ?? string.Empty;
        }

        public ModbusProtocolResult(ModbusProtocolResultCode code, string add_info)
            : this((int)code, add_info)
        {
        }

        /// <summary>
        /// Only codes 4 to 19 have text here, and codes 0 to 3 or any other value fall back to the
        /// base text. For example, TIMEOUT with the detail "no data" gives "Response timeout: no
        /// data".
        /// </summary>
        public override string ToString()
        {
            string text;
            switch (m_result)
            {
                case ConnectionCodes.CANNOT_CLEAR_PORT: text = "Cannot clear port"; break;
                case ConnectionCodes.CANNOT_SEND: text = "Cannot send request"; break;
                case ConnectionCodes.CANNOT_READ: text = "Cannot read response"; break;
                case ConnectionCodes.TIMEOUT: text = "Response timeout"; break;
                case ConnectionCodes.INVALID_FRAME: text = "Invalid response frame"; break;
                case ConnectionCodes.INVALID_FRAME_LENGTH: text = "Invalid response frame length"; break;
                case ConnectionCodes.INVALID_CRC: text = "Invalid response CRC"; break;
                case ConnectionCodes.INVALID_FUNC_CODE: text = "Device exception: illegal function"; break;
                case ConnectionCodes.INVALID_ADDRESS: text = "Device exception: illegal data address"; break;
                // Unlike the "Device exception" texts, this code means the request was refused
                // before it was sent. ModbusTCPProtocol returns it when the command set does not
                // know the Command.
                case ConnectionCodes.ILLEGAL_PARAMETERS: text = "Illegal request parameters"; break;
                case ConnectionCodes.INVALID_DATA: text = "Device exception: illegal data value"; break;
                case ConnectionCodes.EXCEPTION: text = "Device exception: device failure"; break;
                case ConnectionCodes.CONTROLLER_BUSY: text = "Device exception: device busy"; break;
                case ConnectionCodes.UNKNOWN_ERROR: text = "Device exception: unknown code"; break;
                case ConnectionCodes.FS_BUFFER_HAVE_DATA: text = "Fast stream frames are queued"; break;
                case ConnectionCodes.NO_REQUEST: text = "No request"; break;
                default: text = base.ToString(); break;
            }
            // The detail is usually the port result text or a hex dump of the bytes received.
            if (!string.IsNullOrEmpty(m_add_info))
            {
                text += ": " + m_add_info;
            }
            return text;
        }
    }
}
