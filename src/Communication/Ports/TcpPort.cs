/*
 * Wraps a TcpClient as a shared port to one remote address and port. Open connects through
 * TimeOutSocket.Connect when no holder has a live connection, while later Opens and Closes only
 * move the holder count in PortBase. The last Close closes both the stream and the client. Send
 * and Receive go through the client's NetworkStream, and Receive fills the caller's buffer in a
 * loop. Failures are returned as TcpPortResult codes.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;

namespace Communication.Ports
{
	public class TcpPort : PortBase
	{
		TcpClient m_port;

		IPAddress m_ip_address;
		int m_ip_port;

		public TcpPort()
		{
			m_can_port_set_speed = false;
		}
		/// <summary>
		/// Follows the same rules as UdpPort.ToString: "Port is not set", "0:port", or
		/// address:port.
		/// </summary>
		public override string ToString()
		{
			if (IpAddress == null && IpPort == 0)
			{
				return "Port is not set";
			}
			else if (IpAddress != null)
			{
				return IpAddress.ToString() + ":" + IpPort.ToString();
			}
			else
			{
				return "0" + ":" + IpPort.ToString(); 
			}
		}
		public IPAddress IpAddress
		{
			get
			{
				return m_ip_address;
			}

			set
			{
				if (IsOpened())
				{
					throw new TcpPortException(new TcpPortResult((int)TcpPort.Exceptions.PORT_SETTINGS_CANNOT_BE_CHANGED_EX));
				}
				if (value == null)
				{
					throw new TcpPortException(new TcpPortResult((int)TcpPort.Exceptions.NULL_EX));
				}
				m_ip_address = value;
			}
		}
		/// <summary>
		/// Must be positive; zero or negative values throw with NULL_EX.
		/// </summary>
		public int IpPort
		{
			get
			{
				return m_ip_port;
			}

			set
			{
				if (IsOpened())
				{
					throw new TcpPortException(new TcpPortResult((int)TcpPort.Exceptions.PORT_SETTINGS_CANNOT_BE_CHANGED_EX));
				}
				if (value <= 0)
				{
					throw new TcpPortException(new TcpPortResult((int)TcpPort.Exceptions.NULL_EX));
				}
				m_ip_port = value;
			}
		}

		public override IPortResult Open()
		{
			// If no one has opened port yet.
			if (m_opened_ports_count == 0 || !IsOpened())
			{
                // A client left from a dropped link is released before the new one.
                if (m_port != null)
                {
                    m_port.Close();
                }

				try
				{
					// Every connect attempt makes a new client with 8192-byte buffers, taking its
					// timeouts from WRITE_TIMEOUT_MS and the read timeout.
					m_port = new TcpClient();
					m_port.SendTimeout = WRITE_TIMEOUT_MS;
					m_port.ReceiveTimeout = m_read_timeout;
					m_port.SendBufferSize = 8192;
					m_port.ReceiveBufferSize = 8192;

					// The read timeout is also passed to TimeOutSocket.Connect, and any exception
					// from it lands in the catch below.
					TimeOutSocket.Connect(m_port, m_ip_address, m_ip_port, this.m_read_timeout);

					// The count is not reset on reconnect, so a link that dropped while it had
					// holders gains one more holder here.
					m_opened_ports_count++;
				}
				catch (Exception e)
				{
                    // Closing and clearing m_port on failure keeps IsOpened false, so the next
                    // Open tries to connect again.
                    m_port.Close();
                    m_port = null;
					return new TcpPortResult((int)TcpPort.Exceptions.OPEN_PORT_EX, e.Message);
				}
			}
			// If has.
			else // Only increment opened ports count.
			{
				m_opened_ports_count++;
			}
			return new TcpPortResult((int)TcpPort.Exceptions.NO_EX);
		}
		public override IPortResult Close()
		{
			// Check port is opened previosly.
			if (m_opened_ports_count == 0) // There are no devices that want to open port.
			{
				return new TcpPortResult((int)TcpPort.Exceptions.NO_EX);
			}

			if (m_opened_ports_count == 1)	// Only one device works with port. Actually need to close it.
			{
				try
				{
                    // GetStream throws when the client is no longer connected, so the stream is
                    // closed only while it is; closing the client releases it either way.
                    if (m_port.Connected)
                        m_port.GetStream().Close();
					m_port.Close();
                    // Clearing the field makes IsOpened false until the next successful Open.
                    m_port = null;
				}
				catch (Exception e)
				{
					return new TcpPortResult((int)TcpPort.Exceptions.CLOSE_PORT_EX, e.Message);
				}
			}
			// Have opened port.
			// Has more than one device working with port.
			m_opened_ports_count--;
			return new TcpPortResult((int)TcpPort.Exceptions.NO_EX);
		}
		public override bool IsOpened()
		{
			return (m_port != null && m_port.Connected);
		}

		public override IPortResult Send(object parameters)
		{
			// Check if parameter is correct data structure.
			byte[] buffer = parameters as byte[];
			if (buffer == null)
			{
				return new TcpPortResult((int)TcpPort.Exceptions.NULL_EX);
			}

			// Check if port is opened;
			if (!IsOpened())
			{
				return new TcpPortResult((int)TcpPort.Exceptions.PORT_IS_NOT_OPENED_EX);
			}

			// API-function call. 
			try
			{
				NetworkStream port_stream = m_port.GetStream();
				// The write timeout is set on the stream on every call; a timeout surfaces as
				// IOException and becomes WRITE_TIMEOUT_EX.
				port_stream.WriteTimeout = WRITE_TIMEOUT_MS;
				port_stream.Write(buffer, 0, buffer.Length);
			}
			catch (IOException ix)
			{
				return new TcpPortResult((int)TcpPort.Exceptions.WRITE_TIMEOUT_EX, ix.Message);
			}
			catch (Exception e)
			{
				return new TcpPortResult((int)TcpPort.Exceptions.WRITE_PORT_EX, e.Message);
			}
			return new TcpPortResult((int)TcpPort.Exceptions.NO_EX);
		}
		public override IPortResult Receive(object parameters, ref int realRead)
        {
            return Receive(parameters, 0, ref realRead);
        }
        public override IPortResult Receive(object parameters, int offset, ref int realRead)
		{
            // realRead starts at offset, so it ends as the count of valid bytes from index 0.
            realRead = offset;
			// Check if parameter is correct data structure.
			byte[] buffer = parameters as byte[];			
			if (buffer == null)
			{
				return new TcpPortResult((int)TcpPort.Exceptions.NULL_EX);
			}

			// Check if port is opened.
			if (!IsOpened())
			{
				return new TcpPortResult((int)TcpPort.Exceptions.PORT_IS_NOT_OPENED_EX);
			}

			try
			{
				// API-function call.  
				NetworkStream port_stream = m_port.GetStream();
                
                /////////////////////////////////////////
                //       Method of sure reading        //
                /////////////////////////////////////////
                port_stream.ReadTimeout = m_read_timeout;
                int now_read = 0;
                // Reads until the buffer is full. A Read returning 0 means the remote side closed,
                // which ends the loop with a partial buffer and NO_EX.
                while ((buffer.Length - offset) > 0)
                {
                    now_read = port_stream.Read(buffer, offset, (buffer.Length - offset));
                    offset = realRead += now_read;
                    if (now_read == 0)
                        break;
                }
                /////////////////////////////////////////
                /////////////////////////////////////////
			}
			catch (IOException ix)
			{
				// NetworkStream reports a read timeout as IOException, so it maps to
				// READ_TIMEOUT_EX, with realRead holding the bytes already received.
				return new TcpPortResult((int)TcpPort.Exceptions.READ_TIMEOUT_EX, ix.Message);
			}
			catch (Exception e)
			{
				return new TcpPortResult((int)TcpPort.Exceptions.READ_PORT_EX, e.Message);
			}
			return new TcpPortResult((int)TcpPort.Exceptions.NO_EX);
		}

		/// <summary>
		/// Bytes waiting to be received; the socket's count already leaves out those read.
		/// </summary>
		public override int ReminderSize()
		{
			if (IsOpened())
			{
				return m_port.Available;
			}
			return 0;
		}

		public override IPortResult Clear()
		{
			if (!IsOpened())
			{
				return new TcpPortResult((int)TcpPort.Exceptions.PORT_IS_NOT_OPENED_EX);
			}
			try
			{
				int reminder_size = m_port.Available;

				// Check port for reminding data and read it.
				if (reminder_size == 0)
				{
					return new TcpPortResult((int)TcpPort.Exceptions.NO_EX);
				}
             
				// The buffer is sized to exactly Available, so the read loop stops once those
				// bytes are in rather than waiting for more.
				byte[] buffer = new byte[reminder_size];
                int real_read = 0;
				IPortResult ret_val = Receive(buffer, ref real_read);
				if (ret_val.Code != (int)TcpPort.Exceptions.NO_EX)
				{
					return new TcpPortResult((int)TcpPort.Exceptions.CLEAR_PORT_EX, ret_val.ToString());
				}
			}
			catch (Exception e)
			{
				return new TcpPortResult((int)TcpPort.Exceptions.CLEAR_PORT_EX, e.Message);
			}
			return new TcpPortResult((int)TcpPort.Exceptions.NO_EX);
		}
	}
}
