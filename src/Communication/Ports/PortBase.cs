/*
 * Defines the common shape of a port: open, close, send, receive into a caller's buffer, count
 * pending bytes and clear buffers, each reporting through an IPortResult except IsOpened and
 * ReminderSize. Concrete ports implement these abstract members and share the fields for speed,
 * read timeout and speed support. The constructor sets those fields and the properties expose
 * them. Receive reports through realRead how many bytes arrived in that call, and one overload
 * also takes an offset into the buffer.
 */
namespace Communication.Ports
{
    /// <summary>
    /// Базовый класс порта
    /// </summary>
    public abstract class PortBase : IPort
    {
        #region Константы
        /// <summary>
        /// Таймаут записи
        /// </summary>
        /// <remarks>Записи интегрированы - не выделяется в отдельный параметр</remarks>
        protected const int WRITE_TIMEOUT_MS = 500;
        #endregion

        /// <summary>
        /// Port error codes as the ports and their results name them; each takes the IPortResult
        /// code of the same meaning, and the last three the serial-only ComPortResult codes.
        /// </summary>
        public enum Exceptions
        {
            NO_EX = IPortResult.STATUS_OK,
            OPEN_PORT_EX = IPortResult.STATUS_CANNOT_OPEN,
            CLOSE_PORT_EX = IPortResult.STATUS_CANNOT_CLOSE,
            PORT_SETTINGS_CANNOT_BE_CHANGED_EX = IPortResult.STATUS_ALREADY_OPENED,
            CLEAR_PORT_EX = IPortResult.STATUS_CANNOT_CLEAR,
            WRITE_PORT_EX = IPortResult.STATUS_CANNOT_SEND_DATA,
            READ_PORT_EX = IPortResult.STATUS_CANNOT_RECEIVE_DATA,
            PORT_IS_NOT_OPENED_EX = IPortResult.STATUS_IS_NOT_OPENED,
            UNKNOWN_EX = IPortResult.STATUS_UNKNOWN,
            WRONG_READ_TIMEOUT_EX = IPortResult.STATUS_NOT_SUPPORTED_READ_TIMEOUT,
            NULL_EX = IPortResult.STATUS_WRONG_REQUEST_PARAMETERS,
            WRITE_TIMEOUT_EX = IPortResult.STATUS_SEND_TIMEOUT,
            READ_TIMEOUT_EX = IPortResult.STATUS_RECEIVE_TIMEOUT,
            WRONG_SPEED_EX = ComPortResult.STATUS_NOT_SUPPORTED_BAUD_RATE,
            WRONG_STOP_BITS_EX = ComPortResult.STATUS_NOT_SUPPORTED_STOP_BITS,
            WRONG_PORT_NUMBER_EX = ComPortResult.STATUS_WRONG_PORT_NUMBER,
        }

        #region Поля
        /// <summary>
        /// Счетчик открытых портов
        /// </summary>
        protected int m_opened_ports_count;
        /// <summary>
        /// Скорость
        /// </summary>
        protected int m_speed;
        /// <summary>
        /// Таймаут чтения
        /// </summary>
        protected int m_read_timeout;
        /// <summary>
        /// Может ли порт устанавливать скорость?
        /// </summary>
        protected bool m_can_port_set_speed;
        #endregion

        #region Методы
        /// <summary>
        /// Открывает порт
        /// </summary>
        public abstract IPortResult Open();
        /// <summary>
        /// Закрывает порт
        /// </summary>
        public abstract IPortResult Close();
        /// <summary>
        /// Порт открыт?
        /// </summary>
        public abstract bool IsOpened();
        /// <summary>
        /// Отправляет данные
        /// </summary>
        /// <param name="parameters">Параметры. Как правило, массив byte[]</param>
        /// <returns>Результат выполнения команды</returns>
        public abstract IPortResult Send(object parameters);
        /// <summary>
        /// Получает данные
        /// </summary>
        /// <param name="parameters">Параметры. Как правило, массив byte[]</param>
        /// <param name="realRead">Сколько реально было в этот раз прочитано байтов</param>
        /// <returns>Результат выполнения команды</returns>
        public abstract IPortResult Receive(object parameters, ref int realRead);
        /// <summary>
        /// Получает данные
        /// </summary>
        /// <param name="parameters">Параметры. Как правило, массив byte[]</param>
        /// <param name="offset">смещение</param>
        /// <param name="realRead">Сколько реально было в этот раз прочитано байтов</param>        
        /// <returns>Результат выполнения команды</returns>
        public abstract IPortResult Receive(object parameters, int offset, ref int realRead);

        /// <summary>
        /// Количество загруженных в порт байт
        /// </summary>
        /// <returns>0 - буфер порта не заполнен; больше 0 - количество байт в буфере порта; меньше 0 - ошибка</returns>
        /// <remarks>По-факту это ReceiveBytes</remarks>
        public abstract int ReminderSize();

        /// <summary>
        /// Очищает буферы порта
        /// </summary>
        public abstract IPortResult Clear();        
        #endregion

        
        #region Конструктор
        /// <summary>
        /// Конструктор по-умолчанию
        /// </summary>        
        public PortBase()
        {
            // Nothing here changes the open-port counter; OpenedPortsCount only reports what a
            // derived port stores.
            m_opened_ports_count = 0;
            // The read timeout is 120 until ReadTimeout is set.
            m_read_timeout = 120;
            // Speed support reports true unless a derived port changes m_can_port_set_speed.
            m_can_port_set_speed = true;
            // Speed 0 means no speed has been set; the Speed setter stores any value without
            // checks.
            m_speed = 0;
        }
        #endregion Конструктор

        #region Свойства
        /// <summary>
        /// Количество открытых портов
        /// </summary>
        public int OpenedPortsCount { get { return m_opened_ports_count; } }
        /// <summary>
        /// Тайм-аут чтения
        /// </summary>
        public virtual int ReadTimeout
        {
            get { return m_read_timeout; }
            set
            {
                // Zero and negative values throw a PortException built from an IPortResult for
                // STATUS_NOT_SUPPORTED_READ_TIMEOUT and leave the stored timeout unchanged; any
                // positive value is accepted.
                if (value <= 0) throw new PortException(new IPortResult(IPortResult.STATUS_NOT_SUPPORTED_READ_TIMEOUT));
                m_read_timeout = value;
            }
        }// ReadTimeout()
        /// <summary>
        /// Скорость порта
        /// </summary>
        public virtual int Speed { get { return m_speed; } set { m_speed = value; } }
        /// <summary>
        /// Поддерживает ли скорость?
        /// </summary>
        public bool IsSpeedSupported { get { return m_can_port_set_speed; } }
        #endregion Свойства
    }// PortBase class
}// Communication.Ports namespace
