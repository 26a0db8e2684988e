/*
 * Names the devices give to the existing module, port and protocol codes. Success is 0 in all of
 * them, so each success name compares with a ModuleResult as well as with an int code.
 */
using Communication.Ports;
using Communication.Protocols;
using CommunicationModule;

namespace Communication.Devices
{
    public static class ErrorCodes
    {
        /// <summary>
        /// The cast to int lets an enum member serve as a const int. SUCCESS,
        /// ExecutionRoutineResult.OK and ProtocolResultCode.None use the same cast, so all three
        /// hold the same number.
        /// </summary>
        public const int SUCCESS = (int)ModuleResult.Ok;
        /// <summary>
        /// This one code comes from the port layer, while the three below come from
        /// ProtocolResultBase. A code has to be compared with the name of the layer that produced
        /// it.
        /// </summary>
        public const int PORT_ALREADY_OPENED = IPortResult.STATUS_ALREADY_OPENED;
        public const int PROTOCOL_NOT_SUPPORTED = ProtocolResultBase.PROTOCOL_WRONG_PROTOCOL;
        public const int PORT_OPEN_ERROR = ProtocolResultBase.PROTOCOL_CANNOT_OPEN_COMMUNICATION;
        public const int PORT_CLOSE_ERROR = ProtocolResultBase.PROTOCOL_CANNOT_CLOSE_COMMUNICATION;
    }

    public static class ExecutionRoutineResult
    {
        public const int OK = (int)ModuleResult.Ok;
    }

    public static class ProtocolResultCode
    {
        public const int None = (int)ModuleResult.Ok;
    }

    /// <summary>
    /// ModbusOperationResult codes as ModbusDevice and BpCOP name them.
    /// </summary>
    public static class Errors
    {
        /// <summary>
        /// AnyCommunicationError has the same value as ModbusOperationResultCode.od_comm_failed,
        /// and WrongParameters has the same value as od_operation_arg_is_invalid. A result raised
        /// under one naming scheme therefore compares equal under the other.
        /// </summary>
        public const int AnyCommunicationError = ModbusOperationResult.CODE_WRONG_COMMUNICATION_MODULE_EX;
        public const int WrongParameters = ModbusOperationResult.CODE_INCORRECT_REQUEST_DATA_EX;
        public const int ListeningError = ModbusOperationResult.CODE_LISTEN_ERROR;
        public const int FastStreamReadingError = ModbusOperationResult.CODE_READ_FS_EX;
        /// <summary>
        /// ReadingError is the device-identification read code, not a code for every kind of read.
        /// </summary>
        public const int ReadingError = ModbusOperationResult.CODE_READ_DEVICE_IDENTIFICATION_EX;
        public const int GetInputRegistersError = ModbusOperationResult.CODE_READ_INPUT_REGISTER_EX;
        public const int GetHoldingRegistersError = ModbusOperationResult.CODE_READ_HOLDING_REGISTER_EX;
        public const int DiscreteItemsReedingError = ModbusOperationResult.CODE_READ_COILS_EX;
        public const int WritingError = ModbusOperationResult.CODE_WRITE_REGISTER_EX;
        public const int WritingCoilError = ModbusOperationResult.CODE_WRITE_COIL_EX;
        public const int WritingMultipleRegistersError = ModbusOperationResult.CODE_WRITE_MULTIPLE_REGISTERS_EX;
        /// <summary>
        /// ResetCOPError, EraseRegionError and WriteBlockError all have the value
        /// CODE_OPERATION_FAILED_EX, so the code alone does not tell which of the three operations
        /// failed.
        /// </summary>
        public const int ResetCOPError = ModbusOperationResult.CODE_OPERATION_FAILED_EX;
        public const int EraseRegionError = ModbusOperationResult.CODE_OPERATION_FAILED_EX;
        public const int WriteBlockError = ModbusOperationResult.CODE_OPERATION_FAILED_EX;
    }

    /// <summary>
    /// ModbusOperationResult codes as the LormeRex meters and trays and the scales name them.
    /// </summary>
    public static class ModbusOperationResultCode
    {
        public const int od_operation_not_supported = ModbusOperationResult.CODE_WRONG_COMMAND_TYPE_EX;
        public const int od_comm_failed = ModbusOperationResult.CODE_WRONG_COMMUNICATION_MODULE_EX;
        /// <summary>
        /// An argument-format mismatch is reported as the answer-verifying failure code.
        /// </summary>
        public const int od_args_format_not_match = ModbusOperationResult.CODE_ANSWER_VERIFYING_FAILED_EX;
        public const int od_operation_arg_is_invalid = ModbusOperationResult.CODE_INCORRECT_REQUEST_DATA_EX;
        /// <summary>
        /// od_read_failed and od_write_failed are the EEPROM read and write codes, whatever memory
        /// was being accessed.
        /// </summary>
        public const int od_read_failed = ModbusOperationResult.CODE_READ_EEPROM_EX;
        public const int od_write_failed = ModbusOperationResult.CODE_WRITE_EEPROM_EX;
    }
}
