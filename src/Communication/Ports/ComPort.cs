/*
 * Wraps System.IO.Ports.SerialPort as a shared serial port. Name, number, speed, stop bits and
 * read timeout are held in fields and applied when the first holder opens the port. Later Opens
 * and Closes only move the holder count, and the last Close disposes the SerialPortIo wrapper
 * built around the port. Send writes the whole buffer, Receive reads until the buffer is full or a
 * read stops, and Clear discards both driver queues. Failures come back as ComPortResult codes,
 * while the setters throw ComPortException.
 */
using System;
using System.IO.Ports;

namespace Communication.Ports
{
	public class ComPort : PortBase
	{
		/// <summary>
		/// Forms the name "COM&lt;n&gt;" only while PortName is unset.
		/// </summary>
		private int m_port_number = 1; 	// Default value
		private string m_port_name;
		/// <summary>
		/// Open replaces this with a new SerialPort, so settings made on this first instance, such
		/// as RTSpin, do not carry over.
		/// </summary>
		SerialPort m_port = new SerialPort();
		StopBits m_stop_bits = StopBits.Two;
		/// <summary>
		/// Keeps its default enum value, Parity.None, which Open applies to the port.
		/// </summary>
		Parity m_parity;

		SerialPortIo m_port_io;

		public ComPort()
		{
			m_can_port_set_speed = true;
			m_speed = 9600;	// Default value.
		}

		public override string ToString()
		{
			if (!string.IsNullOrEmpty(PortName))
			{
				return PortName;
			}
			return "COM" + PortNumber.ToString();
		}

		public int PortNumber
		{
			get
			{
				return m_port_number;
			}

			set
			{
				// Setting the current value returns early, even while the port is open.
				if (m_port_number == value)
				{
					return;
				}
				if (IsOpened())
				{
					throw new ComPortException(new ComPortResult((int)ComPort.Exceptions.PORT_SETTINGS_CANNOT_BE_CHANGED_EX));
				}
				if (value <= 0)
				{
					throw new ComPortException(new ComPortResult((int)ComPort.Exceptions.WRONG_PORT_NUMBER_EX));
				}
				m_port_number = value;
			}
		}
		public string PortName
		{
			get
			{
				return m_port_name;
			}
			set
			{
				if (m_port_name == value)
				{
					return;
				}
				if (IsOpened())
				{
					throw new ComPortException(new ComPortResult((int)ComPort.Exceptions.PORT_SETTINGS_CANNOT_BE_CHANGED_EX));
				}
				// Null or empty names are rejected, so once a name is set, Open never falls back
				// to PortNumber.
				if (String.IsNullOrEmpty(value))
				{
					throw new ComPortException(new ComPortResult((int)ComPort.Exceptions.WRONG_PORT_NUMBER_EX));
				}
				m_port_name = value;
			}
		}
		public StopBits StopBits
		{
			get
			{
				return m_stop_bits;
			}
			set
			{
				if (IsOpened())
				{
					throw new ComPortException(new ComPortResult((int)ComPort.Exceptions.PORT_SETTINGS_CANNOT_BE_CHANGED_EX));
				}
				try
				{
					// SerialPort refuses None and values outside the enum.
					if (value == StopBits.None || !Enum.IsDefined(typeof(StopBits), value))
						throw new ArgumentOutOfRangeException("value");
					m_stop_bits = value;
				}
				catch
				{
					throw new ComPortException(new ComPortResult((int)ComPort.Exceptions.WRONG_STOP_BITS_EX));
				}
			}
		}
		public int InQueueSize
		{
			get
			{
				// Returns the number of bytes waiting in the driver's receive queue, and throws
				// rather than returning a code when the port is closed.
				if (!IsOpened())
				{
					throw new ComPortException(new ComPortResult((int)ComPort.Exceptions.PORT_IS_NOT_OPENED_EX));
				}
				return m_port.BytesToRead;
			}
		}
		public int OutQueueSize
		{
			get
			{
				if (!IsOpened())
				{
					throw new ComPortException(new ComPortResult((int)ComPort.Exceptions.PORT_IS_NOT_OPENED_EX));
				}
				return m_port.BytesToWrite;
			}
		}

		// For this type of port read timeout can be changed at any time.
		public override int ReadTimeout
		{
			get
			{
				return m_read_timeout;
			}
			// Unlike the other settings, this value is pushed straight into the live SerialPort;
			// zero or negative values throw.
			set
			{
				if (value <= 0)
				{
					throw new PortException(new IPortResult((int)ComPort.Exceptions.WRONG_READ_TIMEOUT_EX));
				}
				m_read_timeout = value;
				if (m_port != null)
				{
					m_port.ReadTimeout = m_read_timeout;
				}
			}
		}
		public override int Speed
		{
			get
			{
				return m_speed;
			}
			set
			{
				// The same-value check runs first, so reassigning the current speed never throws,
				// even while the port is open.
				if (m_speed == value)
				{
					return;
				}
				if (IsOpened())
				{
					throw new ComPortException(new ComPortResult((int)ComPort.Exceptions.PORT_SETTINGS_CANNOT_BE_CHANGED_EX));
				}
				// Only these baud rates are accepted; any other value throws WRONG_SPEED_EX and
				// keeps the old speed.
				switch (value)
				{
					case 2400:
					case 4800:
					case 9600:
					case 14400:
					case 19200:
					case 38400:
					case 57600:
					case 115200:
					case 921600:
						{
							m_speed = value;
							break;
						}
					default:
						{
							throw new ComPortException(new ComPortResult((int)ComPort.Exceptions.WRONG_SPEED_EX));
						}
				}
			}
		}

		// Specified hardware flow control lines states.
		public bool CTSpin // https://en.wikipedia.org/wiki/Hardware_flow_control And another ones also...
		{
			get
			{
				return m_port.CtsHolding;
			}
		}
		/// <summary>
		/// Reads and writes the RTS line of the current SerialPort directly, with no open check;
		/// Open resets it to false.
		/// </summary>
		public bool RTSpin
		{
			get
			{
				return m_port.RtsEnable;
			}
			set
			{
				m_port.RtsEnable = value;
			}
		}

		public override IPortResult Open()
		{
			// If no one has opened port yet.
			if (m_opened_ports_count == 0)
			{
				// Try to create and open port with specified settings.
				try
				{
					// Only the first holder builds the port, so a port that closed while it still
					// had holders is not rebuilt here, unlike the TCP and UDP ports.
					m_port = new SerialPort();

					// Name of my computer's ports is like this "COM.."
					if (m_port_name == null)
					{
						m_port.PortName = "COM" + m_port_number;
					}
					else
					{
						m_port.PortName = m_port_name;
					}
					// Fixed line settings: no handshake, a 16384-byte read buffer, a 512-byte
					// write buffer, 8 data bits, and RTS and DTR off.
					m_port.Handshake = Handshake.None;
					m_port.ReadBufferSize = 16384;
					m_port.WriteBufferSize = 512;
					m_port.Parity = m_parity;
					m_port.DataBits = 8;
					m_port.WriteTimeout = WRITE_TIMEOUT_MS;
					m_port.RtsEnable = false;
					m_port.DtrEnable = false;

					m_port_io = new SerialPortIo(m_port);

					// If the port is not open once SerialPortIo has been built, Open fails with
					// OPEN_PORT_EX and the holder count stays unchanged.
					if (!m_port.IsOpen)
					{
						return new ComPortResult((int)ComPort.Exceptions.OPEN_PORT_EX, "WTF: Just is not opened");
					}
					// Speed, stop bits and read timeout are applied to the port only after the
					// open check has passed.
					m_port.BaudRate = m_speed;
					m_port.StopBits = m_stop_bits;
					m_port.ReadTimeout = m_read_timeout;
					m_opened_ports_count++;
				}
				catch (Exception e)
				{
					// A setting refused after the line opened closes it again, so Open can retry.
					m_port.Close();
					return new ComPortResult((int)ComPort.Exceptions.OPEN_PORT_EX, e.Message);
				}
			}
			// If has.
			else // Only increment opened ports count.
			{
				m_opened_ports_count++;
			}
			return new ComPortResult((int)ComPort.Exceptions.NO_EX);
		}
		public override IPortResult Close()
		{
			// Check port is opened previosly.
			if (m_opened_ports_count == 0) // There are no devices that want to open port.
			{
				return new ComPortResult((int)ComPort.Exceptions.NO_EX);
			}

			if (m_opened_ports_count == 1)	// Only one device works with port. Actually need to close it.
			{
				try
				{
					// The last holder disposes the SerialPortIo wrapper; if that throws, the count
					// is kept.
					m_port_io.Dispose();
				}
				catch (Exception e)
				{
					return new ComPortResult((int)ComPort.Exceptions.CLOSE_PORT_EX, e.Message);
				}
			}
			// Have opened port.
			// Has more than one device working with port.
			m_opened_ports_count--;
			return new ComPortResult((int)ComPort.Exceptions.NO_EX);
		}
		public override bool IsOpened()
		{
			return (m_port != null && m_port.IsOpen);
		}

		public override IPortResult Send(object parameters)
		{
			// Check if parameter is correct data structure.
			byte[] buffer = parameters as byte[];
			if (buffer == null)
			{
				return new ComPortResult((int)ComPort.Exceptions.NULL_EX);
			}

			// Check if port is opened;
			if (!IsOpened())
			{
				return new ComPortResult((int)ComPort.Exceptions.PORT_IS_NOT_OPENED_EX);
			}

			// API-function call. 
			try
			{
				// Write blocks until the whole buffer is handed to the driver, or raises
				// TimeoutException once WRITE_TIMEOUT_MS passes.
				m_port.Write(buffer, 0, buffer.Length);
			}
			catch (TimeoutException e)
			{
				return new ComPortResult((int)ComPort.Exceptions.WRITE_TIMEOUT_EX, e.Message);
			}
			catch (Exception e)
			{
				return new ComPortResult((int)ComPort.Exceptions.WRITE_PORT_EX, e.Message);
			}
			return new ComPortResult((int)ComPort.Exceptions.NO_EX);
		}
		public override IPortResult Receive(object parameters, ref int realRead)
        {
            return Receive(parameters, 0, ref realRead);
        }
        public override IPortResult Receive(object parameters, int offset, ref int realRead)
		{
            // realRead starts at offset, so on return it counts the valid bytes from index 0 of
            // the buffer.
            realRead = offset;
			
			// Check if parameter is correct data structure.
			byte[] buffer = parameters as byte[];			
			if (buffer == null)
			{
				return new ComPortResult((int)ComPort.Exceptions.NULL_EX);
			}

			// Check if port is opened.
			if (!IsOpened())
			{
				return new ComPortResult((int)ComPort.Exceptions.PORT_IS_NOT_OPENED_EX);
			}

			try
			{
				/////////////////////////////////////////
				//       Method of sure reading        //
				/////////////////////////////////////////
				int now_read = 0;
				// Keeps reading into the unfilled tail until the buffer is full, and each
				// SerialPort.Read waits up to ReadTimeout for at least one byte. For example, a
				// 10-byte buffer with offset 4 asks for 6 bytes; if 2 arrive, realRead and offset
				// become 6 and the next call asks for 4.
				while ((buffer.Length - offset) > 0)
				{
					now_read = m_port.Read(buffer, offset, (buffer.Length - offset));
					offset = realRead += now_read;	
					if (now_read == 0)
						break;
				}
				/////////////////////////////////////////
				/////////////////////////////////////////
			}
			catch (TimeoutException e)
			{
				// A timeout part-way through leaves realRead at the bytes received so far.
				return new ComPortResult((int)ComPort.Exceptions.READ_TIMEOUT_EX, e.Message);
			}
			catch (Exception e)
			{
				return new ComPortResult((int)ComPort.Exceptions.READ_PORT_EX, e.Message);
			}
			return new ComPortResult((int)ComPort.Exceptions.NO_EX);
		}
		
		public override int ReminderSize()
		{
			if (IsOpened())
			{
				return InQueueSize;
			}

			return 0;
		}

		public override IPortResult Clear()
		{
			if (!IsOpened())
			{
				return new ComPortResult((int)ComPort.Exceptions.PORT_IS_NOT_OPENED_EX);
			}

			// With both queues empty, Clear returns at once.
			if (InQueueSize == 0 && m_port.BytesToWrite == 0)
			{
				return new ComPortResult((int)ComPort.Exceptions.NO_EX);
			}
			
			try
			{
				m_port.DiscardInBuffer();
				m_port.DiscardOutBuffer();
			}
			catch (Exception e)
			{
				return new ComPortResult((int)ComPort.Exceptions.CLEAR_PORT_EX, e.Message);
			}
			
			// Bytes that arrive between the discard and this check make Clear report
			// CLEAR_PORT_EX.
			if (InQueueSize != 0)
			{
				return new ComPortResult((int)ComPort.Exceptions.CLEAR_PORT_EX);
			}
			return new ComPortResult((int)ComPort.Exceptions.NO_EX);
		}
	}
}
