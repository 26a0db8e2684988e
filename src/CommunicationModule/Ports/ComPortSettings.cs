/*
 * Sets the CommSettings defaults to one retry, speed 9600 and read timeout 120. BaudRate reads and
 * writes that same speed field.
 */
namespace CommunicationModule.Ports
{
    public class ComPortsettings : CommSettings
    {
        public ComPortsettings()
        {
            m_retries_number = 1;
            m_speed = 9600;
            m_read_timeout = 120;
        }

        public uint BaudRate
        {
            get { return m_speed; }
            set { m_speed = value; }
        }
    }
}
