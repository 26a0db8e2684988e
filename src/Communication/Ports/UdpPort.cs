/*
 * Wraps a UdpClient as a shared port. Callers set the remote address and port, and optionally a
 * local source address and port, while the port is closed. Open then binds and connects the
 * socket, and each further Open or Close only moves the holder count kept in PortBase. Send writes
 * one datagram to the remote endpoint and Receive takes one datagram into the caller's buffer.
 * Calls report their outcome as a UdpPortResult, while the setters throw UdpPortException instead.
 */
using System;
using System.Net.Sockets;
using System.Net;
using System.IO;
using System.Linq;

namespace Communication.Ports
{
	public class UdpPort : PortBase
	{
		UdpClient m_port;

		IPAddress m_ip_address;
		IPAddress m_ip_address_source;

		ushort m_ip_port;
		ushort m_ip_port_source;

		/// <summary>
		/// The part of the last datagram that did not fit the caller's buffer.
		/// </summary>
		byte[] m_datagram_rest;

		public UdpPort()
		{
			m_can_port_set_speed = false;
		}
		/// <summary>
		/// Returns "Port is not set" when neither address nor port was assigned, "0:port" when only
		/// the port was, and address:port otherwise.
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

		/// <summary>
		/// Local address to bind to at Open; Open uses it only when IpSourcePort is also non-zero.
		/// </summary>
		public IPAddress IpAddressSource
		{
			get
			{
				return m_ip_address_source;
			}

			set
			{
				if (IsOpened())
				{
					throw new UdpPortException(new UdpPortResult((int)UdpPort.Exceptions.PORT_SETTINGS_CANNOT_BE_CHANGED_EX));
				}
				if (value == null)
				{
					throw new UdpPortException(new UdpPortResult((int)UdpPort.Exceptions.NULL_EX));
				}
				m_ip_address_source = value;
			}
		}
		public ushort IpSourcePort
		{
			get
			{
				return m_ip_port_source;
			}

			set
			{
				if (IsOpened())
				{
					throw new UdpPortException(new UdpPortResult((int)UdpPort.Exceptions.PORT_SETTINGS_CANNOT_BE_CHANGED_EX));
				}
				// For a ushort this check rejects only 0, and it reports NULL_EX, so a source port
				// cannot be cleared back to the any-port binding once set.
				if (value <= 0)
				{
					throw new UdpPortException(new UdpPortResult((int)UdpPort.Exceptions.NULL_EX));
				}
				m_ip_port_source = value;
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
					throw new UdpPortException(new UdpPortResult((int)UdpPort.Exceptions.PORT_SETTINGS_CANNOT_BE_CHANGED_EX));
				}
				if (value == null)
				{
					throw new UdpPortException(new UdpPortResult((int)UdpPort.Exceptions.NULL_EX));
				}
				m_ip_address = value;
			}
		}

		public ushort IpPort
		{
			get
			{
				return m_ip_port;
			}

			set
			{
				if (IsOpened())
				{
					throw new UdpPortException(new UdpPortResult((int)UdpPort.Exceptions.PORT_SETTINGS_CANNOT_BE_CHANGED_EX));
				}
				if (value <= 0)
				{
					throw new UdpPortException(new UdpPortResult((int)UdpPort.Exceptions.NULL_EX));
				}
				m_ip_port = value;
			}
		}

		public override IPortResult Open()
		{
			// The socket is built when no holder has it open or when it is no longer connected;
			// otherwise Open only adds a holder.
			if (m_opened_ports_count == 0 || !IsOpened())
			{
				if (!IsOpened())
				{
					Close();
				}
				try
				{
					// Source address and port together bind to that exact local endpoint, a port
					// alone binds on all local addresses, and neither lets the system pick an
					// ephemeral port.
					if (m_ip_address_source != null && m_ip_port_source != 0)
					{
						m_port = new UdpClient(new IPEndPoint(m_ip_address_source, m_ip_port_source));
					}
					else if (m_ip_port_source != 0)
					{
						m_port = new UdpClient(m_ip_port_source);
					}
					else
					{
						m_port = new UdpClient();
					}
					m_port.Client.SendBufferSize = 8192;
					m_port.Client.ReceiveBufferSize = 8192;
					// The read timeout is copied into the socket here, so in this class a later
					// change to m_read_timeout takes effect only at the next Open.
					m_port.Client.ReceiveTimeout = m_read_timeout;
					m_port.Client.SendTimeout = UdpPort.WRITE_TIMEOUT_MS;
					// Connect fixes the default remote endpoint without exchanging any packet; a
					// null IpAddress makes it throw, which becomes OPEN_PORT_EX.
					m_port.Connect(m_ip_address, m_ip_port);
					m_port.DontFragment = false;	// May be in future we should set it to true...
					// The holder count rises only after every step above has succeeded.
					m_opened_ports_count++;
				}
				catch (Exception e)
				{
					// The socket bound before the failure is released, so a retry can bind again.
					if (m_port != null)
						m_port.Close();
					return new UdpPortResult((int)UdpPort.Exceptions.OPEN_PORT_EX, e.Message);
				}
			}
			else
			{
				m_opened_ports_count++;
			}
			return new UdpPortResult((int)UdpPort.Exceptions.NO_EX);
		}
		public override IPortResult Close()
		{
			if (m_opened_ports_count == 0) // There are no devices that want to open port.
			{
				return new UdpPortResult((int)UdpPort.Exceptions.NO_EX);
			}
			// Only the last holder closes the socket, and if that close throws, the count is left
			// unchanged. For example, two Opens give a count of 2; the first Close drops it to 1
			// without touching the socket and the second closes it.
			if (m_opened_ports_count == 1)
			{
				try
				{
					m_port.Close();
				}
				catch (Exception e)
				{
					return new UdpPortResult((int)UdpPort.Exceptions.CLOSE_PORT_EX, e.Message);
				}
			}
			m_opened_ports_count--;
			return new UdpPortResult((int)UdpPort.Exceptions.NO_EX);
		}
		public override bool IsOpened()
		{
			// Relies on Socket.Connected, which UdpClient.Connect sets for this connectionless
			// socket.
			return (m_port != null && m_port.Client != null && m_port.Client.Connected);
		}

		/// <summary>
		/// Accepts only a byte[]; anything else, including null, gives NULL_EX. A short write count
		/// gives WRITE_PORT_EX, an IOException gives WRITE_TIMEOUT_EX and any other exception gives
		/// WRITE_PORT_EX.
		/// </summary>
		public override IPortResult Send(object parameters)
		{
			byte[] data = parameters as byte[];
			if (data == null)
			{
				return new UdpPortResult((int)UdpPort.Exceptions.NULL_EX);
			}
			if (!IsOpened())
			{
				return new UdpPortResult((int)UdpPort.Exceptions.PORT_IS_NOT_OPENED_EX);
			}
			try
			{
				int real_write = m_port.Send(data, data.Length);
				if (real_write != data.Length)
				{
					return new UdpPortResult((int)UdpPort.Exceptions.WRITE_PORT_EX);
				}
			}
			catch (IOException ix)
			{
				return new UdpPortResult((int)UdpPort.Exceptions.WRITE_TIMEOUT_EX, ix.Message);
			}
			catch (Exception e)
			{
				return new UdpPortResult((int)UdpPort.Exceptions.WRITE_PORT_EX, e.Message);
			}
			return new UdpPortResult((int)UdpPort.Exceptions.NO_EX);
		}
		public override IPortResult Receive(object parameters, ref int realRead)
        {
            return Receive(parameters, 0, ref realRead);
        }
        /// <summary>
        /// The offset only seeds realRead, and the datagram is always copied to the start of the
        /// buffer.
        /// </summary>
        public override IPortResult Receive(object parameters, int offset, ref int realRead)
		{
            realRead = offset;
			// Check parameters.
			byte[] buffer = parameters as byte[];
			if (buffer == null)
			{
				return new UdpPortResult((int)UdpPort.Exceptions.NULL_EX);
			}

			if (!IsOpened())
			{
				return new UdpPortResult((int)UdpPort.Exceptions.PORT_IS_NOT_OPENED_EX);
			}
			try
			{
				// This endpoint is only a ref slot that Receive overwrites with the datagram's
				// actual source.
				IPEndPoint sender = new IPEndPoint(IpAddress, IpPort);				
				byte[] temp = m_datagram_rest ?? m_port.Receive(ref sender);
				// A datagram longer than the buffer fills the buffer, and the rest of it is handed
				// out by the next Receive. For example, 300 bytes into a 256-byte buffer copies
				// 256 bytes, sets realRead to 256 and keeps 44 bytes for the next call.
				realRead = temp.Length < buffer.Length ? temp.Length : buffer.Length;
				Array.Copy(temp, 0, buffer, 0, realRead);
				m_datagram_rest = temp.Length > realRead ? temp.Skip(realRead).ToArray() : null;
			}
			catch (IOException ix)
			{
				return new UdpPortResult((int)UdpPort.Exceptions.READ_TIMEOUT_EX, ix.Message);
			}
			// The socket itself reports a receive timeout this way.
			catch (SocketException sx) when (sx.SocketErrorCode == SocketError.TimedOut)
			{
				return new UdpPortResult((int)UdpPort.Exceptions.READ_TIMEOUT_EX, sx.Message);
			}
			catch (Exception e)
			{
				return new UdpPortResult((int)UdpPort.Exceptions.READ_PORT_EX, e.Message);
			}
			return new UdpPortResult((int)UdpPort.Exceptions.NO_EX);
		}

		/// <summary>
		/// Bytes waiting to be received; the socket's count already leaves out those read.
		/// </summary>
		public override int ReminderSize()
		{
			if (IsOpened())
			{
				return m_port.Available + (m_datagram_rest == null ? 0 : m_datagram_rest.Length);
			}
			return 0;
		}

		public override IPortResult Clear()
		{
			if (!IsOpened())
			{
				return new UdpPortResult((int)UdpPort.Exceptions.PORT_IS_NOT_OPENED_EX);
			}
			try
			{
				m_datagram_rest = null;
				int reminder_size = m_port.Available;
				
				// Check port for reminding data and read it: Receive takes a single datagram per
				// call, so read until nothing is queued.
				while (reminder_size > 0)
				{
					byte[] buffer = new byte[reminder_size];
					int real_read = 0;
					IPortResult ret_val = Receive(buffer, ref real_read);
					if (ret_val.Code != (int)UdpPort.Exceptions.NO_EX)
					{
						return new UdpPortResult((int)UdpPort.Exceptions.CLEAR_PORT_EX, ret_val.ToString());
					}
					reminder_size = m_port.Available;
				}
			}
			catch (Exception e)
			{
				return new UdpPortResult((int)UdpPort.Exceptions.CLEAR_PORT_EX, e.Message);
			}

			return new UdpPortResult((int)UdpPort.Exceptions.NO_EX);
		}
	}
}
