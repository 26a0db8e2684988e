/*
 * Holds the numeric vocabulary for backplanes, trays and meters: mode bytes, uint status masks,
 * counting limits, meter hardware status bytes and single-bit logic status flags. Nothing here
 * computes anything. Each value is a compile-time constant, so callers compare, mask or index with
 * it directly. The first and last indexes in Sizes are inclusive, and each count is derived from
 * them.
 */
namespace Communication.Devices.LormeRex
{
	public static class BackplaneMode
	{
		public const byte BP_STANDART_MODE = 0;
		public const byte BP_PROGRAMM_MODE = 1;
		public const byte BP_TRANSPARENT_MODE = 2;
		public const byte BP_LOGGING_MODE = 3;
		public const byte BP_PRODUCTION_MODE = 4;
		public const byte BP_CONFIGURATION_MODE = 5;
		/// <summary>
		/// Mode 6 has no name here, so a mode byte of 6 matches none of these constants.
		/// </summary>
		public const byte BP_INIT_MODE = 7;
	}

	public static class BackplaneStatusMask
	{
		public const uint BLM_SCANNED = 269479936u;
		public const uint BLM_PRESENT = 520192u;
		public const uint BLM_FREE = 12288u;
		public const uint BLM_PROGRESS = 114688u;
		public const uint BLM_WARNING = 393216u;
		public const uint BLM_NOT_CONFIGURED = 134348800u;
	}

	public static class Sizes
	{
		/// <summary>
		/// C# constants may refer to ones declared later, so this is 33 - 1 + 1 = 33. The same
		/// inclusive formula gives 4 trays per backplane, 16 meters per tray and 239 meters on the
		/// net.
		/// </summary>
		public const int BP_COUNT = LAST_BP - FIRST_BP + 1;
		/// <summary>
		/// Numbering starts at 1, so 33 is a valid backplane index and 0 is not.
		/// </summary>
		public const int FIRST_BP = 1;
		public const int LAST_BP = 33;
		public const int TRAY_ON_BP_COUNT = LAST_TRAY - FIRST_TRAY + 1;
		public const int FIRST_TRAY = 1;
		public const int LAST_TRAY = 4;
        /// <summary>
        /// TRAY_1 to TRAY_4 name every index from FIRST_TRAY to LAST_TRAY.
        /// </summary>
        public const int TRAY_1 = 1;
        public const int TRAY_2 = 2;
        public const int TRAY_3 = 3;
        public const int TRAY_4 = 4;
		public const int METER_ON_TRAY_COUNT = LAST_METER - FIRST_METER + 1;
		public const int FIRST_METER = 1;
		public const int LAST_METER = 16;
		public const int METER_ON_NET = LAST_NET_METER - FIRST_NET_METER + 1;
		public const int FIRST_NET_METER = 1;
		public const int LAST_NET_METER = 239;
	}

	public static class TrayStatusMask
	{
        public const uint TLM_SCANNED = 526335u;
		public const uint TLM_PRESENT = 1967u;
		public const uint TLM_IS_NOT_INSTALLED = 80u;
		/// <summary>
		/// TLM_OK and MLM_OK hold the same value, 9u.
		/// </summary>
		public const uint TLM_OK = 9u;
		public const uint TLM_PROBLEM = 96u;
		public const uint TLM_ERROR = 1792u;
	}

	public static class MeterStatusMask
	{
        public const uint MLM_SCANNED = 268959775u;
		public const uint MLM_PRESENT = 268435471u;
		public const uint MLM_OK = 9u;
		public const uint MLM_ERROR = 808978432u;
	}

	public static class MeterHwStatus
	{
        public const byte METER_OPERATION_OK = 0;
        public const byte METER_OPERATION_PROGRESS = 1;
        public const byte METER_OPERATION_ASSIGNED = 2;
        public const byte METER_OPERATION_NOT_ASSIGNED = 3;
        /// <summary>
        /// Status bytes run from 0 to 3 and then jump to 12 for METER_NOT_INSTALL; any other value
        /// matches none of these constants.
        /// </summary>
        public const byte METER_NOT_INSTALL = 12;
	}

	/// <summary>
	/// Each flag from DLS_FREE to DLS_DBL_SELECT is a distinct power of two, 32 in all, using every
	/// bit of a uint exactly once. They can therefore be combined with | and tested with &amp;, and
	/// DLS_NONE is the empty set.
	/// </summary>
	public static class LogicStatuses { 
        public const uint DLS_NONE = 0;
        public const uint DLS_FREE = 0x00000001;
        public const uint DLS_OPERATION_IN_PROGRESS = 0x00000002;
        public const uint DLS_OPERATION_IS_ASSIGNED = 0x00000004;
        public const uint DLS_OPERATION_IS_NOT_ASSIGNED = 0x00000008;
        public const uint DLS_IS_NOT_INSTALLED = 0x00000010;
        public const uint DLS_IS_NOT_REGISTRED = 0x00000020;
        public const uint DLS_IS_NOT_CONNECTED = 0x00000040;
        public const uint DLS_POWER_ENABLE = 0x00000080;
        public const uint DLS_ERROR_BIT = 0x00000100;
        public const uint DLS_EE_ERROR_BIT = 0x00000200;
        public const uint DLS_POWER_FAIL_BIT = 0x00000400;
        public const uint DLS_DB_INCST = 0x00000800;
        public const uint DLS_STANDART_MODE = 0x00001000;
        public const uint DLS_TRANSPARENT_MODE = 0x00002000;
        public const uint DLS_PROGRAMM_MODE = 0x00004000;
        public const uint DLS_LOGGING_MODE = 0x00008000;
        public const uint DLS_PRODUCTION_MODE = 0x00010000;
        public const uint DLS_CONFIGURATION_MODE = 0x00020000;
        public const uint DLS_INIT_MODE = 0x00040000;
        public const uint DLS_TIMEOUT = 0x00080000;
        public const uint DLS_EXCEPTION = 0x00100000;
        public const uint DLS_COMMUNICATION_ERROR = 0x00200000;
        public const uint DLS_SELECT = 0x00400000;
        public const uint DLS_SHOW_HW_STATUS = 0x00800000;
        public const uint DLS_BLIPPED = 0x01000000;
        public const uint DLS_FIND_IN_DB = 0x02000000;
        public const uint DLS_WARNING = 0x04000000;
        public const uint DLS_ACCESS_DENIED = 0x08000000;
        public const uint DLS_ERROR = 0x10000000;
        public const uint DLS_ERROR_ID = 0x20000000;
        public const uint DLS_ERROR_START_PROCESS = 0x40000000;
        /// <summary>
        /// 0x80000000 is the top bit, which fits a uint but not an int.
        /// </summary>
        public const uint DLS_DBL_SELECT = 0x80000000;
    };

	/// <summary>
	/// The members are implicitly numbered: CTSPinControl is 0 and Timeout is 1.
	/// </summary>
	public enum SlavePowerOffPollingType
	{
		CTSPinControl,
		Timeout
	}
}
