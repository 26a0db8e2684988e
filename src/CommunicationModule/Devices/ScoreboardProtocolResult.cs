/*
 * Gives Scoreboard outcomes the numeric codes 1 to 12 on top of ProtocolResultBase, whose
 * PROTOCOL_OK is the success value. ScoreboardResult exposes four of these codes under shorter
 * names. The int constructor stores a code in the inherited m_result, clamping any code above the
 * last known one.
 */
using Communication.Protocols;

namespace CommunicationModule.Devices
{
    public class ScoreboardProtocolResult : ProtocolResultBase
    {
        // 0 is PROTOCOL_OK, so this failure takes the number after the last code.
        public const int CANNOT_OPEN_COM_PORT = 12;
        public const int WRONG_PROTOCOL = 1;
        public const int BUS_OCCUPIED = 2;
        public const int UNABLE_WRITE_BLOCK = 3;
        public const int COMMAND_SELECT_SCOREBOARD_COMPLETED_UNSUCCESSFULLY = 4;
        public const int COMMAND_SELECT_SCOREBOARD_COMPLETED_SUCCESSFULLY = 5;
        public const int DATA_WAS_SEND_SUCCESSFULLY = 6;
        public const int DATA_WAS_SEND_UNSUCCESSFULLY = 7;
        public const int WRONG_COMMUNICATION_MODULE = 8;
        public const int DATA_WAS_ALREADY_SEND = 9;
        public const int OPTIONAL_COMMAND_WAS_SEND_UNSUCCESSFULLY = 10;
        public const int INVALID_OPTIONAL_COMMAND = 11;
        /// <summary>
        /// Holds the highest known code, which equals CANNOT_OPEN_COM_PORT, so clamping turns every
        /// too-large code into that failure.
        /// </summary>
        private int m_last_code = CANNOT_OPEN_COM_PORT;

        /// <summary>
        /// The outcomes ScoreboardProtocol reports, among the codes above; success is PROTOCOL_OK.
        /// </summary>
        public static class ScoreboardResult
        {
            public const int Ok = PROTOCOL_OK;
            public const int WrongCommand = INVALID_OPTIONAL_COMMAND;
            /// <summary>
            /// PortError has the value 2, the same as BUS_OCCUPIED.
            /// </summary>
            public const int PortError = BUS_OCCUPIED;
            public const int SendFailed = DATA_WAS_SEND_UNSUCCESSFULLY;
        }

        public ScoreboardProtocolResult()
        { }

        public ScoreboardProtocolResult(int code)
        {
            // For example, code 20 is stored as 12 while 5 passes unchanged; negative codes are
            // not clamped.
            if (code > m_last_code)
            {
                m_result = m_last_code;
            }
            else
            {
                m_result = code;
            }

            // Every coded result starts with empty additional info.
            m_add_info = string.Empty;
        }
    }
}
