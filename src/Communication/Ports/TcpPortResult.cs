/*
 * Port result for TCP connections; it keeps every IPortResult code and always appends the extra
 * text in ToString.
 */
using Communication.Protocols;

namespace Communication.Ports
{
    /// <summary>
    /// Результат ошибки TCP-порта.
    /// </summary>
    public class TcpPortResult : IPortResult
    {
        #region Поля
        /// <summary>
        /// The limit is STATUS_RECEIVE_TIMEOUT (0x0C), the highest base code, so codes 0 to 0x0C
        /// are kept and higher ones become STATUS_UNKNOWN; e.g. 0x0D is stored as 8. The field is
        /// set before the constructor bodies run, so the comparison sees this value.
        /// </summary>
        private int m_last_code = STATUS_RECEIVE_TIMEOUT;
        #endregion Поля

        #region Конструкторы
        /// <summary>
        /// Конструктор.
        /// </summary>
        public TcpPortResult(int code)
        {
            //Все ошибки пересылаются в Unknown
            if (code > m_last_code) m_result = IPortResult.STATUS_UNKNOWN; else m_result = code;
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="code">Код.</param>
        /// <param name="add_info">Дополнительная информация.</param>
        public TcpPortResult(int code, string add_info)
        {
            //Все ошибки пересылаются в Unknown
            if (code > m_last_code) m_result = IPortResult.STATUS_UNKNOWN; else m_result = code;

            // The one-argument constructor leaves m_add_info at the base's empty string.
            m_add_info = add_info;
        }
        #endregion Конструкторы

        #region Методы

        /// <summary>
        /// Текстовое описание результата.
        /// </summary>
        public override string ToString()
        {
            string result_str = string.Empty;
            switch (m_result)
            {                
                // Every code takes its text from IPortResult, and the colon and extra text always
                // follow, so code 0x0C with no extra text prints "Port read timeout: ".
                default: result_str += base.ToString(); break;
            }// switch

            //+ PortName and/or some Windows error description            
            result_str = result_str + ": " + m_add_info;

            return result_str;
        }
        #endregion Методы
    }
}
