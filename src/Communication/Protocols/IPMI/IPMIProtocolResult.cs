/*
 * Turns an IPMI protocol result code into an English message, optionally followed by extra text,
 * for failures in board communication, chip programming and external EEPROM access. The
 * constructors store the code and the text in the inherited m_result and m_add_info fields.
 * ToString reads both back through one switch over the byte constants declared here plus
 * PROTOCOL_OK. The numbering is separate from IPortResult: here 0x01 means the baud rate could not
 * be set, while IPortResult uses 0x01 for a port that cannot be opened, so port status codes
 * cannot be passed in unchanged.
 */
using Communication.Protocols.Modbus.Commands;
using Communication.Ports;
using Communication.Protocols;

namespace Communication.Protocols.IPMI
{
    /// <summary>
    /// Класс результата протокола IPMI
    /// </summary>
    public class IPMIProtocolResult : ProtocolResultBase
    {
        /// <summary>
        /// Протокол. Нельзя открыть порт
        /// </summary>
        public const byte PROTOCOL_CANNOT_OPEN_PORT = 0x02;
        /// <summary>
        /// Протокол. Нельзя установить скорость
        /// </summary>
        public const byte PROTOCOL_CANNOT_SET_BAUDRATE = 0x01;
        /// <summary>
        /// Протокол. Нельзя установить количество стоп-битов
        /// </summary>
        public const byte PROTOCOL_CANNOT_SET_STOPBITSCOUNT = 0x03;
        /// <summary>
        /// Протокол. Нельзя установить таймауты
        /// </summary>
        public const byte PROTOCOL_CANNOT_SET_TIMEOUTS = 0x04;
        /// <summary>
        /// Протокол. Шина занята
        /// </summary>
        public const byte PROTOCOL_BUS_OCCUPIED = 0x05;
        /// <summary>
        /// Протокол. Нельза записать блок данных
        /// </summary>
        public const byte PROTOCOL_CANNOT_WRITE_BLOCK = 0x06;
        /// <summary>
        /// Протокол. Таймаут
        /// </summary>
        public const byte PROTOCOL_TIMEOUT = 0x07;

        /// <summary>
        /// Протокол. Неправильные параметры 
        /// , может быть добавлено то, что в String должен быть Максимум 31 символ, а нужно 32 иили должен заканчиватсья '/0'
        /// </summary>
        public const byte PROTOCOL_WRONG_COMMAND = 0x10;
        /// <summary>
        /// Протокол. Нельзя прочитать блок данных
        /// </summary>
        public const byte PROTOCOL_CANNOT_READ_BLOCK = 0x11;
        /// <summary>
        /// Протокол. Не совпадает счетчик запросов
        /// </summary>
        public const byte PROTOCOL_IPMI_WRONG_COUNTER = 0x12;

        /// <summary>
        /// Протокол. Неизвестное исключение
        /// </summary>
        public const byte PROTOCOL_UNKNOWN_EXCEPTION = 0x13;

        /// <summary>
        /// Программирование. Не удалось считать сигнатуру чипа
        /// </summary>
        public const byte PROTOCOL_PROGRAM_READSIGNATURE_ERROR = 0x20;

        /// <summary>
        /// Программирование. Не корректный hex - файл Cypress
        /// </summary>
        public const byte PROTOCOL_INCORRECT_CYPRESS_HEX = 0x30;

        /// <summary>
        /// Верификация памяти EEPROM. Ошибка верификации
        /// </summary>
        public const byte PROTOCOL_EXT_EEPROM_VERIFICATION_ERROR = 0x40;

        /// <summary>
        /// Протокол. Получено некорректное сообщение
        /// </summary>
        public const byte PROTOCOL_IPMI_INCORRECT_MESSAGE = 0x08;

        /// <summary>
        /// Программирование. Проверка идентификатора Cypress
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_ID_READ_FAILED = 0x41;

        /// <summary>
        /// Программирование. Неверный идентификатор Cypress
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_INVALID_SYPRESS_ID = 0x42;

        /// <summary>
        /// Программирование. Нет кабеля PSoC Blowfish
        /// </summary>
        public const byte PROTOCOL_IPMI_CYPRESS_CABEL_ERROR = 0x43;

        /// <summary>
        /// Программирование. Нет связи с ИМС
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_CHIP_DISCONNECTED = 0x44;

        /// <summary>
        /// Программирование не может продолжаться дальше
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_UNABLE_CONTINUE_PROGRAMMING = 0x52;
        /// <summary>
        /// Программирование. Не удалось определить тип МК
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_UNKNOWN_SIGNATURE = 0x70;

        /// <summary>
        /// Программирование. Не удалось перейти в режим программирования
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_UNABLE_START_PROGRAMMING = 0x71;

        /// <summary>
        /// Программирование. Программирование отключено
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_UPGRADE_DISABLED = 0x72;
        
        /// <summary>
        /// Программирование. Неправильный тип записи в hex-файле
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_INVALID_DATA_TYPE = 0x73;
        
        /// <summary>
        /// Программирование. Неверное значение Segment
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_INVALID_SEGMENT = 0x74;
        
        /// <summary>
        /// Программирование. Неверное значение смещения
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_INVALID_OFFSET = 0x75;
        /// <summary>
        /// Программирование. Неверная длинна данных в поле  'Record Lenght'
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_INVALID_DATA_LENGTH = 0x76;
        /// <summary>
        /// Программирование. Неверны контрольный суммаданных в записи
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_INVALID_CHECKSUM = 0x77;
        /// <summary>
        /// Программирование. Ошибка верификации Flash - памяти
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_FLASH_VERIFICATION_ERROR = 0x78;
        /// <summary>
        /// Программирование. Ошибка верификации EEPROM
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_EEPROM_VERIFICATION_ERROR = 0x79;
        /// <summary>
        /// Программирование. Ошибка верификации битов Fuses
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_FUSES_VERIFICATION_ERROR = 0x7A;
        /// <summary>
        /// Программирование. Ошибка битов LockBits
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_LOCKBITS_VERIFICATION_ERROR = 0x7B;
        /// <summary>
        /// Программирование. Размер hex - файла больше, чем память Cypress MG
        /// </summary>
        public const byte PROTOCOL_IPMI_FILE_IS_MORE_THAN_MEMORY = 0x7C;
        /// <summary>
        /// Programming. SECURITY record programming error (Cypress ISSP status code 0x05)
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_SECURITY_WRITE_ERROR = 0x7D;
        /// <summary>
        /// If checksum of the verification data is incorrect. ISSP status code 0x0C
        /// </summary>
        public const byte PROTOCOL_IPMI_FIRMWARE_CHECKSUM_MISMATCH = 0x7E;

        /// <summary>
        ///  IMC try to read Identification data from ISC0 (IRC-1, IRT-1, AMC).
        ///  ISC0 doesn't have such memory.
        /// </summary>
        public const byte PROTOCOL_IPMI_ISC0_NOT_FOUND = 0xCE;

        /// <summary>
        /// PSoC Blowfish wasn't able to enter into programming mode.
        /// </summary>
        public const byte PROTOCOL_IPMI_CYPRESS_NOT_FOUND = 0xCF;

        /// <summary>
        /// Insufficient blocks number for PSoC differs actual blocks read number.
        /// </summary>
        public const byte PROTOCOL_IPMI_SYNCHRONIZATION_ERROR = 0xD0;

        /// <summary>
        /// EEPROM lost arbitration.
        /// </summary>
        public const byte PROTOCOL_EXT_EEPROM_LOST_ARBITRATION_ERROR = 0x81;

        /// <summary>
        /// EEPROM bus error.
        /// </summary>
        public const byte PROTOCOL_EXT_EEPROM_BUS_ERROR_ERROR = 0x82;

        /// <summary>
        /// EEPROM NAK.
        /// </summary>
        public const byte PROTOCOL_EXT_EEPROM_NAK_ON_WRITE_ERROR = 0x83;
        
        /// <summary>
        /// EEPROM truncated read.
        /// </summary>
        public const byte PROTOCOL_EXT_EEPROM_TRUNCATED_READ_ERROR = 0x84;

        /// <summary>
        /// Names IPMIProtocol gives to the success, timeout and bad-reply codes above.
        /// </summary>
        public const byte SUCCESSUL = PROTOCOL_OK;
        public const byte RESPONSE_TIMEOUT_ERROR = PROTOCOL_TIMEOUT;
        public const byte INCORRECT_RESPONSE_ERROR = PROTOCOL_IPMI_INCORRECT_MESSAGE;

        /// <summary>
        /// Нельзя удалить
        /// </summary>
        public IPMIProtocolResult() { }

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="code">код результата</param>
        public IPMIProtocolResult(int code)
        {
            // The code is stored exactly as given, with no clamping, unlike the port result
            // classes. Any value without a case in ToString, including negative values and values
            // above 0xFF, prints the default message.
            m_result = code;
            // An empty string makes ToString print the message alone, with no colon.
            m_add_info = string.Empty;
        }// Constructor()

        /// <summary>
        /// Конструктор класса
        /// </summary>
        /// <param name="code">код результата</param>
        /// <param name="add_info">Строка информации</param>
        public IPMIProtocolResult(int code, string add_info)
        {
            m_result = code;
            // ToString reads add_info.Length, so pass an empty string when there is nothing to
            // add.
            m_add_info = add_info;
        }// Constructor()

        /// <summary>
        /// Выводит детализированную строку ошибки
        /// </summary>
        public override string ToString()
        {
            #region ErrorCase
            // Exactly one message is appended to the empty string, so each += below acts as a
            // plain assignment.
            string result_str = string.Empty;

            // m_result is an int compared against byte constants, which C# widens. Because C#
            // forbids duplicate case labels, the inherited PROTOCOL_OK must differ from every code
            // declared here. The order of the cases has no effect on the result.
            switch (m_result)
            {
                case PROTOCOL_OK:
                    result_str += "The operation completed successfully";
                    break;
                // 0x08 is declared among the later codes, but numerically it sits between
                // PROTOCOL_TIMEOUT (0x07) and PROTOCOL_WRONG_COMMAND (0x10).
                case PROTOCOL_IPMI_INCORRECT_MESSAGE:
                    result_str += "Incorrect message has been received";
                    break;
                // Codes 0x01 to 0x07 cover port setup and bus access; their numeric order differs
                // from the order of these cases, with the baud rate at 0x01 and opening the port
                // at 0x02.
                case PROTOCOL_CANNOT_OPEN_PORT:
                    result_str += "Cannot open port";
                    break;
                case PROTOCOL_CANNOT_SET_BAUDRATE:
                    result_str += "Cannot set baud rate";
                    break;
                case PROTOCOL_CANNOT_SET_STOPBITSCOUNT:
                    result_str += "Cannot set stop bits count";
                    break;
                case PROTOCOL_CANNOT_SET_TIMEOUTS:
                    result_str += "Cannot set timeouts";
                    break;
                case PROTOCOL_BUS_OCCUPIED:
                    result_str += "Cannot get access to the bus";
                    break;
                // 0x11 and 0x06 are the read and write sides of a failed data block transfer.
                case PROTOCOL_CANNOT_READ_BLOCK:
                    result_str += "Cannot read data block";
                    break;
                case PROTOCOL_CANNOT_WRITE_BLOCK:
                    result_str += "Cannot write data block";
                    break;
                case PROTOCOL_TIMEOUT:
                    result_str += "Timeout";
                    break;
                case PROTOCOL_WRONG_COMMAND:
                    result_str += "Wrong protocol command";
                    break;
                // 0x20 and 0x30 are single programming codes, for unreadable signatures and a
                // malformed Cypress hex file, kept apart from the 0x70 range below.
                case PROTOCOL_PROGRAM_READSIGNATURE_ERROR:
                    result_str += "Cannot read signatures";
                    break;
                case PROTOCOL_INCORRECT_CYPRESS_HEX:
                    result_str += "Incorrect format of hex - file for Cypress";
                    break;
                // 0x12 reports that the counter in a reply does not match the one in the request.
                case PROTOCOL_IPMI_WRONG_COUNTER:
                    result_str += "Request counter does not match the response";
                    break;
                // 0x13 prints the bare word Unknown, which keeps it apart from the default text
                // used for codes that have no case.
                case PROTOCOL_UNKNOWN_EXCEPTION:
                    result_str += "Unknown";
                    break;
                // Codes 0x70 to 0x7E report firmware upgrade failures: chip detection, entering
                // programming mode, hex-file records, and verification of the programmed memories.
                case PROTOCOL_IPMI_FIRMWARE_UNKNOWN_SIGNATURE:
                    result_str += "Device received unknown chip - signature";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_UNABLE_START_PROGRAMMING:
                    result_str += "Device can't switch to programming mode";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_UPGRADE_DISABLED:
                    result_str += "Firmware Upgrade is disabled";
                    break;
                // 0x52 has the same value as IPMICommand.IPMI_CMD_MASTER_READ_WRITE, but this
                // switch treats it only as a result code and selects a message.
                case PROTOCOL_IPMI_FIRMWARE_UNABLE_CONTINUE_PROGRAMMING:
                    result_str += "Firmware Unable to continue programming";
                    break;
                // Codes 0x73 to 0x77 name the hex-file record field that failed a check: data
                // type, segment, offset, record length or checksum.
                case PROTOCOL_IPMI_FIRMWARE_INVALID_DATA_TYPE:
                    result_str += "Wrong field 'Data Type' in hex - file";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_INVALID_SEGMENT:
                    result_str += "Wrong Segment address in hex - file";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_INVALID_OFFSET:
                    result_str += "Wrong Offset in hex - file";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_INVALID_DATA_LENGTH:
                    result_str += "Wrong 'Record Length' in hex - file";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_INVALID_CHECKSUM:
                    result_str += "Wrong 'Check Sum' of Data in hex - file";
                    break;
                // Codes 0x78 to 0x7B name which programmed area failed verification: flash,
                // EEPROM, fuses or lock bits.
                case PROTOCOL_IPMI_FIRMWARE_FLASH_VERIFICATION_ERROR:
                    result_str += "Flash verification failed";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_EEPROM_VERIFICATION_ERROR:
                    result_str += "EEPROM verification failed";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_FUSES_VERIFICATION_ERROR:
                    result_str += "Fuses verification failed";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_LOCKBITS_VERIFICATION_ERROR:
                    result_str += "Lock Bits verification failed";
                    break;
                case PROTOCOL_IPMI_FILE_IS_MORE_THAN_MEMORY:
                    result_str += "Size of hex-file greater than Cypress memory";
                    break;
                // 0x7D and 0x7E stand for the Cypress ISSP status codes given in their
                // declarations, each with its own message.
                case PROTOCOL_IPMI_FIRMWARE_SECURITY_WRITE_ERROR:
                    result_str += "Error of record SECURITY (Cypress)";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_CHECKSUM_MISMATCH:
                    result_str += "Read Checksum mismatches with file";
                    break;
                // Codes 0x41 to 0x44 cover the Cypress identity check, the programming cable and
                // the link to the chip; the text for 0x42 reports a hex file that does not match
                // the target chip.
                case PROTOCOL_IPMI_FIRMWARE_ID_READ_FAILED:
                    result_str += "Cannot read Cypress ID";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_INVALID_SYPRESS_ID:
                    result_str += "Hex-file mismatches with target chip";
                    break;
                case PROTOCOL_IPMI_CYPRESS_CABEL_ERROR:
                    result_str += "Valid PSoC cable is not found";
                    break;
                case PROTOCOL_IPMI_FIRMWARE_CHIP_DISCONNECTED:
                    result_str += "IMC or ISC are disconnected or failured";
                    break;
                // These three constants are written with the class name, which selects the same
                // values 0xCE, 0xCF and 0xD0 as the short form.
                case IPMIProtocolResult.PROTOCOL_IPMI_ISC0_NOT_FOUND:
                    result_str += "Board has no ISC with FRU Data";
                    break;
                case IPMIProtocolResult.PROTOCOL_IPMI_CYPRESS_NOT_FOUND:
                    result_str += "PSoC cannot enter into programming mode";
                    break;
                case IPMIProtocolResult.PROTOCOL_IPMI_SYNCHRONIZATION_ERROR:
                    result_str += "Insufficient blocks number for PSoC";
                    break;
                // Codes 0x81 to 0x84 report external EEPROM bus failures. Their short texts carry
                // no EEPROM prefix, so any context has to come from add_info.
                case PROTOCOL_EXT_EEPROM_LOST_ARBITRATION_ERROR:
                    result_str += "Lost Arbitration";
                    break;
                case PROTOCOL_EXT_EEPROM_BUS_ERROR_ERROR:
                    result_str += "Bus Error";
                    break;
                case PROTOCOL_EXT_EEPROM_NAK_ON_WRITE_ERROR:
                    result_str += "NAK on Write";
                    break;
                case PROTOCOL_EXT_EEPROM_TRUNCATED_READ_ERROR:
                    result_str += "Truncated Read";
                    break;
                // 0x40 and 0x79 both concern EEPROM verification but print different texts,
                // Verification Error and EEPROM verification failed, so the two sources can be
                // told apart in a message.
                case PROTOCOL_EXT_EEPROM_VERIFICATION_ERROR:
                    result_str += "Verification Error";
                    break;
                // Any code without a case, for example 0x09 or 0x14, reaches this branch.
                default:
                    result_str += "Unknown Error (IPMI)";
                    break;
            }// switch
            #endregion ErrorCase

            // Extra text is appended only when it is non-empty: code 0x07 with add_info "COM3"
            // gives "Timeout: COM3", and with an empty string just "Timeout".
            if (m_add_info.Length > 0) result_str = result_str + ": " + m_add_info;
            return result_str;
        }// ToString()
    }// IPMIProtocolResult class    
}// Communication.Protocols.IPMI namespace
