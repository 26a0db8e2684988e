/*
 * Keeps one process-wide table of (lock object, port, protocol) entries and hands out list
 * positions as module indices. ShareIfPossibleOrCreate adds a fresh port with its protocol, or,
 * when a port of that name exists, adds an entry reusing that port and its lock object with a new
 * protocol. ExecuteOnInstance finds the entry under the table lock, then runs the caller's routine
 * under the entry's own lock. Entries sharing a port therefore run one at a time, while different
 * ports do not wait on each other. The shown code only appends to the table, so returned indices
 * keep pointing at their entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using NLog;
using Communication.Ports;
using Communication.Protocols;
using Communication.Protocols.IPMI;
using Communication.Protocols.Modbus;
using CommunicationModule.Protocols;
using CommunicationModule.Protocols.IPMI;
using Communication.Devices.Comtel;
using Communication.Devices.LanlaLio;
using CommunicationModule.Devices;

namespace CommunicationModule
{
	// Модуль работы с устройствами и платами по заданному протоколу
	// Сформированы роботы с основными типами последовательного и оверсетевого обмена
    public class CommunicationModule
    {
		/// <summary>
		/// Receives the entry's port and protocol and performs the whole exchange while the port's
		/// lock is held.
		/// </summary>
		public delegate void ExecutionRoutine(IPort port, IProtocol protocol);

		static object m_communication_objects_synchro = new object();
		/// <summary>
		/// Item1 is the lock object shared by all entries on one port; the list position is the
		/// index devices pass back.
		/// </summary>
		static List<Tuple<object, IPort, IProtocol>> m_communication_objects = new List<Tuple<object, IPort, IProtocol>>();

		// Возвращает индекс объекта в таблице
        public static int ShareIfPossibleOrCreate(string portname, ModuleType type = ModuleType.ModbusRTU_LormeRex_Serial)
        {
			// One lock over the lookup and the creation, so a port is registered once.
			lock (m_communication_objects_synchro)
			{
				// Monitor locks are reentrant, so the helpers locking the same object again on
				// this thread do not block.
				int module_ind = FindModuleIndex(portname);
				if (module_ind >= 0)
					return ShareExistingPort(module_ind, type);

				return CreateNewModule(portname, type);
			}
        }

        // Вызывается из Device-ов, для выполнения взаимодействия с устройством
		public static ModuleResult ExecuteOnInstance(int module_index, ExecutionRoutine del)
        {
			Tuple<object, IPort, IProtocol> item_to_use = null;
			lock (m_communication_objects_synchro)
			{
				// A bad index is reported as IndexOutOfRange instead of throwing.
				if (module_index < 0 || module_index >= m_communication_objects.Count)
					return ModuleResult.IndexOutOfRange;	// Error in call

				item_to_use = m_communication_objects[module_index]; 
			}

			// The table lock is already released, so a slow exchange blocks only this port. If the
			// routine throws, the exception propagates and the lock is released.
			lock (item_to_use.Item1)
			{
				del(item_to_use.Item2, item_to_use.Item3);
				return ModuleResult.Ok;
			}
        }

		public ModuleResult Execute(int module_index, ExecutionRoutine del)
        {
			return ExecuteOnInstance(module_index, del);
		}

		private static int CreateNewModule(string portname, ModuleType type = ModuleType.ModbusRTU_LormeRex_Serial)
		{
			Tuple<object, IPort, IProtocol> to_add = null;

			// Each type fixes both transport and protocol; an unlisted type throws
			// NotSupportedException before anything is added.
			switch (type)
			{
				case ModuleType.IPMI_Serial:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new ComPort(), new IPMIProtocol());
					break;
				case ModuleType.ModbusRTU_Serial:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new ComPort(), new ModbusProtocol());
					break;
				case ModuleType.ModbusRTU_LormeRex_Serial:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new ComPort(), new LormeRexModbusProtocol());
					break;
				case ModuleType.ModbusRTU_LormeRex_ISP_Serial:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new ComPort(), new LormeRexISPModBusProtocol());
					break;
				case ModuleType.ModbusRTU_TCP:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new TcpPort(), new ModbusProtocol());
					break;
				case ModuleType.ModbusRTU_LormeRex_TCP:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new TcpPort(), new LormeRexModbusProtocol());
					break;
				case ModuleType.ModbusTCP:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new TcpPort(), new ModbusTCPProtocol());
					break;
				case ModuleType.ModbusRTU_UDP:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new UdpPort(), new ModbusProtocol());
					break;
				case ModuleType.ModbusRTU_LormeRex_UDP:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new UdpPort(), new LormeRexModbusProtocol());
					break;
				case ModuleType.ModbusUDP:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new UdpPort(), new ModbusTCPProtocol());
					break;
				case ModuleType.Scoreboard:
					to_add = new Tuple<object, IPort, IProtocol>(new object(), new ComPort(), new ScoreboardProtocol());
					break;
				default:
					throw new NotSupportedException();
			}
			// The name is applied before the entry is added, so a name that fails to parse throws
			// and leaves the table unchanged.
			SetPortName(to_add.Item2, portname);

			lock (m_communication_objects_synchro)
			{
				m_communication_objects.Add(to_add);
				return m_communication_objects.Count - 1;
			}
		}

		// Связать новый протокол с существом порта
		private static int ShareExistingPort(int module_ind, ModuleType type = ModuleType.ModbusRTU_LormeRex_Serial)
		{
			ProtocolBase protocol = null;
			// Only the protocol follows type here; the port, its transport and its lock object
			// come from the existing entry.
			switch (type)
			{
				case ModuleType.IPMI_Serial:
					protocol = new IPMIProtocol();
					break;
				case ModuleType.ModbusRTU_Serial:
					protocol = new ModbusProtocol();
					break;
				case ModuleType.ModbusRTU_LormeRex_Serial:
					protocol = new LormeRexModbusProtocol();
					break;
				case ModuleType.ModbusRTU_LormeRex_ISP_Serial:
					protocol = new LormeRexISPModBusProtocol();
					break;
				case ModuleType.ModbusRTU_TCP:
					protocol = new ModbusProtocol();
					break;
				case ModuleType.ModbusRTU_LormeRex_TCP:
					protocol = new LormeRexModbusProtocol();
					break;
				case ModuleType.ModbusTCP:
					protocol = new ModbusTCPProtocol();
					break;
				case ModuleType.ModbusRTU_UDP:
					protocol = new ModbusProtocol();
					break;
				case ModuleType.ModbusRTU_LormeRex_UDP:
					protocol = new LormeRexModbusProtocol();
					break;
				case ModuleType.ModbusUDP:
					protocol = new ModbusTCPProtocol();
					break;
				case ModuleType.Scoreboard:
					protocol = new ScoreboardProtocol();
					break;
				default:
					throw new NotSupportedException();
			}

			lock (m_communication_objects_synchro)
			{
				if (module_ind >= m_communication_objects.Count)
					return -1;

				Tuple<object, IPort, IProtocol> other = m_communication_objects[module_ind];
				m_communication_objects.Add(new Tuple<object, IPort, IProtocol>(other.Item1, other.Item2, protocol));

				return m_communication_objects.Count - 1;
			}
		}

		// Serial ports take the name as it is (COM3, /dev/ttyUSB0); network ports take "ip:port"
		private static void SetPortName(IPort port, string portname)
		{
			if (port is ComPort com_port)
			{
				com_port.PortName = portname;
				return;
			}
			// The split is at the last colon: a name ending in ":502" gives port 502, and the text
			// before that colon must parse as an IP address. A name with no colon throws
			// ArgumentOutOfRangeException.
			int separator = portname.LastIndexOf(':');
			IPAddress address = IPAddress.Parse(portname.Substring(0, separator));
			string number = portname.Substring(separator + 1);
			if (port is TcpPort tcp_port)
			{
				tcp_port.IpAddress = address;
				tcp_port.IpPort = int.Parse(number);
			}
			else if (port is UdpPort udp_port)
			{
				udp_port.IpAddress = address;
				// UDP parses the number as ushort, so values above 65535 throw, while TCP parses
				// an int.
				udp_port.IpPort = ushort.Parse(number);
			}
		}

		private static int FindModuleIndex(string portname)
		{
			lock (m_communication_objects_synchro)
			{
				foreach (Tuple<object, IPort, IProtocol> element in m_communication_objects)
				{
					// The given name is compared with each port's ToString text, ignoring case.
					// The first hit is the entry that created the port, since shared entries are
					// appended after it.
					if (portname.ToLower() == element.Item2.ToString().ToLower())
						return m_communication_objects.IndexOf(element);
				}
				return -1;
			}
		}
    }

}
