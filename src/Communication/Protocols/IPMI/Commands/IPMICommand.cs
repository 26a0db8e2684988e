/*
 * Builds payloads for the board-management and firmware-upgrade commands declared here, and tells
 * the caller how many reply bytes to expect for each. IsFunction checks the net function byte and
 * IsCommand checks the command byte. One of three BuildCommand overloads then builds the payload,
 * chosen by what the command carries: a single value, a master read/write block, or a ready-made
 * byte array. ResponseSize adds the fixed IPMI_SERIAL_SERVICE_DATA_LENGTH of 10 to each reply's
 * payload length, and where the length varies it reads it back from byte 2 of the built request.
 * Request and response parsing throw NotSupportedException.
 */
using Communication.Ports;
using Communication.Protocols;
using Communication.Protocols.Modbus.Commands;
using System;

namespace Communication.Protocols.IPMI.Commands
{
    /// <summary>
    /// Класс Протокола IPMI
    /// 
    /// Команды NETFN_FW в файле NetFunctions.h и ниже все #defines
    /// </summary>
    public class IPMICommand : ICommandSet
    {
        /// <summary>
        /// Размер блока данных IPMI, не считая числа типа int
        /// </summary>
        public const int IPMI_SERIAL_SERVICE_DATA_LENGTH = 10;

        /// <summary>
        /// IPMI-функция приложения
        /// </summary>
        public const byte IPMI_NETFN_APP = 0x06;
        /// <summary>
        /// IPMI-функция прошивки
        /// </summary>
        public const byte IPMI_NETFN_FW = 0x08;

        /// <summary>
        /// IPMI-команда. Запуск прошивки Cypress PSoC Flash по последовательному интерфейсу
        /// </summary>
        public const byte IPMI_CMD_START_FIRMWARE_UPGRADE = 0x1b;
        /// <summary>
        /// IPMI-команда. Команда продолжить прошивку ФПЧ ИРТ1
        /// </summary>
        public const byte IPMI_CMD_CONTINUE_FIRMWARE_UPGRADE = 0x1c;
        /// <summary>
        /// IPMI-команда. Конец прошивки ФПЧ ИРТ1
        /// </summary>
        public const byte IPMI_CMD_FINISH_FIRMWARE_UPGRADE = 0x1e;

        /// <summary>
        /// IPMI-команда. Чтение ОЗУ на разъеме ISC
        /// </summary>
        public const byte IPMI_CMD_SPI_READ_ISC_EEPROM = 0x20;
        /// <summary>
        /// IPMI-команда. Запись ОЗУ на разъеме ISC
        /// </summary>
        public const byte IPMI_CMD_SPI_WRITE_ISC_EEPROM = 0x21;
        /// <summary>
        /// IPMI-команда. Чтение сигнатур
        /// </summary>
        public const byte IPMI_CMD_READ_CHIPS_SIGNATURES = 0x22;
        /// <summary>
        /// IPMI-команда. Чтение версии прошивки
        /// </summary>
        public const byte IPMI_CMD_READ_PROGRAM_VERSION = 0x23;

        /// <summary>
        /// IPMI-команда. Запуск/Остановка ФПЧ ИРТ1
        /// </summary>
        public const byte IPMI_CMD_ON_OR_OFF_PWM_GENERATOR = 0x24;

        /// <summary>
        /// IPMI-команда. Снятие сброса с ИМС и ФП
        /// </summary>
        public const byte IPMI_CMD_SWITCH_IMC_ISC_RESET = 0x25;
        /// <summary>
        /// IPMI-команда. Мастер чтения/записи
        /// </summary>
        public const byte IPMI_CMD_MASTER_READ_WRITE = 0x52;

        #region Конструктор

        /// <summary>
        /// Конструктор
        /// </summary>
        public IPMICommand() { }
        #endregion Конструктор

        /// <summary>
        /// Проверяет идентификатор ф-и (IPMI_NETFN_APP или IPMI_NETFN_FW)?
        /// </summary>
        /// <param name="fn">Функция</param>
        /// <returns>Да - функция, нет - не функция</returns>
        public virtual bool IsFunction(byte fn)
        {
            // Only the application (0x06) and firmware (0x08) net functions are recognised.
            if (fn == IPMICommand.IPMI_NETFN_APP || fn == IPMICommand.IPMI_NETFN_FW) return true;
            return false;
        }

        /// <summary>
        /// Проверяет код команды
        /// </summary>
        /// <param name="cmd">Команда</param>
        /// <returns>Да - команда, нет - не команда</returns>
        public virtual bool IsCommand(byte cmd)
        {
            // The ten command codes listed are accepted whatever the net function; IsFunction is a
            // separate check.
            switch (cmd)
            {
                case IPMI_CMD_START_FIRMWARE_UPGRADE:
                case IPMI_CMD_CONTINUE_FIRMWARE_UPGRADE:
                case IPMI_CMD_FINISH_FIRMWARE_UPGRADE:
                case IPMI_CMD_SPI_READ_ISC_EEPROM:
                case IPMI_CMD_SPI_WRITE_ISC_EEPROM:
                case IPMI_CMD_READ_CHIPS_SIGNATURES:
                case IPMI_CMD_READ_PROGRAM_VERSION:
                case IPMI_CMD_ON_OR_OFF_PWM_GENERATOR:
                case IPMI_CMD_SWITCH_IMC_ISC_RESET:
                case IPMI_CMD_MASTER_READ_WRITE:
                    return true;
                default:
                    break;
            }// switch

            return false;
        }// IsCommand()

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
        ///<param name="fn">Функция ipmi</param> 
        ///<param name="cmd">Команда</param>  
        ///<param name="inbuffer">Запрос</param>        
        ///<returns>Размер пакета</returns>
        public virtual int ResponseSize(byte fn, byte cmd, byte[] inbuffer)
        {
            // The size depends on cmd alone unless the request carries a length, and each result
            // is the payload plus IPMI_SERIAL_SERVICE_DATA_LENGTH; e.g. the program version gives
            // 14 + 10 = 24.
            switch (cmd)
            {
                case IPMI_CMD_READ_PROGRAM_VERSION:
                    return 14 + IPMI_SERIAL_SERVICE_DATA_LENGTH;
                // The chip signatures reply has 31 payload bytes, 41 in all.
                case IPMI_CMD_READ_CHIPS_SIGNATURES:
                    return 31 + IPMI_SERIAL_SERVICE_DATA_LENGTH;
                // The total is fixed at 14, whatever record is being sent.
                case IPMI_CMD_CONTINUE_FIRMWARE_UPGRADE:
                    // Байт типа данных + байт длинны данных + данные + контрольная сумма
                    // Вызывается из Cypress.cs
                    return 4 + IPMI_SERIAL_SERVICE_DATA_LENGTH;
                // The length comes from request byte 2, which the five-argument BuildCommand fills
                // with the low byte of value, so value 16 gives 26. Without a request the size is
                // 0.
                case IPMI_CMD_MASTER_READ_WRITE:
                    if (inbuffer != null) return inbuffer[2] + IPMI_SERIAL_SERVICE_DATA_LENGTH;
                    else return 0;
                // For SPI EEPROM reads, the request is the caller's array passed through by
                // BuildCommand, and its byte 2 sets the length, so it must hold at least three
                // bytes.
                case IPMI_CMD_SPI_READ_ISC_EEPROM:
                    return inbuffer[2] + IPMI_SERIAL_SERVICE_DATA_LENGTH;
                // The PWM generator command has no reply size here and always throws
                // NotSupportedException.
                case IPMI_CMD_ON_OR_OFF_PWM_GENERATOR:                    
                    throw new NotSupportedException();                                   
                // Start, finish, reset switching and any unlisted command expect only the fixed
                // ten bytes.
                default:
                    break;
            }// switch

            //Стандартно
            return IPMI_SERIAL_SERVICE_DATA_LENGTH;
        }// ResponseSize()

        /// <summary>
        /// Построить команду с ООООЧЕНЬ особенными номерами. Хз почему COM ОООООЧЕЕЕООООООООООНЬЬЬЬЬЬЬЬЬ ОООООООООООСССССССССССБЕЕЕЕЕЕЕНН не инкапсулирует так, как это сделано в командах выше. Объекты от разных команд можно даже из одного класса типо получать, а в ком все сложно, по месту использования и по тому откуда пришли элементы функции. Работает - ну нафиг не надо. 
        /// </summary>
        /// <param name="fn">Функция</param>
        /// <param name="cmd">Команда</param>
        /// <param name="value">Значение настройки: 
        ///     1 - запустить PWM - генератор
        ///     0 - остановить PWM - генератор; 
        ///     1 - Сброс ФП ИРТ-1, 2 - Сброс ИМС ИРТ-1, 3 - Снятие сброс с ФП, 4 - Снятие сброса с ИМС</param>
        ///<returns>Построенная команда или null</returns>
        public virtual byte[] BuildCommand(byte fn, byte cmd, ushort value)
        {
            // Reading the version or signatures and starting or finishing an upgrade carry no
            // payload and return null. Reset switching sends one byte, the low eight bits of
            // value. Every other command, PWM included, throws NotSupportedException.
            if (cmd == IPMI_CMD_READ_PROGRAM_VERSION || cmd == IPMI_CMD_READ_CHIPS_SIGNATURES || cmd == IPMI_CMD_START_FIRMWARE_UPGRADE
                || cmd == IPMI_CMD_FINISH_FIRMWARE_UPGRADE ) return null;
            else if (cmd == IPMI_CMD_SWITCH_IMC_ISC_RESET) return new byte[] { (byte)value };
            else throw new NotSupportedException();
        }// BuildCommand()    

        /// <summary>
        /// Построить команду. Снова особенный!!
        /// </summary>
        /// <returns>Построенная команда или null</returns>
        public virtual byte[] BuildCommand(byte fn, byte cmd, ushort offset, ushort address, ushort value)
        {
            // Only master read/write is built here, as five bytes: a fixed 0x05, the low byte of
            // offset, the low byte of value, then the address big-endian, e.g. address 0x1234
            // gives 0x12, 0x34 in the last two bytes.
            if (cmd == IPMI_CMD_MASTER_READ_WRITE)
            {
                byte[] data = new byte[5];
                data[0] = 0x05;
                data[1] = (byte)(offset & 0x00FF);
                // ResponseSize reads this byte back as the reply's payload length.
                data[2] = (byte)(value);
                data[3] = (byte)((address >> 8) & 0x00FF);
                data[4] = (byte)((address >> 0) & 0x00FF);
                return data;
            }// if
            else
            {
                throw new NotSupportedException();
            }

        }// BuildCommand()

        /// <summary>
        /// Построить команду
        /// </summary>
        ///<param name="fn">Функция</param>
        ///<param name="cmd">Команда</param>
        ///<param name="data">Данные команды</param>
        ///<returns>Построенная команда или null</returns>
        public virtual byte[] BuildCommand(byte fn, byte cmd, byte[] data)
        {
            // Continue-upgrade and SPI EEPROM read return the caller's array itself, not a copy,
            // so later changes to that array alter the command; a null array comes back as null.
            if (cmd == IPMI_CMD_CONTINUE_FIRMWARE_UPGRADE
                || cmd == IPMI_CMD_SPI_READ_ISC_EEPROM)
                return data;
            // Any other command throws.
            throw new NotSupportedException();
        }// BuildCommand()

        #region ICommandSet Members

        /// <summary>
        /// The ICommandSet parsing members always throw NotSupportedException, so IPMI requests and
        /// replies cannot be classified or parsed through this class.
        /// </summary>
        public bool IsRequest(byte cmd, byte[] raw_data)
        {
            throw new NotSupportedException();
        }

        public CommandInfo ParseRequest(byte addr, byte cmd, byte[] raw_data)
        {
            throw new NotSupportedException();
        }

        public CommandInfo ParseResponse(byte addr, byte cmd, byte[] raw_data)
        {
            throw new NotSupportedException();
        }

        #endregion
    }// IPMICommand class

}// Communication.Protocols.IPMI namespace
