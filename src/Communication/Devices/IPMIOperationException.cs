/*
 * Exception that pairs an IPMI operation result with the protocol-level result behind it, exposing
 * both codes and both messages.
 */
using System;
using Communication.Protocols.IPMI;
using CommunicationModule.Protocols.IPMI;

namespace Communication.Devices
{
	public class IPMIOperationException : Exception
	{
		protected IPMIOperationResult m_exception_code;
		protected IPMIProtocolResult m_protocol_exception_code;

		/// <summary>
		/// The default pairs CODE_OK with CODE_NO_EX and uses "OK" as the message.
		/// </summary>
		public IPMIOperationException()
			: base("OK")
		{
			m_exception_code = new IPMIOperationResult(IPMIOperationResult.CODE_OK);
            m_protocol_exception_code = new IPMIProtocolResult((int)IPMIProtocol.Exceptions.CODE_NO_EX);
		}
        public IPMIOperationException(IPMIOperationResult result)
            : base(result.ToString())
        {
            m_exception_code = result;
            // Without a protocol result, READ_ANSWER_EX is taken as the protocol code.
            m_protocol_exception_code = new IPMIProtocolResult((int)IPMIProtocol.Exceptions.READ_ANSWER_EX);
        }
        public IPMIOperationException(IPMIOperationResult result, IPMIProtocolResult protocol_result) 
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
