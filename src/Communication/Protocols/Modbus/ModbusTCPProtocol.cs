/*
 * Modbus TCP in master mode: each request is an MBAP header (transaction ID, protocol 0, length,
 * unit ID = Address) followed by the function code and the request body, with no CRC. The reply
 * header is read first and its length tells how much follows, so the same exchange runs over
 * TcpPort and UdpPort. The command set, codes and result of ModbusProtocol are shared.
 */
using System;
using System.Linq;
using Communication.Ports;

namespace Communication.Protocols.Modbus
{
    public class ModbusTCPProtocol : ModbusProtocol
    {
        /// <summary>
        /// The MBAP header is 7 bytes: transaction ID (2), protocol ID (2), length (2) and unit ID
        /// (1).
        /// </summary>
        private const int MBAP_SIZE = 7;

        /// <summary>
        /// The transaction ID goes up once for each attempt and wraps from 65535 to 0. A reply
        /// header must echo it.
        /// </summary>
        private ushort m_transaction_id;

        /// <summary>
        /// Only a TIMEOUT causes a retry, and each retry is a new transaction with a new ID. Any
        /// other failure or success is returned at once.
        /// </summary>
        public override ProtocolResultBase Execute()
        {
            if (Mode != ProtocolMode.Master)
            {
                throw new NotSupportedException("Only master mode is supported in Modbus TCP");
            }
            ModbusProtocolResult result = null;
            for (uint retry = 0; retry < Retries; retry++)
            {
                result = TransactionRoutine();
                if (result.Code != ConnectionCodes.TIMEOUT)
                {
                    break;
                }
            }
            return result;
        }

        private ModbusProtocolResult TransactionRoutine()
        {
            if (!m_command_set.IsCommand(Command))
            {
                return new ModbusProtocolResult(ConnectionCodes.ILLEGAL_PARAMETERS);
            }
            // The wire function code is Command shifted by CommandOffset, and the reply's function
            // byte is checked against this value.
            byte function = (byte)(Command + CommandOffset);
            int body_size = RequestData == null ? 0 : RequestData.Length;
            m_transaction_id++;

            byte[] request = new byte[MBAP_SIZE + 1 + body_size];
            request[0] = (byte)(m_transaction_id >> 8);
            request[1] = (byte)m_transaction_id;
            // The length field counts the unit ID and the function byte as well as the body, hence
            // the +2. A 4-byte body gives a length of 6 and a 12-byte request. Bytes 2 and 3 stay
            // 0, which is protocol ID 0.
            request[4] = (byte)((body_size + 2) >> 8);
            request[5] = (byte)(body_size + 2);
            request[6] = Address;
            request[7] = function;
            if (body_size > 0)
            {
                Array.Copy(RequestData, 0, request, MBAP_SIZE + 1, body_size);
            }

            // Clearing the port before sending drops bytes left over from an earlier exchange,
            // such as a late reply, which would otherwise be read as this header.
            IPortResult port_result = m_port.Clear();
            if (port_result.Code != PortResultCodes.OK)
            {
                return new ModbusProtocolResult(ConnectionCodes.CANNOT_CLEAR_PORT, port_result.ToString());
            }
            port_result = m_port.Send(request);
            if (port_result.Code != PortResultCodes.OK)
            {
                return new ModbusProtocolResult(ConnectionCodes.CANNOT_SEND, port_result.ToString());
            }

            byte[] header = new byte[MBAP_SIZE];
            int received = 0;
            // A short read is let through here, so that an empty receive becomes TIMEOUT and can
            // be retried, while a partial header becomes INVALID_FRAME instead of CANNOT_READ.
            port_result = m_port.Receive(header, ref received);
            if (port_result.Code != PortResultCodes.OK && port_result.Code != PortResultCodes.NOT_ENOUGH_BYTES)
            {
                return new ModbusProtocolResult(ConnectionCodes.CANNOT_READ, port_result.ToString());
            }
            if (received == 0)
            {
                return new ModbusProtocolResult(ConnectionCodes.TIMEOUT, port_result.ToString());
            }
            // The length must be at least 3: the unit ID, the function and at least one more byte.
            // That guarantees pdu[1] exists for an exception reply.
            int length = header[4] << 8 | header[5];
            if (received != MBAP_SIZE || header[0] != request[0] || header[1] != request[1] || header[2] != 0 || header[3] != 0 || length < 3)
            {
                return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME, BitConverter.ToString(header, 0, received));
            }

            // The unit ID was already read as header[6], so the remaining PDU is length - 1 bytes.
            byte[] pdu = new byte[length - 1];
            port_result = m_port.Receive(pdu, ref received);
            if (received != pdu.Length)
            {
                return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME_LENGTH, port_result.ToString());
            }
            // Masking 0x7F lets an exception reply (function | 0x80) pass the function check. The
            // unit ID is not checked when Address is DEFAULT_ADDRESS.
            if ((pdu[0] & 0x7F) != function || (Address != DEFAULT_ADDRESS && header[6] != Address))
            {
                return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME, BitConverter.ToString(pdu));
            }
            if ((pdu[0] & 0x80) != 0)
            {
                // pdu[1] is the device's exception code, and ExceptionResult turns it into one of
                // the device exception results.
                return ExceptionResult(pdu[1]);
            }
            // ResponseData is the PDU after the function byte. For example, a read of 3 holding
            // registers gives a byte count of 6 followed by six data bytes.
            ResponseData = pdu.Length > 1 ? pdu.Skip(1).ToArray() : null;
            return new ModbusProtocolResult(ConnectionCodes.OK);
        }
    }
}
