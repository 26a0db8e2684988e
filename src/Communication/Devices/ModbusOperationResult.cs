/*
 * Numbered outcome of a Modbus device operation with optional extra text. ToString maps each code
 * to a fixed message and then appends the text.
 */
namespace Communication.Devices
{
	public class ModbusOperationResult
	{
		/// <summary>
		/// Holds the highest code defined in this class.
		/// </summary>
		protected const int m_last_code = CODE_WRITE_MULTIPLE_REGISTERS_EX;

        public const int CODE_OK = 0;

        /// <summary>
        /// Codes run without gaps from 1 to 21, and each one has its own case in ToString below.
        /// </summary>
        public const int CODE_READ_DEVICE_IDENTIFICATION_EX = 1;
		public const int CODE_READ_INPUT_REGISTER_EX = 2;
		public const int CODE_READ_HOLDING_REGISTER_EX = 3;
		public const int CODE_WRITE_REGISTER_EX = 4;
        public const int CODE_INCORRECT_REQUEST_DATA_EX = 5;
        public const int CODE_WRONG_COMMUNICATION_MODULE_EX = 6;
        public const int CODE_ANSWER_VERIFYING_FAILED_EX = 7;
        public const int CODE_READ_RAM_EX = 8;
        public const int CODE_READ_EEPROM_EX = 9;
        public const int CODE_WRITE_RAM_EX = 10;
        public const int CODE_WRITE_EEPROM_EX = 11;
        public const int CODE_WRONG_DATA_ADDRESS_EX = 12;
        public const int CODE_WRONG_COMMAND_TYPE_EX = 13;
        public const int CODE_READ_STATUS_EX = 14;
        public const int CODE_OPERATION_FAILED_EX = 15;
        public const int CODE_CANNOT_SWITCH_POWER_ON_DEVICE_EX = 16;
        public const int CODE_LISTEN_ERROR = 17;
        public const int CODE_WRITE_COIL_EX = 18;
        public const int CODE_READ_COILS_EX = 19;
        public const int CODE_READ_FS_EX = 20;
        public const int CODE_WRITE_MULTIPLE_REGISTERS_EX = 21;

        /// <summary>
        /// The codes above as ModbusMeter names them.
        /// </summary>
        public static class Result
        {
            public const int WrongInputData = CODE_INCORRECT_REQUEST_DATA_EX;
            public const int TransmitOperationError = CODE_WRONG_COMMUNICATION_MODULE_EX;
            public const int ReceiveOperationError = CODE_READ_RAM_EX;
            public const int WriteOperationError = CODE_WRITE_RAM_EX;
            public const int ReadEepromOperationError = CODE_READ_EEPROM_EX;
            public const int WriteEepromOperationError = CODE_WRITE_EEPROM_EX;
            public const int AddressOutsideVirtualSegment = CODE_WRONG_DATA_ADDRESS_EX;
            public const int VirtualEepromSyncError = CODE_OPERATION_FAILED_EX;
        }

        /// <summary>
        /// The codes above as Backplane names them.
        /// </summary>
        public static class EnumResultCode
        {
            public const int INVALID_PARAM = CODE_INCORRECT_REQUEST_DATA_EX;
            public const int PROC_GENERIC = CODE_WRONG_COMMUNICATION_MODULE_EX;
            public const int PROC_PROTOCOL = CODE_OPERATION_FAILED_EX;
            public const int PROC_COMMAND = CODE_CANNOT_SWITCH_POWER_ON_DEVICE_EX;
            public const int PROC_READ = CODE_READ_EEPROM_EX;
            public const int PROC_WRITE = CODE_WRITE_EEPROM_EX;
        }

        protected int m_code;
		protected string m_add_info; 

        /// <summary>
        /// Any int is kept unchanged; values outside 0 to 21 print as "Unknown exception".
        /// </summary>
        public ModbusOperationResult(int code)
		{
			m_code = code;
		}
		/// <summary>
		/// The extra text is stored as given and appended verbatim by ToString.
		/// </summary>
		public ModbusOperationResult(int code, string add_info)
		{
			m_code = code;
			m_add_info = add_info;
		}

        public int Code
        {
            get
            {
                return m_code;
            }
        }

		/// <summary>
		/// Example: code CODE_WRONG_DATA_ADDRESS_EX with extra text ": 5" gives "Wrong data
		/// address: 5", because the text is appended right after the message.
		/// </summary>
		public override string ToString()
		{
			string ret_val = string.Empty;
			switch (m_code)
			{
				case CODE_OK:
					{
						ret_val += "OK";
						break;
					}
                case CODE_READ_DEVICE_IDENTIFICATION_EX:
                    ret_val += "Cannot read device identification";
                    break;
                case CODE_READ_INPUT_REGISTER_EX:
                    ret_val += "Cannot read input register(s)";
                    break;
                case CODE_READ_HOLDING_REGISTER_EX:
                    ret_val += "Cannot read holding register(s)";
                    break;
                case CODE_WRITE_REGISTER_EX:
                    ret_val += "Cannot write register";
                    break;
                case CODE_INCORRECT_REQUEST_DATA_EX:
                    ret_val += "Incorrect request data";
                    break;
                case CODE_WRONG_COMMUNICATION_MODULE_EX:
					ret_val += "Wrong communication module requested";
					break;
                case CODE_ANSWER_VERIFYING_FAILED_EX:
                    ret_val += "Device answer verification failed";
                    break;

                case CODE_READ_RAM_EX:
                    ret_val += "Cannot read RAM";
                    break;
                case CODE_READ_EEPROM_EX:
                    ret_val += "Cannot read EEPROM";
                    break;
                case CODE_WRITE_RAM_EX:
                    ret_val += "Cannot write RAM";
                    break;
                case CODE_WRITE_EEPROM_EX:
                    ret_val += "Cannot write EEPROM";
                    break;
                case CODE_WRONG_DATA_ADDRESS_EX:
                    ret_val += "Wrong data address";
                    break;
                case CODE_WRONG_COMMAND_TYPE_EX:
                    ret_val += "Device does not support the command";
                    break;
                case CODE_READ_STATUS_EX:
                    ret_val += "Cannot read device status";
                    break;
                case CODE_OPERATION_FAILED_EX:
                    ret_val += "Operation failed";
                    break;
                case CODE_CANNOT_SWITCH_POWER_ON_DEVICE_EX:
                    ret_val += "Cannot switch power on the device";
                    break;
                case CODE_LISTEN_ERROR:
                    ret_val += "An error occured during the line listening";
                    break;
                case CODE_WRITE_COIL_EX:
                    ret_val += "Cannot write single coil";
                    break;
                case CODE_READ_COILS_EX:
                    ret_val += "Cannot read coil(s)";
                    break;
                case CODE_READ_FS_EX:
                    ret_val += "Cannot read fast stream frame";
                    break;
                case CODE_WRITE_MULTIPLE_REGISTERS_EX:
                    ret_val += "Cannot write registers";
                    break;
                // Codes outside 0 to 21, such as a negative value, fall through to this case.
                default:
					ret_val += "Unknown exception";
					break;
			}
			// A null extra text also passes this check, and concatenating null adds no characters.
			if (m_add_info != string.Empty)
			{
				ret_val += m_add_info;
			}
			return ret_val;

		}
	}
}
