/*
 * Drives a Modbus scales device through ScalesModbusCommands and adds a raw custom-command write
 * on top of the inherited ModbusMeter calls. WriteCustomCommand loads the shared m_delegate with a
 * command code, the payload length and a copy of the payload, then runs it through the
 * communication module. BuildRequest turns the delegate's command code and request bytes into
 * request data and falls back to the base request when the command builder returns null. Failures
 * surface as ModbusOperationException, split into communication failure and device rejection.
 */
using Communication.Protocols;
using Communication.Protocols.Modbus;
using Communication.Protocols.Modbus.Commands;
using System;
using System.Collections.Generic;

namespace Communication.Devices.LanlaLio
{
	public class ScalesPlatform : ModbusMeter
	{
		public class OverloadRecord
		{
			public int Index { get; set; }
			public int? TotalCount { get; set; }
			public int? LastWeight { get; set; }
			public DateTime? LastTime { get; set; }							// DateTime is a struct, and can not be set to null, so Nullable is used here
			public bool IsActive { get; set; }
		}

		public ScalesPlatform()
		{
			m_command = new ScalesModbusCommands();
		}
		
		public int Index { get; set; }
		
		public int MaxWeight { get; set; }
		
		public TimeSpan LifeTime { get; set; }
		
		public int DetectorOverloadThreshold { get; set; }
		public List<OverloadRecord> DetectorOverloads { get; set; }
		
		public int RailOverloadThreshold { get; set; }
		public List<OverloadRecord> RailOverloads { get; set; }
		
		public ushort RailConfiguration { get; set; }

		public void WriteCustomCommand(byte cmd_code, byte[] data)
		{
			// Null or empty data throws before anything is sent; the payload is copied into
			// m_delegate.Request, so the caller's array is not kept.
			if (data == null || data.Length == 0)
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_operation_arg_is_invalid));

			m_delegate.CmdCode = cmd_code;
			m_delegate.MemAddress = 0xffff;
			m_delegate.MemValue = (ushort)data.Length;
			m_delegate.Request = new byte[m_delegate.MemValue];
			Array.Copy(data, 0, m_delegate.Request, 0, data.Length);

			if (m_communication.Execute(m_communication_index, m_delegate.ExecutionRoutine) != ExecutionRoutineResult.OK)
			{
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_comm_failed));
			}

			// A device reply other than OK throws a write failure that carries the protocol code
			// and additional info.
			if (m_delegate.RetCode.Code != (byte)ModbusProtocolResultCode.mb_reply_ok)
			{
				throw new ModbusOperationException(new ModbusOperationResult(ModbusOperationResultCode.od_write_failed),
													new ModbusProtocolResult((ModbusProtocolResultCode)m_delegate.RetCode.Code, m_delegate.RetCode.AdditionalInfo));
			}
		}

		protected override void BuildRequest(ProtocolBase protocol)
		{
			// A platform with no parent is addressed by its own address; under a parent, the
			// default protocol address is used.
			protocol.Address = (m_parent == null) ? (byte)m_address.Value : ProtocolBase.DEFAULT_ADDRESS;
			protocol.RequestData = ((ScalesModbusCommands)m_command).BuildCommand(m_delegate.CmdCode, m_delegate.Request);
			if (protocol.RequestData != null)
				return;
			
			base.BuildRequest(protocol);
		}
	}
}
