/*
 * Models a tray that sits on a backplane and keeps one Meter child per occupied slot. TrayHwStatus
 * names the hardware status bytes, and CreateMeters and ReadStatus keep the Meter children in step
 * with per-slot status. The EEPROM, configuration and status commands go through the shared
 * m_delegate. BuildRequest addresses the parent Backplane and embeds its ID, the tray address and
 * m_id, so device commands need a Backplane parent; the public methods check this and throw
 * otherwise. Power and transparent mode are passed up to the Backplane.
 */
using Communication.Protocols;
using Communication.Protocols.Modbus;
using Communication.Protocols.Modbus.Commands;
using System;
using System.Collections.Generic;

namespace Communication.Devices.LormeRex
{
	public static class TrayHwStatus
	{
		public const byte TRAY_OPERATION_OK					= 0x00;
		public const byte TRAY_OPERATION_PROGRESS			= 0x01;
		public const byte TRAY_OPERATION_ASSIGNED			= 0x02;
		public const byte TRAY_OPERATION_NOT_ASSIGNED		= 0x03;
		
		public const byte TRAY_NOT_INSTALL					= 0x0C;
		public const byte TRAY_NOT_REGISTER					= 0x0D;
		public const byte TRAY_NOT_CONNECTED				= 0x0E;
		
		/// <summary>
		/// Error codes 0x11, 0x12 and 0x14 are none of the four OK codes, so ReadStatus maps them
		/// to DLS_ERROR.
		/// </summary>
		public const byte TRAY_ERROR_BIT					= 0x11;
		public const byte TRAY_EE_ERROR_BIT					= 0x12;
		public const byte TRAY_POWER_FAIL_BIT				= 0x14;
		
		/// <summary>
		/// The top bit flags power and is masked off before a status is compared.
		/// </summary>
		public const byte TRAY_POWER_BIT					= 0x80;

		public static bool IsOk(byte status)
		{
			// Ignores the power bit: 0x81 gives 0x01 and counts as OK, while 0x8C gives 0x0C (not
			// installed) and does not.
			byte real = (byte)(status & 0x7f);
			return (real == TRAY_OPERATION_OK) || (real == TRAY_OPERATION_PROGRESS) || (real == TRAY_OPERATION_ASSIGNED) || (real == TRAY_OPERATION_NOT_ASSIGNED);
		}		
	}
	
	public class Tray : DeviceEngine
	{
		/// <summary>
		/// The configuration block at 0x0100 is three bytes (power control, com type, after-reset
		/// action), so 0x0102 is its third byte, which PowerUpAfterReset writes alone.
		/// </summary>
		public const ushort TRAY_TYPE_TRAY_ADDRESS			= 0x0008;
		public const ushort TRAY_CFG_DATA_ADDRESS			= 0x0100;
		public const ushort RESET_ACTION_VAR_ADDRESS		= 0x0102;

		private uint m_logic_status;
		private byte m_hw_status;
		private byte m_tray_type;
		private byte m_com_type;
		private byte m_power_control;
		private byte m_after_reset_action;
		/// <summary>
		/// Cached power state: PowerOn and PowerOff skip the backplane call when it already
		/// matches, and the LogicStatus setter recomputes it.
		/// </summary>
		bool m_is_power_on;
		
		public Tray(uint address)
		{
			m_command = new BpTrayModbusCommands();
			m_address.Value = address;
			m_logic_status = LogicStatuses.DLS_IS_NOT_CONNECTED;
			m_hw_status = TrayHwStatus.TRAY_NOT_CONNECTED;
			m_after_reset_action = m_com_type = m_power_control = 0;
			m_is_power_on = false;
		}
		
		public bool IsPowerOn
		{
			get
			{
				return m_is_power_on;
			}
		}

		public uint LogicStatus
		{
			get
			{
				return m_logic_status;
			}
			set
			{
				// Setting the logic status also derives the power flag from DLS_POWER_ENABLE, so
				// the two stay consistent.
				m_logic_status = value;
				if ((m_logic_status & LogicStatuses.DLS_POWER_ENABLE) != 0)
				{
					m_is_power_on = true;
				}
				else
				{
					m_is_power_on = false;
				}
			}
		}
		
		public byte HWStatus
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

		public byte TrayType
		{
			get
			{
				return m_tray_type;
			}
			set
			{
				m_tray_type = value;
			}
		}

		public byte ComType
		{
			get
			{
				return m_com_type;
			}
			set
			{
				m_com_type = value;
			}
		}

		public byte PowerControl
		{
			get
			{
				return m_power_control;
			}
			set
			{
				m_power_control = value;
			}
		}
		
		/// <summary>
		/// Both arrays are indexed by slot minus one and must hold exactly METER_ON_TRAY_COUNT
		/// entries; null or other lengths return without changing anything.
		/// </summary>
		public void CreateMeters(uint[] meter_logic_statuses, byte[] meter_hw_statuses, int comm_module_index)
		{
			if (meter_logic_statuses == null || meter_hw_statuses == null)
				return;
			if (meter_logic_statuses.Length != Sizes.METER_ON_TRAY_COUNT || meter_hw_statuses.Length != Sizes.METER_ON_TRAY_COUNT)
				return;
			
			for (byte i = Sizes.FIRST_METER; i <= Sizes.LAST_METER; i++)
			{
				// A present slot gets a Meter created the first time it is seen, then refreshed
				// with its status, this tray as parent and this tray's communication module under
				// the given index. An absent slot has its Meter removed.
				if ((meter_logic_statuses[i-1] & MeterStatusMask.MLM_PRESENT) != 0)					// Present
				{
					if (m_children.Get(i) == null)
					{
						m_children.Add(new Meter(i));
					}

					Meter meter = m_children.Get(i) as Meter;
					meter.LogicStatus = meter_logic_statuses[i - 1];
					meter.HwStatus = meter_hw_statuses[i - 1];
					meter.Parent = this;
					meter.Communication = new KeyValuePair<int, CommunicationModule.CommunicationModule>(comm_module_index, m_communication);
				}
				else
				{
					Meter meter = m_children.Get(i) as Meter;
					if(meter!= null)
						m_children.Remove(meter.Addr.Value);
				}
			}
		}

		/// <summary>
		/// Works only under a Backplane. The optional arrays, when given, receive each slot's
		/// hardware and logic status at slot minus one, so they need at least LAST_METER entries.
		/// </summary>
		public void ReadStatus(uint[] meter_logic_statuses = null, byte[] meter_hw_statuses = null)
		{
			if (!(m_parent is Backplane))
			{
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			}
			m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_TRAY_GET_STATUS;
			if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ExecutionRoutineResult.OK)
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_comm_failed));
			if (m_delegate.RetCode.Code != (byte)ModbusProtocolResultCode.mb_reply_ok)
			{
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_args_format_not_match),
													new ModbusProtocolResult((ModbusProtocolResultCode)m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
			}

			// Reply byte 5 is the after-reset action, and byte 5+i is the hardware status of slot
			// i.
			m_after_reset_action = m_delegate.Response[5];
			for (byte i = Sizes.FIRST_METER; i <= Sizes.LAST_METER; i++)
			{
				byte tmp_hw_status = m_delegate.Response[5 + i];
				uint tmp_logic_status = 0;
				// Maps on the status without the power bit; every value not listed, including
				// 0x0D, 0x0E and the error codes, becomes DLS_ERROR. Example: 0x82 maps to
				// DLS_OPERATION_IS_ASSIGNED, while the meter keeps 0x82 as HwStatus.
				switch (tmp_hw_status & 0x7F)
				{
					case TrayHwStatus.TRAY_OPERATION_OK:
						tmp_logic_status |= LogicStatuses.DLS_FREE;
						break;

					case TrayHwStatus.TRAY_OPERATION_PROGRESS:
						tmp_logic_status |= LogicStatuses.DLS_OPERATION_IN_PROGRESS;
						break;

					case TrayHwStatus.TRAY_OPERATION_ASSIGNED:
						tmp_logic_status |= LogicStatuses.DLS_OPERATION_IS_ASSIGNED;
						break;

					case TrayHwStatus.TRAY_OPERATION_NOT_ASSIGNED:
						tmp_logic_status |= LogicStatuses.DLS_OPERATION_IS_NOT_ASSIGNED;
						break;

					case TrayHwStatus.TRAY_NOT_INSTALL:
						tmp_logic_status |= LogicStatuses.DLS_IS_NOT_INSTALLED;
						break;

					default:
						tmp_logic_status |= LogicStatuses.DLS_ERROR;
						break;
				}
				if ((tmp_logic_status & LogicStatuses.DLS_SELECT) != 0)
				{
					tmp_logic_status |= LogicStatuses.DLS_SELECT;
				}
				// Slots without a Meter child still fill the optional output arrays.
				Meter meter = m_children.Get(i) as Meter;
				if (meter != null)
				{
					meter.HwStatus = tmp_hw_status;
					meter.LogicStatus = tmp_logic_status;
				}

				if (meter_hw_statuses != null)
					meter_hw_statuses[i - 1] = tmp_hw_status;
				if (meter_logic_statuses != null)
					meter_logic_statuses[i - 1] = tmp_logic_status;
			}
		}

		public void ReadConfiguration()
		{
			// Two EEPROM reads: three configuration bytes from 0x0100, then the one-byte tray type
			// from 0x0008.
			byte[] data = ReadEEPROM(TRAY_CFG_DATA_ADDRESS, 3);
			m_power_control = data[0];
			m_com_type = data[1];
			m_after_reset_action = data[2];

			data = ReadEEPROM(TRAY_TYPE_TRAY_ADDRESS, 1);
			m_tray_type = data[0];
		}

		public void WriteConfiguration(byte com_type, byte power_ctrl)
		{
			// The third byte reuses the cached after-reset action, which is 0 after construction.
			// Read the configuration or status first, or the cached value is written to the
			// device.
			WriteEEPROM(TRAY_CFG_DATA_ADDRESS, new byte[] { power_ctrl, com_type, m_after_reset_action });
			m_power_control = power_ctrl;
			m_com_type = com_type;
		}

		public void PowerUpAfterReset(bool enable)
		{
			// Stores 1 or 0; the cache changes only after the write returns without throwing.
			WriteEEPROM(RESET_ACTION_VAR_ADDRESS, new byte[] { enable ? (byte)1 : (byte)0 });
			m_after_reset_action = enable ? (byte)1 : (byte)0;
		}

		public void TransparentOn(byte meter_position)
		{
			Backplane parent = m_parent as Backplane;
			if (parent == null)
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			parent.TransparentOn((byte)m_address.Value, meter_position);
		}

		public void TransparentOff()
		{
			Backplane parent = m_parent as Backplane;
			if (parent == null)
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			parent.TransparentOff();
		}

		public void PowerOn()
		{
			// Returns at once if already on; the flag is set only after the backplane call
			// returns.
			if (m_is_power_on)
				return;

			Backplane parent = m_parent as Backplane;
			if (parent == null)
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			parent.PowerOn();
			m_is_power_on = true;
		}

		public void PowerOff()
		{
			if (!m_is_power_on)
				return;

			Backplane parent = m_parent as Backplane;
			if (parent == null)
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			parent.PowerOff();
			m_is_power_on = false;
		}
		
		public byte[] ReadEEPROM(ushort address, ushort byte_number)
		{
			if (!(m_parent is Backplane))
			{
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			}

			if (byte_number == 0)
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_arg_is_invalid));

			// Reads in chunks of at most 240 bytes: 500 bytes from address A take reads of 240 at
			// A, 240 at A+240 and 20 at A+480.
			byte[] ret = new byte[byte_number];
			int accum = 0;
			while (byte_number > 0)
			{
				ushort to_read = byte_number;
				if (byte_number > 240)
					to_read = 240;

				m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_TRAY_EEPROM_READ;
				m_delegate.MemAddress = address;
				m_delegate.MemValue = to_read;
				// A null request marks a read; BuildRequest passes it on along with the address
				// and length.
				m_delegate.Request = null;

				if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ExecutionRoutineResult.OK)
					throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_comm_failed));
				if (m_delegate.RetCode.Code != (byte)ModbusProtocolResultCode.mb_reply_ok)
				{
					throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_read_failed),
														new ModbusProtocolResult((ModbusProtocolResultCode)m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
				}
				// The data in each reply starts at byte 5.
				Array.Copy(m_delegate.Response, 5, ret, accum, to_read);
				accum += to_read;
				address += to_read;
				byte_number -= to_read;
			}

			return ret;
		}

		public void WriteEEPROM(ushort address, byte[] data)
		{
			if (!(m_parent is Backplane))
			{
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_not_supported));
			}

			if (data == null || data.Length == 0)
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_arg_is_invalid));

			int accum = 0;
			int remaining = data.Length;
			while (remaining > 0)
			{
				// Chunks of at most 240 bytes fit the single length byte BuildRequest sends. A
				// failure on any chunk throws after the earlier chunks were already sent.
				ushort to_write = (ushort)remaining;
				if (remaining > 240)
					to_write = 240;

				m_delegate.CmdCode = (byte)EnumBpTrayModbusCommands.CMD_TRAY_EEPROM_WRITE;
				m_delegate.MemAddress = address;
				m_delegate.MemValue = to_write;
				m_delegate.Request = new byte[m_delegate.MemValue];
				Array.Copy(data, accum, m_delegate.Request, 0, to_write);

				if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ExecutionRoutineResult.OK)
					throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_comm_failed));
				if (m_delegate.RetCode.Code != (byte)ModbusProtocolResultCode.mb_reply_ok)
				{
					throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_write_failed),
														new ModbusProtocolResult((ModbusProtocolResultCode)m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
				}

				accum += to_write;
				address += to_write;
				remaining -= to_write;
			}
		}
		
		protected override void BuildRequest(ProtocolBase protocol)
		{
			// Casts m_parent to Backplane, so it relies on the callers' Backplane check.
			uint id = ((Backplane)m_parent).ID;
			protocol.Address = (byte)((Backplane)m_parent).Addr.Value;

			// The status command carries no memory address or data, so it uses the shorter builder
			// with a zero trailing word.
			if (m_delegate.CmdCode == (byte)EnumBpTrayModbusCommands.CMD_TRAY_GET_STATUS)
			{
				protocol.RequestData = ((BpTrayModbusCommands)m_command).BuildCommand(m_delegate.CmdCode, id, (byte)m_address.Value, m_id, (ushort)0);
				return;
			}

			// Every other command sends MemAddress widened to uint, MemValue cut to a byte, and
			// the request bytes (null for reads).
			protocol.RequestData = ((BpTrayModbusCommands)m_command).BuildCommand(m_delegate.CmdCode, id, (byte)m_address.Value, m_id, (uint)m_delegate.MemAddress, (byte)m_delegate.MemValue, m_delegate.Request);
		}
	}
}
