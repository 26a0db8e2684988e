/*
 * Keeps devices ordered by Addr.Value. Every Add and AddRange re-sorts the whole list, and
 * removals keep the order because they only delete entries. Changes take m_synchro, and lookups by
 * address scan from the start and stop at the first match. Duplicate addresses are allowed, so
 * address-based lookups and removals act on the first match only.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Communication.Devices
{
	public class DeviceList : IEnumerable<Device>
	{
		object m_synchro;

		protected List<Device> m_devices;

		public DeviceList()
		{
			m_synchro = new Object();
			m_devices = new List<Device>();
			Clear();
		}

		// Get the device list enumerator
		public IEnumerator<Device> GetEnumerator()
		{
			// Enumerates the current list instance. Sorting replaces m_devices with a new list, so
			// an enumerator taken before an Add keeps walking the old list.
			return m_devices.GetEnumerator();
		}
		
		// Add a device to the internal list
		public bool Add(Device device)
		{
			if (device == null)
			{
				return false;
			}
			lock (m_synchro)
			{
				m_devices.Add(device);
				// OrderBy is a stable sort, so devices with equal addresses keep their insertion
				// order.
				SortByAddress();
			}
			return true;
		}
		// Remove a device with a specified address from the internal list
		public bool Remove(uint address)
		{
			lock (m_synchro)
			{
				// Removes only the first device with this address.
				int pos = IndexOfAddress(address);
				if (pos == -1)
				{
					return false;
				}
				m_devices.RemoveAt(pos);
			}
			return true;
		}
        public bool Erase()
        {
            lock (m_synchro)
            {
                m_devices.Clear();
            }
            return true;
        }

		// Remove a device from the internal list by its position. index - the zero-base device index in the internal list
		public bool RemoveByPosition(int index)
		{
			lock (m_synchro)
			{
				// Out-of-range indexes return false rather than throwing.
				if (index < 0 || index >= m_devices.Count)
				{
					return false;
				}
				m_devices.RemoveAt(index);
			}
			return true;
		}
		// Add a device range (the device list) to the internal list
		public bool AddRange(DeviceList range)
		{
			lock (m_synchro)
			{
				// A null range throws from List.AddRange.
				m_devices.AddRange(range);
				SortByAddress();
			}
			return true;
		}
		// Remove all devices, which addresses between min_address/max_address
		public bool RemoveRange(uint min_address, uint max_address)
		{
			if (min_address > max_address)
			{
				return false;
			}
			lock (m_synchro)
			{
				// Stepping i back after RemoveAt re-examines the element that slid into slot i,
				// and both bounds are inclusive. For example, addresses 3, 5, 7 with a range of 4
				// to 7 removes 5, rechecks index 1 and then removes 7.
				for (int i = 0; i < m_devices.Count; i++)
				{
					Device item = m_devices[i];
					if (item.Addr.Value >= min_address && item.Addr.Value <= max_address)
					{
						m_devices.RemoveAt(i);
						i--;
					}
				}
			}
			return true;
		}

		// Get a boolean value to define if there are some devices in the internal device list
		public bool HasChildren
		{
			get
			{
				return m_devices.Count != 0;
			}
		}
		// Get the number of the devices in the internal list
		public int Count
		{
			get
			{
				return m_devices.Count;
			}
		}

		// Remove all devices from the internal list
		public void Clear()
		{
			lock (m_synchro)
			{
				m_devices.Clear();
			}
		}

		// Get a device from the internal list by its address. If the device is not found, null will be returned
		public Device Get(uint address)
		{
			int pos = IndexOfAddress(address);
			if (pos == -1)
			{
				return null;
			}
			return m_devices[pos];
		}
		// Get or set device in some position. 
		public Device this[int i]
		{
			get
			{
				return (i < 0 || i >= m_devices.Count) ? null : m_devices[i];
			}
			// Out-of-range writes are ignored. No re-sort runs, so the address order holds only if
			// the new device has the same address as the one it replaces.
			set
			{
				if (i >= 0 && i < m_devices.Count)
				{
					m_devices[i] = value;
				}
			}
		}

		// Check does the specified device (address) exist in the internal device list
		public bool IsExist(Device device)
		{
			// Matches with Device.Equals rather than by address.
			for (int i = 0; i < m_devices.Count; i++)
			{
				if (m_devices[i].Equals(device))
				{
					return true;
				}
			}
			return false;
		}

		void SortByAddress()
		{
			m_devices = m_devices.OrderBy(item => item.Addr.Value).ToList();
		}
		/// <summary>
		/// Linear scan that returns the index of the first device with a matching address, or -1
		/// when none matches or the list is empty.
		/// </summary>
		int IndexOfAddress(uint address)
		{
			if (!HasChildren)
			{
				return -1;
			}
			for (int i = 0; i < m_devices.Count; i++)
			{
				if (m_devices[i].Addr.Value == address)
				{
					return i;
				}
			}
			return -1;
		}
		
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
