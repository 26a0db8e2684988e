/*
 * Drives a bridge board over IPMI by filling the shared delegate's fields and running its
 * ExecutionRoutine through the communication module on this device's index. Each public method
 * takes the lock on m_delegate.Synchro and stores a command offset from the enum below and a
 * command code. It also sets any payload in Request, MemAddress or MemValue, then calls Execute.
 * BuildRequest reads those same fields back, and the offset decides which of its branches formats
 * the frame. A transport failure becomes an IPMIOperationException with HardwareError, and a
 * non-zero board return code becomes one with an operation-specific code plus the protocol's code
 * and extra info; replies are read from Response.
 */
using System;
using System.Linq;
using CommunicationModule;
using Communication.Ports;
using Communication.Protocols.IPMI.Commands;

namespace Communication.Devices.Comtel
{
    /// <summary>
    /// Values are stored in CommandOffset and cast to a byte by BuildRequest as the IPMI command.
    /// IntTest serves as the start step and RdCypressBridge as the finish step of ProgramStart and
    /// IsCypressConnected, and ReadMasterData is used by both master read and write.
    /// </summary>
    public enum BoardBridgePredefinedOffsets:uint
    {
        CmdBr_PerformSetup = 26,
        CmdBr_IntTest = IPMICommand.IPMI_CMD_START_FIRMWARE_UPGRADE,
        CmdBr_PrgDataToISC_MCU = IPMICommand.IPMI_CMD_CONTINUE_FIRMWARE_UPGRADE,
        CmdBr_RdCypressBridge = IPMICommand.IPMI_CMD_FINISH_FIRMWARE_UPGRADE,
        CmdBr_ReadFW_DescriptionIPMI = IPMICommand.IPMI_CMD_READ_PROGRAM_VERSION,
        CmdBr_ReadBoardSignatures = IPMICommand.IPMI_CMD_READ_CHIPS_SIGNATURES,
        CmdBr_SwitchReset = IPMICommand.IPMI_CMD_SWITCH_IMC_ISC_RESET,
        CmdBr_ReadFRU = IPMICommand.IPMI_CMD_SPI_READ_ISC_EEPROM,
		CmdBr_ReadMasterData = IPMICommand.IPMI_CMD_MASTER_READ_WRITE,
    }

    // Класс для управления платой коммутации
    // В состав входит стойка из трёх плат: ЦБ, ПУ и коммутации
    // Плата коммутации предоставляет пересылку IPMI команд к адресам ЦБ и ПУ
    // Управление индивидуальными тестами доступно через команлы
    public class BoardBridge : DeviceEngine
    {
        public BoardBridge() : base()
        {
            // BuildRequest casts m_command to IPMICommand, so any other builder here would throw
            // InvalidCastException there.
            m_command = new IPMICommand();
        }

        // Считать версию Cypress
        public string ReadBridgeFirmwareVersion()
        {
            string ret = string.Empty;

            lock (m_delegate.Synchro)
            {
                m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_ReadFW_DescriptionIPMI;
                m_delegate.CmdCode = CommandSet.CmdCode_IPMI;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
                if (m_delegate.RetCode.Code != 0)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.Failed), 
                        new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

                if (m_delegate.Response.Length >= 4)
                {
                    ret = string.Format("{0}.{1}.{2}.{3}", m_delegate.Response[0], m_delegate.Response[1], m_delegate.Response[2], m_delegate.Response[3]);
                }
            }
            // Set outside the lock and only after the exchange succeeded; when an exception is
            // thrown Description keeps its previous value.
            Description = ret;
            return ret;
        }

        // Считать сигнатуры БСК и МСК
        public void ReadBoardSignatures(out uint imc_sig, out uint isc_sig)
        {
            lock (m_delegate.Synchro)
            {
                m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_ReadBoardSignatures;
                m_delegate.CmdCode = CommandSet.CmdCode_IPMI;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
                if (m_delegate.RetCode.Code != 0)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.WrongResponse), 
                        new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

                // Both outputs start at 0xFFFFFFFF, the not-valid marker, so a chip whose flag
                // byte is non-zero keeps that value.
                int not_valid = -1;
                imc_sig = (uint)not_valid;
                isc_sig = (uint)not_valid;
                // Response[0] and Response[7] act as validity flags, each followed by a three-byte
                // signature, most significant first: bytes 0x12, 0x34, 0x56 give 0x123456. The
                // reply must hold at least 11 bytes or indexing throws.
                if (m_delegate.Response[0] ==0)
                    imc_sig = (uint)(m_delegate.Response[1] << 16) + (uint)(m_delegate.Response[2] << 8) + (uint)(m_delegate.Response[3]);
                if (m_delegate.Response[7] == 0)
                    isc_sig = (uint)(m_delegate.Response[8] << 16) + (uint)(m_delegate.Response[9] << 8) + (uint)(m_delegate.Response[10]);
            }
        }

        // Проверить подключение интерфейса к Cypress
        public bool IsCypressConnected()
        {
            // All four exchanges run under one lock, so no other call on this delegate can come
            // between the start, the two data records and the finish.
            lock (m_delegate.Synchro)
            {
                m_delegate.CmdCode = CommandSet.CmdCode_IPMI;

                // короткое короткое замыкание для проверки подключения
                m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_IntTest;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
                if (m_delegate.RetCode.Code != 0)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.ProgrammingStartFailed), 
                        new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

                // Each fixed record already ends with the checksum ProgramData would append: its
                // bytes sum to 0 mod 256 (0x02+0x04+0xD0+0x30 = 0x106, and 0x06+0xFA = 0x100), so
                // it goes straight into Request.
                byte[] data = new byte[7] { 0x02, 0x00, 0x00, 0x04, 0xD0, 0x30, 0xFA };
                m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_PrgDataToISC_MCU;
                m_delegate.Request = data;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
                if (m_delegate.RetCode.Code != 0)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.ProgrammingFailed), 
                        new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

                byte[] data2 = new byte[7] { 0x02, 0x00, 0x00, 0x00, 0x00, 0x0C, 0xF2 };
                m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_PrgDataToISC_MCU;
                m_delegate.Request = data2;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
                // No exception is thrown on this step's return code; zero counts as the bridge
                // being present, anything else as absent.
                int cypress_present = m_delegate.RetCode.Code;

                // The finish step is sent in both cases; its return code is checked only when the
                // second record succeeded, otherwise false is returned without looking at it.
                m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_RdCypressBridge;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));

                if (cypress_present == 0)
                {
                    if (m_delegate.RetCode.Code != 0)
                        throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.ProgrammingCompleteFailed), 
                            new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
                    return true;
                }
                else
                    return false;
            }
        }

        // Переключить различных абонентов (ЦБ или ПУ) и выполнить сброс
        public void SwitchImcIscReset(bool is_imc)
        {
            lock (m_delegate.Synchro)
            {
                m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_SwitchReset;
                m_delegate.CmdCode = CommandSet.CmdCode_IPMI;
                // BuildRequest's last branch sends MemValue as the command's value: 0 when is_imc
                // is true, otherwise 1.
                m_delegate.MemValue = is_imc ? (ushort)0 : (ushort)1;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
                if (m_delegate.RetCode.Code != 0)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.Failed), 
                        new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
            }
        }

        // Старт процесса программирования
        public void ProgramStart(bool is_start)
        {
            lock (m_delegate.Synchro)
            {
                IPMIOperationResultCode ret_code;
                // The flag picks the start or the finish offset, and the error code thrown names
                // the same step. This method sets no MemValue, which BuildRequest's last branch
                // formats for these offsets.
                if (is_start)
                {
                    m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_IntTest;
                    ret_code = IPMIOperationResultCode.ProgrammingStartFailed;
                }
                else
                {
                    m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_RdCypressBridge;
                    ret_code = IPMIOperationResultCode.ProgrammingCompleteFailed;
                }
                m_delegate.CmdCode = CommandSet.CmdCode_IPMI;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
                if (m_delegate.RetCode.Code != 0)
                    throw new IPMIOperationException(new IPMIOperationResult(ret_code), 
                        new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
            }
        }

        // Запись данных
        // data - цельный буфер из одной или несколткльких строк с адресацией
        public void ProgramData(byte[] data)
        {
            lock (m_delegate.Synchro)
            {
                m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_PrgDataToISC_MCU;
                m_delegate.CmdCode = CommandSet.CmdCode_IPMI;
                // One extra byte holds a checksum, so n data bytes give an n + 1 byte request;
                // null data throws before any exchange.
                m_delegate.Request = new byte[data.Length + 1];

                byte check_sum = 0;
                for (int i = 0; i < data.Length; i++)
                {
                    m_delegate.Request[i] = data[i];
                    // Subtracting every byte leaves the two's complement of their sum, so the
                    // request bytes total 0 mod 256: {0x02,0x00,0x00,0x04,0xD0,0x30} gives 0xFA.
                    check_sum = (byte)(check_sum - data[i]);                    
                }
                m_delegate.Request[data.Length] = check_sum;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
                if (m_delegate.RetCode.Code != 0)
                    throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.ProgrammingFailed), 
                        new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
            }
        }

        // Прочитать область памяти FRU
        public byte[] ReadFRU()
        {
            lock (m_delegate.Synchro)
            {
                byte[] ret = new byte[256];
                m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_ReadFRU;
                m_delegate.CmdCode = CommandSet.CmdCode_IPMI;
                m_delegate.Request = new byte[3];

                // Sixteen reads of 16 bytes at offsets 0, 16, ..., 240 cover 256 bytes; each
                // request is {0, offset, 16}, and 240 is the largest offset, so it fits in a byte.
                for (int i = 0; i < 256; i+=16)
                {
                    m_delegate.Request[0] = 0;
                    m_delegate.Request[1] = (byte)i;
                    m_delegate.Request[2] = 16;
                    if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
                        throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
                    if (m_delegate.RetCode.Code != 0)
                        throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.ProgrammingFailed), 
                            new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

                    // Response[0] is skipped and bytes 1 to 16 are copied, so every reply must be
                    // at least 17 bytes; an error on any block throws and discards the blocks
                    // already read.
                    Array.Copy(m_delegate.Response, 1, ret, i, 16);
                }
                return ret;
            }
        }

		// Прочитать куски памяти из мастер-посылки
		public byte[] ReadMasterData(ushort address, ushort number)
		{
			lock (m_delegate.Synchro)
			{
				m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_ReadMasterData;
				// MemAddress and MemValue carry the start address and the count; Request is
				// cleared so BuildRequest appends no payload after the header.
				m_delegate.CmdCode = CommandSet.CmdCode_IPMIRead;
				m_delegate.MemAddress = address;
				m_delegate.MemValue = number;
				m_delegate.Request = null;
				if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
					throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
				if (m_delegate.RetCode.Code != 0)
					throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.Failed), 
						new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

				// The delegate's Response array is returned as it is; this method makes no copy.
				return m_delegate.Response;
			}
		}

		// Записать куски памяти в мастер-посылку
		public byte[] WriteMasterData(ushort address, byte[] data)
		{
			lock (m_delegate.Synchro)
			{
				// Same offset and command code as ReadMasterData; the only differences are
				// MemValue 0 and the data in Request, which BuildRequest appends after the header.
				m_comm_settings.CommandOffset = (uint)BoardBridgePredefinedOffsets.CmdBr_ReadMasterData;
				m_delegate.CmdCode = CommandSet.CmdCode_IPMIRead;
				m_delegate.MemAddress = address;
				m_delegate.MemValue = 0;
				m_delegate.Request = data;
				if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ModuleResult.Ok)
					throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.HardwareError));
				if (m_delegate.RetCode.Code != 0)
					throw new IPMIOperationException(new IPMIOperationResult(IPMIOperationResultCode.Failed), 
						new Protocols.IPMI.IPMIProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

				return m_delegate.Response;
			}
		}

        /// <summary>
        /// The frame layout is chosen by offset. Programming data and FRU reads send Request as the
        /// payload. Master read/write sends Addr.Value, the memory address and MemValue. Every
        /// other offset sends only MemValue. In each case the offset, cast to byte, is the command.
        /// </summary>
        protected override void BuildRequest(Protocols.ProtocolBase protocol)
        {
            if (m_comm_settings.CommandOffset == (uint)BoardBridgePredefinedOffsets.CmdBr_PrgDataToISC_MCU || m_comm_settings.CommandOffset == (uint)BoardBridgePredefinedOffsets.CmdBr_ReadFRU)
                protocol.RequestData = ((IPMICommand)m_command).BuildCommand(m_delegate.CmdCode, (byte)m_comm_settings.CommandOffset, m_delegate.Request);
			else if (m_comm_settings.CommandOffset == (uint)BoardBridgePredefinedOffsets.CmdBr_ReadMasterData)
			{
				protocol.RequestData = ((IPMICommand)m_command).BuildCommand(m_delegate.CmdCode, (byte)m_comm_settings.CommandOffset, (ushort)Addr.Value, m_delegate.MemAddress, m_delegate.MemValue);
				// A write carries its data after the master read/write header.
				if (m_delegate.Request != null)
					protocol.RequestData = protocol.RequestData.Concat(m_delegate.Request).ToArray();
			}
			else
				protocol.RequestData = ((IPMICommand)m_command).BuildCommand(m_delegate.CmdCode, (byte)m_comm_settings.CommandOffset, m_delegate.MemValue);
        }
    }
}
