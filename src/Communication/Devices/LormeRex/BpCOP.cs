/*
 * Drives a block-oriented flash command set: reset, erasing a region or segment by a one-byte
 * parameter, and reading or writing 16-byte blocks at a 16-bit address. Each public method fills
 * the shared m_delegate with a command code and data and runs DeviceEngine.ExecutionRoutine
 * through the communication layer. Failures raise ModbusOperationException in two tiers:
 * AnyCommunicationError when the execution itself fails, and a command-specific error carrying the
 * protocol code when the device result is not successful. BuildRequest turns the m_delegate fields
 * into the frame through BpISPCommands.
 */
using System;
using Communication.Protocols;
using Communication.Protocols.Modbus;
using Communication.Protocols.Modbus.Commands;
using Communication.Ports;

namespace Communication.Devices.LormeRex
{
    public class BpCOP : DeviceEngine
    {
        /// <summary>
        /// Number of data bytes per block for ReadBlock16 and WriteBlock16.
        /// </summary>
        public const int FLASH_FUFFER_SIZE = 16;

        public BpCOP()
            : base()
        {
            m_command = new BpISPCommands();
        }

        public void ResetCOP()
        {
            m_delegate.CmdCode = BpISPCommands.CMD_RESET_COP;

            // A non-success return means the exchange did not run; RetCode is inspected only after
            // this check passes.
            if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

            if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.ResetCOPError), 
                    new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
        }

        public void EraseRegion(byte prm)
        {
            m_delegate.CmdCode = BpISPCommands.CMD_ERASE_REGION;
            // The one-byte Request makes BuildRequest try the single-byte command form first.
            m_delegate.Request = new byte[1];
            m_delegate.Request[0] = prm;

            if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

            if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.EraseRegionError),
                    new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
        }

        public void EraseSegment(byte prm)
        {
            m_delegate.CmdCode = BpISPCommands.CMD_ERASE_SEGMENT;
            m_delegate.Request = new byte[1];
            m_delegate.Request[0] = prm;

            if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

            if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.EraseRegionError),
                    new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
        }

        public byte[] ReadBlock16(ushort address)
        {
            var data = new byte[FLASH_FUFFER_SIZE];
            m_delegate.CmdCode = BpISPCommands.CMD_READ_BLOCK;
            m_delegate.MemAddress = address;
            m_delegate.MemValue = FLASH_FUFFER_SIZE;
            // Clearing Request sends BuildRequest straight to the address form, with no data
            // bytes.
            m_delegate.Request = null;

            if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

            if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.EraseRegionError), 
                    new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

            // The first two response bytes are skipped and the next 16 are returned; a response
            // shorter than 18 bytes makes Array.Copy throw.
            Array.Copy(m_delegate.Response, 2, data, 0, FLASH_FUFFER_SIZE);
            return data;
        }

        public void WriteBlock16(ushort address, byte[] data)
        {
            // Null or short input is rejected before anything is sent. Only the first 16 bytes are
            // sent, so a 20-byte array has bytes 16 to 19 ignored.
            if (data == null || data.Length < FLASH_FUFFER_SIZE)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.WrongParameters));

            m_delegate.CmdCode = BpISPCommands.CMD_WRITE_BLOCK;
            m_delegate.MemAddress = address;
            m_delegate.MemValue = FLASH_FUFFER_SIZE;

            m_delegate.Request = new byte[m_delegate.MemValue];
            Array.Copy(data, 0, m_delegate.Request, 0, FLASH_FUFFER_SIZE);

            if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

            if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.WriteBlockError), 
                    new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
        }

        /// <summary>
        /// Создает запрос для протокола
        /// </summary>
        /// <param name="protocol">Протокол обработки</param>
        protected override void BuildRequest(ProtocolBase protocol)
        {
            if (m_delegate.Request != null && m_delegate.Request.Length > 0)
            {
                // A non-empty Request first tries the single-byte form with Request[0]. A write
                // also lands here with its 16-byte Request, so its address-and-data frame is built
                // only when this form returns null for that command.
                protocol.RequestData = (m_command as BpISPCommands).BuildCommand(m_delegate.CmdCode, m_delegate.Request[0]);
                if (protocol.RequestData != null)
                    return;
            }
            // Reached with a null or empty Request, or when the single-byte form did not apply;
            // MemAddress is widened to uint for the address form.
            protocol.RequestData = (m_command as BpISPCommands).BuildCommand(m_delegate.CmdCode, (uint)m_delegate.MemAddress, m_delegate.Request);
        }
    }
}
