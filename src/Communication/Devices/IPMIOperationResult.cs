/*
 * Numbered outcome of an IPMI device operation with optional extra text, turned into a readable
 * message by ToString.
 */
namespace Communication.Devices
{
	/// <summary>
	/// Names BoardBridge gives to the IPMIOperationResult codes.
	/// </summary>
	public enum IPMIOperationResultCode
	{
		HardwareError = IPMIOperationResult.CODE_WRONG_COMMUNICATION_MODULE_EX,
		Failed = IPMIOperationResult.CODE_INCORRECT_REQUEST_DATA_EX,
		WrongResponse = IPMIOperationResult.CODE_READ_SIGNATURES_EX,
		ProgrammingStartFailed = IPMIOperationResult.CODE_START_FIRMWARE_UPGRADE_EX,
		ProgrammingFailed = IPMIOperationResult.CODE_CONTINUE_FIRMWARE_UPGRADE_EX,
		ProgrammingCompleteFailed = IPMIOperationResult.CODE_FINISH_FIRMWARE_UPGRADE_EX,
	}

	public class IPMIOperationResult
	{
		/// <summary>
		/// Holds the highest code defined in this class.
		/// </summary>
		protected const int m_last_code = CODE_WRONG_COMMUNICATION_MODULE_EX;

		public const int CODE_OK = 0;

		/// <summary>
		/// Codes 1 to 11 name the operation that failed; 12 and 13 describe a bad request or a
		/// wrong communication module.
		/// </summary>
		public const int CODE_READ_PROGRAM_VERSION_EX = 1;
		public const int CODE_READ_SIGNATURES_EX = 2;
		public const int CODE_READ_MASTER_DATA_EX = 3;
		public const int CODE_WRITE_MASTER_DATA_EX = 4;
		public const int CODE_READ_SLAVE_EEPROM_DATA_EX = 5;
		public const int CODE_WRITE_SLAVE_EEPROM_DATA_EX = 6;
		public const int CODE_START_FIRMWARE_UPGRADE_EX = 7;
		public const int CODE_CONTINUE_FIRMWARE_UPGRADE_EX = 8;
		public const int CODE_FINISH_FIRMWARE_UPGRADE_EX = 9;
        public const int CODE_ON_OR_OFF_PWM_GENERATOR_EX = 10;
        public const int CODE_SWITCH_IMC_ISC_RESET_EX = 11;

        public const int CODE_INCORRECT_REQUEST_DATA_EX = 12;
        public const int CODE_WRONG_COMMUNICATION_MODULE_EX = 13;
        

        protected int m_code;
		protected string m_add_info; 

        /// <summary>
        /// Any int is stored as given; codes outside the defined set print as "Unknown exception".
        /// </summary>
        public IPMIOperationResult(int code)
		{
			m_code = code;
		}
		public IPMIOperationResult(IPMIOperationResultCode code)
			: this((int)code)
		{
		}
		public IPMIOperationResult(int code, string add_info)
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
		/// Builds the fixed message for the code, then appends the extra text directly with no
		/// separator.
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
                case CODE_INCORRECT_REQUEST_DATA_EX:
                    ret_val += "Incorrect request data";
                    break;
				case CODE_WRONG_COMMUNICATION_MODULE_EX:
					ret_val += "Wrong communication module requested";
					break;

                case CODE_READ_PROGRAM_VERSION_EX:
					ret_val += "Cannot read FW version";
					break;
				case CODE_READ_SIGNATURES_EX:
					ret_val += "Cannor read signatures";
					break;
				case CODE_READ_MASTER_DATA_EX:
					ret_val += "Cannot read registers from master";
					break;
				case CODE_WRITE_MASTER_DATA_EX:
					ret_val += "Cannot write registers into master";
					break;
				case CODE_READ_SLAVE_EEPROM_DATA_EX:
					ret_val += "Cannot read slave EEPROM data";
					break;
				case CODE_WRITE_SLAVE_EEPROM_DATA_EX:
					ret_val += "Cannot write slave EEPROM data";
					break;

				case CODE_START_FIRMWARE_UPGRADE_EX:
					ret_val += "Cannot start FW upgrade";
					break;
				case CODE_CONTINUE_FIRMWARE_UPGRADE_EX:
					ret_val += "Cannot continue FW upgrade";
					break;
				case CODE_FINISH_FIRMWARE_UPGRADE_EX:
					ret_val += "Cannot finish FW upgrade";
					break;
                case CODE_ON_OR_OFF_PWM_GENERATOR_EX:
                    ret_val += "Cannot on/off PWM generator";
                    break;
                case CODE_SWITCH_IMC_ISC_RESET_EX:
                    ret_val += "Cannot switch betweeen IMC/ISC";
                    break;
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
