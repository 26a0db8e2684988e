/*
 * Opens the SerialPort it is built around and closes it again when disposed, so ComPort holds an
 * open line for exactly as long as it keeps this object.
 */
using System;
using System.IO.Ports;

namespace Communication.Ports
{
    internal sealed class SerialPortIo : IDisposable
    {
        private readonly SerialPort m_port;

        public SerialPortIo(SerialPort port)
        {
            m_port = port;
            m_port.Open();
        }

        public void Dispose()
        {
            m_port.Close();
        }
    }
}
