/*
 * Exposes Modbus master operations on one device: register, coil and identification reads, single
 * and multiple writes, listening, and fast-stream frames. Each operation locks m_delegate.Synchro
 * and fills the shared m_delegate with a function code, an address, and a value or data. It then
 * runs DeviceEngine.ExecutionRoutine through the communication layer and throws
 * ModbusOperationException on a failed execution or an unsuccessful protocol result before
 * decoding m_delegate.Response. Register reads above MaxRegistersToRead are split into several
 * requests. Fast-stream mode is set on the protocol object itself, and the code remembered there
 * becomes the command for ReadFSFrame.
 */
using System;
using Communication.Protocols;
using Communication.Protocols.Modbus;
using Communication.Protocols.Modbus.Commands;
using Communication.Ports;

namespace Communication.Devices
{
    /// <summary>
    /// Устройство использующее протокол MODBUS
    /// </summary>
    public class ModbusDevice : DeviceEngine
    {
        /// <summary>
        /// Object ids passed as object_id to ReadDeviceIdentification.
        /// </summary>
        public const byte ID_VENDOR_NAME = 0x00;
        public const byte ID_PRODUCT_CODE = 0x01;
        public const byte ID_MAJOR_MINOR_REVISION = 0x02;
        public const byte ID_VENDOR_URL = 0x03;
        public const byte ID_PRODUCT_NAME = 0x04;
        public const byte ID_MODEL_NAME = 0x05;
        public const byte ID_USER_APPLICATION_NAME = 0x06;

        /// <summary>
        /// Default per-request register limit; 125 is the largest count a standard Modbus register
        /// read allows.
        /// </summary>
        private const int MAX_REG_TO_READ = 125;

        /// <summary>
        /// Chunk size for ReadInputRegisters and ReadHoldingRegisters. A caller may lower it, but
        /// it must stay above zero or the chunking loop never advances, and it must fit a ushort.
        /// </summary>
        public int MaxRegistersToRead { set; get; }
        //Код активного режима Fast Stream, Byte.MaxValue если режим не активен
        private byte m_active_fast_stream_code = Byte.MaxValue;
        /// <summary>
        /// Конструктор по умолчанию
        /// </summary>
        public ModbusDevice()
            : base()
        {
            m_command = new ModbusCommands();
            MaxRegistersToRead = MAX_REG_TO_READ;
        }

        public CommandInfo Listen()
        {
            // The whole exchange and the parsing run under one lock, so no other operation changes
            // m_delegate in between.
            lock (m_delegate.Synchro)
            {
                // The default address goes out first. In Listener mode, ExecutionRoutine
                // overwrites m_address with the address seen on the line, which is then used for
                // parsing. The device address stays changed after Listen returns.
                m_address.Value = ProtocolBase.DEFAULT_ADDRESS;
                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));
                if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.ListeningError), 
                        new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
                // IsRequest, set by ExecutionRoutine in Listener mode, decides whether the
                // captured frame is parsed as a request or as a response.
                return m_delegate.IsRequest ? m_command.ParseRequest((byte)m_address.Value, m_delegate.CmdCode, m_delegate.Request) :
                    m_command.ParseResponse((byte)m_address.Value, m_delegate.CmdCode, m_delegate.Response);
            }
        }

        public void BeginReadingFastStream(byte fs_code, int sample_size, int period_ms)
        {
            // The callback changes the protocol object directly, so the protocol must be a
            // ModbusProtocol; no frame is exchanged here.
            this.Communication.Value.Execute(this.Communication.Key, (port, protocol) => 
            {
                var p = protocol as ModbusProtocol;
                p.Mode = ProtocolMode.FastStream;
                p.m_fs_data.is_initialized = false;
                p.m_fs_data.fs_code = fs_code;
                p.m_fs_data.frame_size = sample_size;
                p.m_fs_data.frame_period_ms = period_ms;
            });
            // Stored only after the protocol was switched; ReadFSFrame uses it as its command
            // code.
            m_active_fast_stream_code = fs_code;
        }

        public void EndReadingFastStream()
        {
            this.Communication.Value.Execute(this.Communication.Key, (port, protocol) => 
            {
                // Switching back to Master returns ExecutionRoutine to plain request/response
                // handling.
                protocol.Mode = ProtocolMode.Master;
            });
            m_active_fast_stream_code = Byte.MaxValue;
        }

        /// <summary>
        /// Считывает фрейм данных полученных при работе устройства в режиме Fast Stream
        /// </summary>
        /// <param name="queued">Признак того что очередной пакет данных отсутвует и не будет повторения</param>
        /// <returns>Данные полученных из Fast Stream</returns>
        public byte[] ReadFSFrame(out bool queued)
        {
            lock (m_delegate.Synchro)
            {
                // Before BeginReadingFastStream or after EndReadingFastStream, this is
                // Byte.MaxValue.
                m_delegate.CmdCode = m_active_fast_stream_code;
                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));
                // NextDataNotReady is accepted alongside success and is reported through queued
                // instead of an exception.
                if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull &&
                    m_delegate.RetCode.Code != ModbusProtocolResult.NextDataNotReady)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.FastStreamReadingError), 
                        new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

                queued = (m_delegate.RetCode.Code == ModbusProtocolResult.NextDataNotReady);
                if (m_delegate.Response != null)
                {
                    // A copy is returned, detached from the buffer shared through m_delegate.
                    var rcvBuf = new byte[m_delegate.Response.Length];
                    Array.Copy(m_delegate.Response, 0, rcvBuf, 0, m_delegate.Response.Length);
                    return rcvBuf;
                }
                return null;
            }
        }

        public string ReadDeviceIdentification(byte object_id)
        {
            string description = String.Empty;
            lock (m_delegate.Synchro)
            {
                m_delegate.CmdCode = ModbusCommands.READ_DEVICE_IDENTIFICATION;
                m_delegate.MemAddress = 0x04;
                m_delegate.MemValue = object_id;
                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));
                if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.ReadingError), 
                        new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

                // Bytes from index 8 to the end are taken as the text, one character per byte; a
                // response of 8 bytes or fewer gives an empty string.
                for (var i = 8; i < m_delegate.Response.Length; i++)
                    description += ((char)m_delegate.Response[i]).ToString();
            }
            Description = description;
            return description;
        }

        /// <summary>
        /// Читает входные регистры устройства
        /// </summary>
        /// <param name="address">Адрес в памяти устройства</param>
        /// <param name="reg_number">Число читаемых входных регистров</param>
        /// <returns>Прочитанные данные</returns> 
        public ushort[] ReadInputRegisters(
            ushort address,
            ushort reg_number)
        {
            // A zero count is rejected; without this check the loop below would send nothing and
            // return an empty array.
            if (reg_number == 0)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.WrongParameters));

            var data = new ushort[reg_number];
            var processed = 0;
            while (reg_number > 0)
            {
                // Each request covers at most MaxRegistersToRead registers. With the default 125,
                // a read of 300 registers at address 10 becomes reads of 125 at 10, 125 at 135,
                // and 50 at 260.
                ushort reg_to_process = reg_number;
                if (reg_number > MaxRegistersToRead)
                    reg_to_process = (ushort)MaxRegistersToRead;

                // The lock covers one chunk, so another operation can run between chunks of the
                // same read.
                lock (m_delegate.Synchro)
                {
                    m_delegate.CmdCode = ModbusCommands.READ_INPUT_REGISTERS;
                    m_delegate.MemAddress = address;
                    m_delegate.MemValue = reg_to_process;

                    if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                        throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

                    if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                        throw new ModbusOperationException(new ModbusOperationResult(Errors.GetInputRegistersError), 
                            new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

                    // The first response byte is skipped, and each following pair is one
                    // big-endian register stored after those already processed. The loop stops at
                    // the end of the data or of the response, so a short response leaves zeros.
                    for (int i = 0, k = 1; i < data.Length - processed && k < m_delegate.Response.Length - 1; i++, k += 2)
                    {
                        data[i + processed] = (ushort)((m_delegate.Response[k] << 8) | m_delegate.Response[k + 1]);
                    }
                }

                // address is a ushort, so a read that runs past 65535 wraps: 65500 plus 125 gives
                // 89.
                processed += reg_to_process;
                address += reg_to_process;
                reg_number -= reg_to_process;
            }
            return data;
        }

        /// <summary>
        /// Читает обычные регистры устройства
        /// </summary>
        /// <param name="address">Адрес в памяти устройства</param>
        /// <param name="reg_number">Число читаемых регистров</param>
        /// <returns>Прочитанные данные</returns> 
        public ushort[] ReadHoldingRegisters(
            ushort address,
            ushort reg_number)
        {
            if (reg_number == 0)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.WrongParameters));

            // Chunking, locking and decoding follow ReadInputRegisters; only the function code and
            // the error code differ.
            var data = new ushort[reg_number];
            var processed = 0;
            while (reg_number > 0)
            {
                ushort reg_to_process = reg_number;
                if (reg_number > MaxRegistersToRead)
                    reg_to_process = (ushort)MaxRegistersToRead;

                lock (m_delegate.Synchro)
                {
                    m_delegate.CmdCode = ModbusCommands.READ_HOLDING_REGISTERS;
                    m_delegate.MemAddress = address;
                    m_delegate.MemValue = reg_to_process;

                    if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                        throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

                    if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                        throw new ModbusOperationException(new ModbusOperationResult(Errors.GetHoldingRegistersError), 
                            new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

                    for (int i = 0, k = 1; i < data.Length - processed && k < m_delegate.Response.Length - 1; i++, k += 2)
                    {
                        data[i + processed] = (ushort)((m_delegate.Response[k] << 8) | m_delegate.Response[k + 1]);
                    }
                }

                processed += reg_to_process;
                address += reg_to_process;
                reg_number -= reg_to_process;
            }
            return data;
        }

        /// <summary>
        /// Считывает регистры (battery saving)
        /// </summary>
        /// <param name="address">Адрес</param>
        /// <param name="coils_number">Число регистров</param>
        public byte[] ReadCoils(
            ushort address,
            ushort coils_number)
        {
            if (coils_number == 0)
                throw new ModbusOperationException(new ModbusOperationResult(Errors.WrongParameters));

            // One bit per coil, rounded up to whole bytes: 10 or 16 coils need 2 bytes, and 17
            // coils need 3.
            var data = new byte[(coils_number / 8 + (coils_number % 8 == 0 ? 0 : 1))];
            lock (m_delegate.Synchro)
            {
                m_delegate.CmdCode = ModbusCommands.READ_COILS;
                m_delegate.MemAddress = address;
                m_delegate.MemValue = coils_number;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

                if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.DiscreteItemsReedingError), 
                        new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));

                // Packed coil bytes are copied from index 1 of the response, bounded by both array
                // lengths.
                for (int i = 0, k = 1; i < data.Length && k < m_delegate.Response.Length; i++, k++)
                {
                    data[i] = m_delegate.Response[k];
                }
            }
            return data;
        }

        /// <summary>
        /// Записывает регистры
        /// </summary>
        /// <param name="address">Адрес</param>
        /// <param name="value">Данные записи</param>
        public void WriteRegister(
            ushort address,
            ushort value)
        {
            lock (m_delegate.Synchro)
            {
                m_delegate.CmdCode = ModbusCommands.WRITE_SINGLE_REGISTER;
                m_delegate.MemAddress = address;
                m_delegate.MemValue = value;

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

                if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.WritingError), 
                        new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
            }
        }

        /// <summary>
        /// Записывает coil (battery save)
        /// </summary>
        /// <param name="address">Адрес</param>
        /// <param name="state">Данные записи</param>
        public void WriteCoil(
            ushort address,
            bool state)
        {
            lock (m_delegate.Synchro)
            {
                m_delegate.CmdCode = ModbusCommands.WRITE_SINGLE_COIL;
                m_delegate.MemAddress = address;
                // 0xFF00 switches the coil on and 0x0000 switches it off, the two values the
                // Modbus write-single-coil function accepts.
                m_delegate.MemValue = (ushort)(state ? 0xFF00 : 0x0000);

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

                if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.WritingCoilError), 
                        new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
            }
        }

        /// <summary>
        /// Записывает регистры
        /// </summary>
        /// <param name="address">Адрес</param>
        /// <param name="data">Данные записи</param>
        public void WriteMultipleRegisters(
            ushort address,
            ushort[] data)
        {
            lock (m_delegate.Synchro)
            {
                m_delegate.CmdCode = ModbusCommands.WRITE_MULTIPLE_REGISTERS;
                m_delegate.MemAddress = address;

                // Each register becomes two bytes, high byte first: 0x1234 is sent as 0x12, 0x34.
                // data must not be null. The register count is carried by the Request length, and
                // MemValue is not set here.
                m_delegate.Request = new byte[2 * data.Length];
                for (int i = 0; i < data.Length; i++)
                {
                    m_delegate.Request[i * 2] = (byte)((data[i] >> 8) & 0xFF);
                    m_delegate.Request[i * 2 + 1] = (byte)(data[i] & 0xFF);
                }

                if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ErrorCodes.SUCCESS)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.AnyCommunicationError));

                if (m_delegate.RetCode.Code != ModbusProtocolResult.Successfull)
                    throw new ModbusOperationException(new ModbusOperationResult(Errors.WritingMultipleRegistersError), 
                        new ModbusProtocolResult(m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
            }
        }

        /// <summary>
        /// Создает запрос для протокола
        /// </summary>
        /// <param name="protocol">Протокол обработки</param>
        protected override void BuildRequest(ProtocolBase protocol)
        {
            // The data form built from Request is tried first. When it returns null for the
            // command, the frame is built from MemAddress and MemValue instead.
            protocol.RequestData = (m_command as ModbusCommands).BuildCommand(m_delegate.CmdCode, m_delegate.MemAddress, m_delegate.Request);
            if (protocol.RequestData == null)
                protocol.RequestData = (m_command as ModbusCommands).BuildCommand(m_delegate.CmdCode, m_delegate.MemAddress, m_delegate.MemValue);
        }
    }
}
