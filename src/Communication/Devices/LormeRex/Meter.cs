/*
 * Represents one meter slot on a tray. It stores the logic and hardware status values that the
 * owning Tray writes into it, and forwards power and transparent-mode requests to that Tray, which
 * passes them on to its backplane. Without a Tray parent, each forwarding call throws an
 * operation-not-supported exception.
 */
namespace Communication.Devices.LormeRex
{
	public class Meter : ModbusMeter
	{
		private uint m_logic_status;
		private byte m_hw_status;
		
		public Meter()
		{
			m_logic_status = 0;
			// Starts as not installed (0x0C) until a tray status read overwrites it.
			m_hw_status = TrayHwStatus.TRAY_NOT_INSTALL;
		}		

		public Meter(uint address)
			: this()
		{
			m_address.Value = address;
		}

		public uint LogicStatus
		{
			get
			{
				return m_logic_status;
			}
			set
			{
				m_logic_status = value;
			}
		}
		
		public byte HwStatus
		{
			get
			{
				return m_hw_status;
			}
			set
			{
				m_hw_status = value;
			}
		}

		public void TransparentOn()
		{
			Tray parent = m_parent as Tray;
			if (parent == null)
			{
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			}

			// Passes this meter's address as its slot position on the tray.
			parent.TransparentOn((byte)m_address.Value);
		}
		
		public void TransparentOff()
		{
			Tray parent = m_parent as Tray;
			if (parent == null)
			{
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			}
			parent.TransparentOff();
		}

		public void PowerOn()
		{
			Tray parent = m_parent as Tray;
			if (parent == null)
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			parent.PowerOn();
		}
		
		public void PowerOff()
		{
			Tray parent = m_parent as Tray;
			if (parent == null)
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			parent.PowerOff();
		}
	}
}
