/*
 * Builds Modbus request payloads and turns received payloads back into CommandInfo objects, for
 * the function codes that IsCommand accepts. The payload is the bytes after the address and
 * function code. BuildCommand writes the starting address and the count big-endian. ResponseSize
 * reads that count back from bytes 2 and 3 of the built request to tell the caller how many reply
 * bytes to wait for. IsRequest chooses between ParseRequest and ParseResponse by payload length.
 * The class holds no fields, so calls do not affect each other and their order does not matter.
 */
using System;
using System.Text;

namespace Communication.Protocols.Modbus.Commands
{
    /*
     * Функции протокола Modbus
     */
    public class ModbusCommands : ICommandSet
    {
        #region Команды протокола Modbus

        /// <summary>
        /// Команда: Чтение Дискретных выходов - двоичных 16
        /// </summary>
        public const byte READ_COILS = 0x01;
        /// <summary>
        /// Команда: Чтение Регистров хранения - 16 битных
        /// </summary>
        public const byte READ_HOLDING_REGISTERS = 0x03;
        /// <summary>
        /// Команда: Чтение Регистров ввода - 16 битные
        /// </summary>
        public const byte READ_INPUT_REGISTERS = 0x04;
        /// <summary>
        /// Команда: Запись Одного двоичного выхода
        /// </summary>
        public const byte WRITE_SINGLE_COIL = 0x05;
        /// <summary>
        /// Команда: Запись Одного Регистра хранения - 16 битного
        /// </summary>
        public const byte WRITE_SINGLE_REGISTER = 0x06;
        /// <summary>
        /// Команда: Запись значений Регистров хранения - 16 битных
        /// </summary>
        public const byte WRITE_MULTIPLE_REGISTERS = 0x10;
        /// <summary>
        /// Команда: Прочитать информацию устройства
        /// </summary>
        public const byte READ_DEVICE_IDENTIFICATION = 0x2B;

        /// <summary>
        /// Команда: Вывод информации на табло весов
        /// </summary>
        public const byte SCALES_DISPLAY_FRAME = 0x10;

        #endregion Команды протокола Modbus     

        /// <summary>
        /// Конструктор - заглушка
        /// </summary>
        public ModbusCommands() { }

        #region ICommandSet Members

        /// <summary>
        /// Проверяет команда протокола ModBus?
        /// </summary>
        public virtual bool IsCommand(byte cmd)
        {
            switch (cmd)
            {
                case READ_COILS:
                case READ_HOLDING_REGISTERS:
                case READ_INPUT_REGISTERS:
                case WRITE_SINGLE_COIL:
                case WRITE_SINGLE_REGISTER:
                // SCALES_DISPLAY_FRAME has the same value 0x10 as WRITE_MULTIPLE_REGISTERS, so it
                // is accepted through this case and cannot have a case of its own.
                case WRITE_MULTIPLE_REGISTERS:
                case READ_DEVICE_IDENTIFICATION:
                    return true;
                default:
                    break;
            }// switch

            return false;
        }// IsCommand()

        ///<summary>
        /// Проверяет является ли пакет запросом?
        /// </summary>
        public virtual bool IsRequest(byte cmd, byte[] raw_data)
        {
            //Проверяем запрос или ответ?
            if (raw_data == null)
            {
                // A missing payload is never treated as a request.
                return false;
            }
            else if (cmd == WRITE_MULTIPLE_REGISTERS)
            {
                // A multiple-register write request carries the nine bytes ParseRequest reads;
                // the reply is the address and count alone.
                return raw_data.Length >= 9;
            }
            else if (raw_data.Length <= 4)
            {
                // Payloads of zero to four bytes count as requests, matching the four-byte
                // address-and-count body built by BuildCommand; anything longer counts as a
                // response. A read request is always four bytes, so a shorter read payload is a
                // reply: its count byte and one or two data bytes.
                return raw_data.Length == 4 || (cmd != READ_COILS && cmd != READ_HOLDING_REGISTERS && cmd != READ_INPUT_REGISTERS);
            }

            return false;

        }// IsRequest()

        ///<summary>
        /// Разбор запроса
        /// </summary>
        ///<param name="addr">Сетевой адрес</param> 
        ///<param name="cmd">Код команды</param>
        ///<param name="raw_data">Данные запроса</param>        
        public virtual CommandInfo ParseRequest(byte addr, byte cmd, byte[] raw_data)
        {
            //Разберем запрос
            CommandInfo command_info = null;

            // For reads and single writes, the first four payload bytes are the big-endian address
            // and the count or value, so these commands need at least four bytes; e.g.
            // {0x00,0x10,0x00,0x02} gives MemAddress 0x0010 and MemSizeOrValue 2. Device
            // identification and multiple-register writes report zero for both fields, and device
            // identification never reads raw_data.
            ushort mem_addr = (ushort)((cmd == READ_DEVICE_IDENTIFICATION || cmd == WRITE_MULTIPLE_REGISTERS) ? 0x0000 : ((ushort)(raw_data[0] << 8 | raw_data[1])));
            ushort mem_size_or_value = (ushort)((cmd == READ_DEVICE_IDENTIFICATION || cmd == WRITE_MULTIPLE_REGISTERS) ? 0x0000 : ((ushort)raw_data[2] << 8 | raw_data[3]));

            byte[] data = null;

            // Only multiple-register writes carry data; for every other command Data stays null.
            if (cmd == WRITE_MULTIPLE_REGISTERS)
            {
                data = new byte[5];

                // Bytes 5 to 7 are read as packed two-digit decimal pairs, least significant pair
                // first, and combined into one six-digit number; e.g. 0x34, 0x12, 0x56 gives 34 +
                // 1200 + 560000 = 561234. The payload must hold at least nine bytes.
                int number = ((raw_data[5] & 0xF0) >> 4) * 10 + (raw_data[5] & 0x0F)
                          + ((raw_data[6] & 0xF0) >> 4) * 1000 + (raw_data[6] & 0x0F) * 100
                          + ((raw_data[7] & 0xF0) >> 4) * 100000 + (raw_data[7] & 0x0F) * 10000;

                // The number fills Data[0..3] in the machine's byte order as BitConverter gives
                // it, and byte 8 is copied unchanged into Data[4], so Data is always five bytes
                // here.
                Buffer.BlockCopy(BitConverter.GetBytes(number), 0, data, 0, sizeof(int));
                data[4] = raw_data[8];
            }// if

            //Отправляем результат
            command_info = new CommandInfo
            {
                NetAddress = addr,
                Code = cmd,
                IsRequest = true,
                MemAddress = mem_addr,
                MemSizeOrValue = mem_size_or_value,
                Data = data
            };

            return command_info;
        }// ParseRequest()

        ///<summary>
        /// Разбор ответа
        /// </summary>
        ///<param name="addr">Сетевой адрес</param> 
        ///<param name="cmd">Код команды</param>
        ///<param name="raw_data">Данные ответа</param>
        public virtual CommandInfo ParseResponse(byte addr, byte cmd, byte[] raw_data)
        {
            //Разберем ответ
            ushort mem_addr = 0x00;
            // The first reply byte is a byte count, and it is halved to give MemSizeOrValue: a
            // count of 4 gives 2. Every command except device identification therefore needs a
            // non-empty raw_data. MemAddress is always zero in a parsed reply.
            ushort mem_size_or_value = (ushort)((cmd == READ_DEVICE_IDENTIFICATION) ? 0x0000 : (raw_data[0] / 2));
            CommandInfo command_info = new CommandInfo
            {
                NetAddress = addr,
                Code = cmd,
                IsRequest = false,
                MemAddress = mem_addr,
                MemSizeOrValue = mem_size_or_value,
                Data = null
            };

            //В зависимости от команды разбираем ответ
            if (cmd == READ_INPUT_REGISTERS || cmd == READ_HOLDING_REGISTERS)
            {
                //Данные есть!
                command_info.Data = new ushort[mem_size_or_value];
                // Register i is built from reply bytes 2i+1 as the high byte and 2i+2 as the low
                // byte, after the count byte; e.g. {4, 0x12, 0x34, 0x56, 0x78} gives {0x1234,
                // 0x5678}.
                for (int i = 0; i < ((ushort[])command_info.Data).Length; i++)
                {
                    ((ushort[])command_info.Data)[i] = (ushort)((raw_data[2 * i + 0 + 2] << 0) | (raw_data[2 * i + 0 + 1] << 8));
                }// for
            }// if
            else if (cmd == READ_COILS)
            {
                //Данные есть
                command_info.Data = new byte[raw_data[0]];
                // For coils, Data receives as many packed bytes as the count byte states, copied
                // from index 1, while MemSizeOrValue still holds the halved count, so 3 coil bytes
                // give 1.
                for (int i = 0; i < ((byte[])command_info.Data).Length; i++)
                {
                    ((byte[])command_info.Data)[i] = raw_data[i + 1];
                }//for
            }// if
            else if (cmd == READ_DEVICE_IDENTIFICATION)
            {
                //Данные есть
                command_info.Data = new byte[raw_data.Length - 2];
                // Device identification keeps everything after the first two bytes as raw bytes.
                // Replies to writes and to other codes leave Data null.
                for (int i = 0; i < ((byte[])command_info.Data).Length; i++)
                {
                    ((byte[])command_info.Data)[i] = raw_data[i + 2];
                }//for
            }// if

            return command_info;
        }// ParseResponse()

        /// <summary>
        /// Тип команды (пока только MODBUS)
        /// </summary>
        public virtual CommandType CommandType
        {
            get { return CommandType.Modbus; }
        }

        /// <summary>
        /// Возвращает размер пакета ответа
        /// </summary>
        /// <remarks>
        /// Для ASCII - размер полного пакета
        /// Для MODBUS - размер пакета БЕЗ CRC16
        /// Для IPMI - размер пакета БЕЗ ContrSum
        /// Для POWERON3 - размер пакета БЕЗ CRC16
        /// Для POWERON4 - размер пакета БЕЗ CRC16
        /// </remarks>
        ///<param name="cmd">Команда</param>  
        ///<param name="inbuffer">Запрос</param>        
        ///<returns>Размер пакета</returns>
        public virtual int ResponseSize(byte cmd, byte[] inbuffer)
        {
            //Размер пакета ЗАВИСИТ от команд...
            switch (cmd)
            {
                // Register reads expect five bytes plus two per register, with the count taken
                // big-endian from bytes 2 and 3 of the request built by BuildCommand; e.g. a count
                // of 10 gives 5 + 20 = 25.
                case READ_HOLDING_REGISTERS:
                    {
                        // A missing request, or one shorter than four bytes, falls back to 4, the
                        // same size as an unknown code.
                        if (inbuffer == null || inbuffer.Length < 4) return 4;
                        int len = 5 + 2 * (inbuffer[2] << 8 | inbuffer[3] << 0);
                        return len;
                    }// case
                case READ_INPUT_REGISTERS:
                    {
                        if (inbuffer == null || inbuffer.Length < 4) return 4;
                        int len = 5 + 2 * (inbuffer[2] << 8 | inbuffer[3] << 0);
                        return len;
                    }// case
                // For coils the count is in bits and is rounded up to whole bytes: 10 coils give 1
                // + 1 = 2 bytes and a size of 7, and 16 coils give exactly 2 bytes and also 7.
                case READ_COILS:
                    {
                        if (inbuffer == null || inbuffer.Length < 4) return 4;
                        int bytes = inbuffer[2] << 8 | inbuffer[3] << 0;
                        int calcBytes = bytes / 8 + ((bytes % 8 == 0) ? 0 : 1);
                        int len = 5 + calcBytes;
                        return len;
                    }// case
                // The write commands always expect 8 bytes, whatever the request holds.
                case WRITE_SINGLE_COIL:
                    {
                        return 8;
                    }// case
                case WRITE_SINGLE_REGISTER:
                    {
                        return 8;
                    }// case
                case WRITE_MULTIPLE_REGISTERS:
                    {
                        return 8;
                    }// case
                // Device identification expects a fixed 10 bytes, independent of the request.
                case READ_DEVICE_IDENTIFICATION:
                    {
                        return 10;
                    }// case
                default:
                    {
                        return 4;
                    } //default
            }// switch
        }// ResponseSize()

        ///<summary>
        /// Построить команду
        /// </summary>
        ///<param name="cmd">Команда</param>
        ///<param name="mem_addr">Адрес в памяти</param>
        ///<param name="mem_size_or_value">Количество ячеек памяти или значение</param>        
        ///<returns>Построенная команда или null</returns>
        public virtual byte[] BuildCommand(byte cmd, ushort mem_addr, ushort mem_size_or_value)
        {
            byte[] data = null;

            // Every code other than device identification, including writes and unknown codes,
            // gets four big-endian bytes: the address, then the count or value. For example,
            // 0x0010 and 2 give {0x00,0x10,0x00,0x02}, so this overload never returns null.
            if (cmd == READ_DEVICE_IDENTIFICATION)
            {                
                // Only the low bytes are kept after the leading 0x0E, so mem_addr 0x0102 is sent
                // as 0x02.
                data = new byte[] { 0x0E, (byte)(0x00FF & mem_addr), (byte)(0x00FF & mem_size_or_value) };
            }// if
            else
            {
                //Строим пакет на основе результатов операции                
                data = new byte[]{(byte)((mem_addr >> 8) & 0x00FF), (byte)((mem_addr >> 0) & 0x00FF),
                              (byte)((mem_size_or_value >> 8) & 0x00FF), (byte)((mem_size_or_value >> 0) & 0x00FF)};
            }

            return data;
        }// BuildCommand()

        ///<summary>
        /// Построить команду
        /// </summary>
        ///<param name="cmd">Команда</param>
        ///<param name="mem_addr">Адрес в памяти</param>
        ///<param name="mem_data">Байты для записи</param>        
        ///<returns>Построенная команда или null</returns>
        public virtual byte[] BuildCommand(byte cmd, ushort mem_addr, byte[] mem_data)
        {
            if (mem_data == null) return null;

            // Only multiple-register writes are built here; any other code returns null, as does a
            // null mem_data.
            if (cmd == WRITE_MULTIPLE_REGISTERS)
            {
                // The register count is the byte length halved and rounded down, so both 4 and 5
                // bytes give 2 registers, while all the bytes are still copied.
                ushort mem_size_or_value = (ushort)(mem_data.Length / 2);

                // The body is a five-byte header (big-endian address, big-endian register count,
                // byte count) followed by the data; e.g. address 0x0001 with {0xAA,0xBB,0xCC,0xDD}
                // gives {0x00,0x01,0x00,0x02,0x04,0xAA,0xBB,0xCC,0xDD}.
                byte[] data = new byte[5 + mem_data.Length];
                data[0] = (byte)((mem_addr >> 8) & 0x00FF);
                data[1] = (byte)((mem_addr >> 0) & 0x00FF);
                data[2] = (byte)((mem_size_or_value >> 8) & 0x00FF);
                data[3] = (byte)((mem_size_or_value >> 0) & 0x00FF);
                // The byte count keeps only the low eight bits of the length, so a 256-byte array
                // is announced as 0.
                data[4] = (byte)mem_data.Length;
                for (int i = 0; i < mem_data.Length; i++) data[5 + i] = mem_data[i];

                return data;
            }// if

            //Иначе не определенная команда
            return null;
        }//BuildCommand()

        #endregion ICommandSet Members
    }// MODBUSCommands class    
}// Communication.Protocols.Modbus.Commands namespace
