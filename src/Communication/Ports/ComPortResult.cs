/*
 * Port result for serial ports. It adds three codes, for an unsupported baud rate, unsupported
 * stop bits and a wrong port number, on top of the IPortResult codes, and always appends the extra
 * text the port supplies.
 */
using Communication.Protocols;

namespace Communication.Ports
{
    /// <summary>
    /// Класс результата для 'COM-порта'
    /// </summary>
    public class ComPortResult : IPortResult
	{

        #region Поля

        /// <summary>
        /// Код 'COM порта', что не поддерживается скорость порта
        /// </summary>
        public const int STATUS_NOT_SUPPORTED_BAUD_RATE = 0x000D;
        /// <summary>
        /// Код 'COM порта', что не поддерживается кол-во стоп-битов
        /// </summary>
        public const int STATUS_NOT_SUPPORTED_STOP_BITS = 0x000E;
        /// <summary>
        /// Код 'COM порта', что некорректный номер порта
        /// </summary>
        public const int STATUS_WRONG_PORT_NUMBER = 0x000F;

        #endregion	Поля

        /// <summary>
        /// Последний код
        /// </summary>
        private int m_last_code = STATUS_WRONG_PORT_NUMBER;

        #region Конструктор

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="code">Код результата</param>
        public ComPortResult(int code)
		{
            //Все ошибки пересылаются в Unknown
            if (code > m_last_code) m_result = IPortResult.STATUS_UNKNOWN; else m_result = code;
		}	// Constructor()

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="code">Код результата</param>
        /// <param name="add_info">Строка информации</param>
        public ComPortResult(int code, string add_info)
        {
            //Все ошибки пересылаются в Unknown
            if (code > m_last_code) m_result = IPortResult.STATUS_UNKNOWN; else m_result = code;

            // Both constructors clamp against m_last_code, which is STATUS_WRONG_PORT_NUMBER
            // (0x0F) and is set before the constructor body runs. All base codes and 0x0D to 0x0F
            // are kept, while 0x10 becomes STATUS_UNKNOWN (8). The one-argument form leaves
            // m_add_info empty.
            m_add_info = add_info;
        }// Constructor()

        #endregion Конструктор

        #region Методы

        /// <summary>
        /// Выводит детализированную строку ошибки
        /// </summary>
        public override string ToString()
        {
            string result_str = string.Empty;
            // The three serial codes have their own text; every other code reuses the IPortResult
            // text.
            switch (m_result)
            {
                // Неподдерживаемая скорость
                case STATUS_NOT_SUPPORTED_BAUD_RATE: result_str += "Not supported baud rate"; break;
                // Неподдерживаемое кол-во стоп-битов
                case STATUS_NOT_SUPPORTED_STOP_BITS: result_str += "Not supported stop bits"; break;
                // Неверный порт -( Номер порта >255 или <0)
                case STATUS_WRONG_PORT_NUMBER: result_str += "Wrong port number"; break;
                // For example, 0x05 prints Cannot send data to port, and a code clamped from 0x10
                // prints Unknown port error.
                default: result_str += base.ToString(); break;
            }// switch

            //+ PortName and/or some Windows error description            
            result_str = result_str + ": " + m_add_info;

            // The colon and the extra text are appended even when the text is empty; code 0x0F
            // with add_info "COM3" gives "Wrong port number: COM3".
            return result_str;
        }// ToString()

        #endregion Методы

    }// ComPortResult class
}// Communication.Ports namespace
