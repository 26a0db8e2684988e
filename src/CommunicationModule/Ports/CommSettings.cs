/*
 * Holds the serial link settings shared by port and protocol code: retry count, speed, read
 * timeout and two byte offsets. Each setting is a plain read/write property over a protected
 * field, and derived classes can also set those fields directly. The class is abstract, so only
 * derived settings types are created.
 */
using System;

namespace CommunicationModule.Ports
{
    public abstract class CommSettings
    {
        protected UInt32 m_retries_number;
        protected UInt32 m_speed;
        protected UInt32 m_read_timeout;
        protected UInt32 m_respose_offset;
        protected UInt32 m_command_offset;

        /// <summary>
        /// Defaults are one retry, zero speed and offsets, and a read timeout of 0x78. Neither this
        /// constructor nor the setters check any range.
        /// </summary>
        public CommSettings()
        {
            m_respose_offset = 0x00;
            m_retries_number = 1;
            m_speed = 0x00;
            m_read_timeout = 0x78;
            m_command_offset = 0x00;
        }

        public UInt32 Retries
        {
            get
            {
                return m_retries_number;
            }
            set
            {
                m_retries_number = value;
            }
        }
        public UInt32 Speed
        {
            get
            {
                return m_speed;
            }
            set
            {
                m_speed = value;
            }
        }
        public UInt32 ReadTimeout
        {
            get
            {
                return m_read_timeout;
            }
            set
            {
                m_read_timeout = value;
            }
        }
        public UInt32 ResponseOffset
        {
            get
            {
                return m_respose_offset;
            }
            set
            {
                m_respose_offset = value;
            }
        }
        public UInt32 CommandOffset
        {
            get
            {
                return m_command_offset;
            }
            set
            {
                m_command_offset = value;
            }
        }
    }
}
