/*
 * Holds a port status code and optional extra text, and renders the code as an English message.
 * ComPortResult and TcpPortResult derive from it, and PortBase returns it from every port
 * operation. Codes run from STATUS_OK (0) to STATUS_RECEIVE_TIMEOUT (0x0C), and each constructor
 * clamps anything above its own limit to STATUS_UNKNOWN. The parameterless constructor leaves
 * m_result at the int default of 0, which is STATUS_OK. The derived classes run that constructor
 * and then set the fields themselves, which lets them apply a wider limit.
 */
using Communication.Protocols;

namespace Communication.Ports
{
    /// <summary>
    /// Содержит результат выполнения операции с порта
    /// </summary>
    public class IPortResult
    {
        #region Константы
        /// <summary>
        /// Все в порядке
        /// </summary>
        public const int STATUS_OK = 0x00;
        /// <summary>
        /// Нельзя открыть порт
        /// </summary>
        public const int STATUS_CANNOT_OPEN = 0x01;
        /// <summary>
        /// Нельзя закрыть порт
        /// </summary>
        public const int STATUS_CANNOT_CLOSE = 0x02;
        /// <summary>
        /// Порт уже открыт
        /// </summary>
        public const int STATUS_ALREADY_OPENED = 0x03;
        /// <summary>
        /// Не могу очистить 	Receive или Transmit порта.
        /// </summary>
        public const int STATUS_CANNOT_CLEAR = 0x04;
        /// <summary>
        /// Не могу отправить данные
        /// </summary>
        public const int STATUS_CANNOT_SEND_DATA = 0x05;
        /// <summary>
        /// Не могу прочитать данные
        /// </summary>
        public const int STATUS_CANNOT_RECEIVE_DATA = 0x06;
        /// <summary>
        /// Порт не открыт
        /// </summary>
        public const int STATUS_IS_NOT_OPENED = 0x07;
        /// <summary>
        /// Неизвестная ошибка
        /// </summary>
        public const int STATUS_UNKNOWN = 0x08;
        /// <summary>
        /// Таймаут чтения не поддерживается
        /// </summary>
        public const int STATUS_NOT_SUPPORTED_READ_TIMEOUT = 0x09;
        /// <summary>
        /// Неверные параметры запроса для Send
        /// </summary>
        public const int STATUS_WRONG_REQUEST_PARAMETERS = 0x0A;
        /// <summary>
        /// Не удалось вставить в буфер, слишком много данных
        /// </summary>
        public const int STATUS_SEND_TIMEOUT = 0x0B;
        /// <summary>
        /// таймаут при ожидании ответа
        /// </summary>
        public const int STATUS_RECEIVE_TIMEOUT = 0x0C;
        #endregion Константы

        #region Поля
        /// <summary>
        /// Результат
        /// </summary>
        protected int m_result;        
        /// <summary>
        /// Дополнительная информация
        /// </summary>
        /// <remarks>
        /// Предназначена, например, для пользователя, чтобы его отладчик мог проанализировать причину ошибки
        /// </remarks>
        protected string m_add_info = string.Empty;
        #endregion Поля

        #region Конструкторы
        /// <summary>
        /// Нельзя удалять конструктор без параметров
        /// </summary>
        public IPortResult() { }

        /// <summary>
        /// Конструктор по-умолчанию
        /// </summary>
        /// <param name="code">Код результат</param>
        public IPortResult(int code)
        {
            // Codes above STATUS_RECEIVE_TIMEOUT (0x0C) become STATUS_UNKNOWN. Negative codes are
            // kept as given.
            if (code > STATUS_RECEIVE_TIMEOUT) m_result = STATUS_UNKNOWN; else m_result = code;
            m_add_info = string.Empty;
        }// Constructor()

        /// <summary>
        /// Конструктор по-умолчанию
        /// </summary>
        /// <param name="code">Код результат</param>
        /// <param name="add_info">Строка информации</param>
        public IPortResult(int code, string add_info)
        {
            if (code > STATUS_RECEIVE_TIMEOUT) m_result = STATUS_UNKNOWN; else m_result = code;
            // add_info is stored as given; this class's ToString never shows it, and callers read
            // it through AdditionalInfo.
            m_add_info = add_info;
        }// Constructor()

        #endregion Конструкторы

        #region Свойства
        /// <summary>
        /// Результат
        /// </summary>
        public int Code { get { return m_result; } }
        /// <summary>
        /// Строка информации
        /// </summary>
        public string AdditionalInfo { get { return m_add_info; } }
        #endregion Свойства

        /// <summary>
        /// Выводит детализированную строку ошибки
        /// </summary>
        public override string ToString()
        {
            // Each code maps to a fixed text and m_add_info is never included; the derived classes
            // append it themselves.
            switch (m_result)
            {
                case STATUS_OK: return "OK";
                case STATUS_CANNOT_OPEN: return "Cannot open port";
                case STATUS_CANNOT_CLOSE: return "Cannot close port";
                case STATUS_ALREADY_OPENED: return "Port is already opened";
                case STATUS_CANNOT_CLEAR: return "Cannot flush port buffers";
                case STATUS_CANNOT_SEND_DATA: return "Cannot send data to port";
                case STATUS_CANNOT_RECEIVE_DATA: return "Cannot receive data from port";
                case STATUS_IS_NOT_OPENED: return "Port is not opened";
                // Codes 0x09 to 0x0C, kept by this class and by the derived ones.
                case STATUS_NOT_SUPPORTED_READ_TIMEOUT: return "Not supported read timeout";
                case STATUS_WRONG_REQUEST_PARAMETERS: return "Wrong request parameters to send data";
                case STATUS_SEND_TIMEOUT: return "Port write timeout";
                case STATUS_RECEIVE_TIMEOUT: return "Port read timeout";
                // STATUS_UNKNOWN and every code without a case, negative ones included, share the
                // same text.
                case STATUS_UNKNOWN: return "Unknown port error";
                default: return "Unknown port error";
            }// switch
        }// ToString()
    }// IPortResult class
}// Communication.Ports namespace
