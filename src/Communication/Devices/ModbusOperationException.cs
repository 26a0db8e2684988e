/*
 * Exception that pairs a Modbus operation result with the protocol-level result behind it,
 * exposing both codes and both messages.
 */
using System;
using Communication.Protocols.Modbus;

namespace Communication.Devices
{
	public class ModbusOperationException : Exception
	{
		protected ModbusOperationResult m_exception_code;
		protected ModbusProtocolResult m_protocol_exception_code;

        public ModbusOperationException()
			: base("OK")
		{
			// The default pairs CODE_OK with CODE_NO_EX and uses "OK" as the message.
			m_exception_code = new ModbusOperationResult(ModbusOperationResult.CODE_OK);
            m_protocol_exception_code = new ModbusProtocolResult((int)ModbusProtocol.Exceptions.CODE_NO_EX);
		}
        public ModbusOperationException(ModbusOperationResult result)
            : base(result.ToString())
        {
            m_exception_code = result;
            // Without a protocol result, READ_ANSWER_EX is taken as the protocol code.
            m_protocol_exception_code = new ModbusProtocolResult((int)ModbusProtocol.Exceptions.READ_ANSWER_EX);
        }
        public ModbusOperationException(ModbusOperationResult result, ModbusProtocolResult protocol_result) 
			: base(result.ToString())
		{
			m_exception_code = result;
            m_protocol_exception_code = protocol_result;
		}

        public int Code
        {
            get
            {
                return m_exception_code.Code;
            }
        }
        public int ProtocolException
        {
            get
            {
                return m_protocol_exception_code.Code;
            }
        }
		public string CodeMessage
		{
			get
			{
				return m_exception_code.ToString();
			}
		}
		public string ProtocolExceptionMessage
		{
			get
			{
                return m_protocol_exception_code.ToString();
			}
		}


        /// <summary>
        /// Appends the protocol message and the operation message to Exception.ToString. That text
        /// already holds the operation message, so it appears twice.
        /// </summary>
        public override string ToString()
		{
			return base.ToString() + ": " + ProtocolExceptionMessage + " - " + CodeMessage;
		}
	}
}
