/*
 * Runs one IPMI request/response exchange over a serial port in master mode, using framed and
 * byte-escaped packets. Execute repeats ExecutionRoutine up to Retries times while the only
 * failure is a response timeout. ExecutionRoutine builds the frame with MakeRequestBuffer and
 * sends it. It gathers the reply in one or more reads, finds and unescapes the frame, and checks
 * addresses, completion code and sequence counter before copying the payload into ResponseData.
 * ProcessRequestBuffer and ProcessResponseBuffer apply and undo the escaping, with Insert2Array
 * and RemoveFromArray resizing arrays for them. m_counter is shared between building a request and
 * checking its reply, so the check only matches when no other request was sent in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Communication.Ports;
using Communication.Protocols.IPMI;
using Communication.Protocols.IPMI.Commands;
using Communication.Protocols;

namespace CommunicationModule.Protocols.IPMI
{
    public class IPMIProtocol : ProtocolBase
    {
        #region Constants

        /// <summary>
        /// Requests go to 0x20 from 0x0A. A valid reply carries the addresses the other way round,
        /// with 0x0A at byte 1 and 0x20 at byte 4.
        /// </summary>
        private const byte IPMI_REQUEST_ADDRESS = 0x0A;
        private const byte IPMI_RESPONSE_ADDRESS = 0x20;

        /// <summary>
        /// Frame delimiters. Inside a frame these values, like 0xAA, 0xA6 and 0x1B, are sent only
        /// in escaped form.
        /// </summary>
        private const byte IPMI_SERIAL_START_CHARACTER = 0xA0;
        private const byte IPMI_SERIAL_STOP_CHARACTER = 0xA5;

        #endregion

        public enum Exceptions
        {
            CODE_NO_EX = IPMIProtocolResult.SUCCESSUL,
            READ_ANSWER_EX = IPMIProtocolResult.PROTOCOL_CANNOT_READ_BLOCK,
        }

        /// <summary>
        /// Sequence byte placed at request byte 5. ExecutionRoutine adds 4 after each successful
        /// send, wrapping at 256, and expects the reply to echo the value sent. For example,
        /// sending 0xFC leaves 0x00, and the check compares against (byte)(0x00 - 4) = 0xFC.
        /// </summary>
        private byte m_counter = 0x00;
        /// <summary>
        /// Command table used to accept a function/command pair and to predict the reply size.
        /// </summary>
        private IPMICommand m_command_set = new IPMICommand();
        #region Public Methods

        /// <summary>
        /// Only master mode is served; every other mode throws. A retry happens only after
        /// RESPONSE_TIMEOUT_ERROR, and any other result ends the loop at once. If Retries is zero
        /// the loop never runs and null is returned.
        /// </summary>
        public override ProtocolResultBase Execute()
        {
            IPMIProtocolResult ret_val = null;
            switch (Mode)
            {
                case ProtocolMode.Master:
                    for (uint i = 0; i < Retries; i++)
                    {
                        ret_val = ExecutionRoutine();
                        if (ret_val.Code != IPMIProtocolResult.RESPONSE_TIMEOUT_ERROR)
                            break;
                    }
                    break;
                case ProtocolMode.FastStream:
                    throw new NotSupportedException("FastStream mode is not supported in IPMI");
                case ProtocolMode.Slave:
                    throw new NotSupportedException("Slave mode is not supported");
                case ProtocolMode.Listener:
                    throw new NotImplementedException("Listener mode is not implemented in IPMI");
                default:
                    throw new ArgumentException();
            }
            
            return ret_val;
        }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Performs one exchange. Each early return maps a failing step to a result code: no frame
        /// built, port not cleared, send failed, read failed, nothing received, malformed frame,
        /// nonzero completion code or wrong counter.
        /// </summary>
        protected IPMIProtocolResult ExecutionRoutine()
        {
            IPortResult p_result = null;
            int diff = 0;
            int received = 0;
            int full_received = 0;
            int response_size = 0;
            byte[] request = MakeRequestBuffer(ref response_size);
            if (request == null)
                return new IPMIProtocolResult(IPMIProtocolResult.PROTOCOL_WRONG_COMMAND);
            // Sized from the command's expected reply plus ResponseOffset extra bytes. Anything
            // longer is collected below through ReminderSize.
            byte[] response = new byte[response_size +  ResponseOffset];
            byte[] second_response = null;
            // Clearing first discards stale input, so the first read starts with this reply. A
            // clear failure is reported as a busy bus.
            p_result = m_port.Clear();
            if (p_result.Code != PortResult.NO_ERROR)
                return new IPMIProtocolResult(IPMIProtocolResult.PROTOCOL_BUS_OCCUPIED, p_result.ToString());
            p_result = m_port.Send(request);
            if (p_result.Code != PortResult.NO_ERROR)
                return new IPMIProtocolResult(IPMIProtocolResult.PROTOCOL_CANNOT_WRITE_BLOCK, p_result.ToString());
            // Counted only after a successful send, so from here on the value just sent is
            // m_counter - 4.
            m_counter += 4;

            //получаем первый ответ
            received = 0;
            p_result = m_port.Receive(response, ref received);
            // A read timeout is not an error here. received may stay 0, which becomes
            // RESPONSE_TIMEOUT_ERROR further down and lets Execute retry.
            if (p_result.Code != PortResult.NO_ERROR && p_result.Code != IPortResult.STATUS_RECEIVE_TIMEOUT)
                return new IPMIProtocolResult(IPMIProtocolResult.PROTOCOL_CANNOT_READ_BLOCK, p_result.ToString());

            // Strips ResponseOffset extra bytes from a non-empty read. When the first byte is 0x00
            // they are skipped from the front; otherwise they are cut from the end of the array.
            // With offset 1 and a read of [00 A0 0A ...], the frame then starts at index 0.
            if (ResponseOffset != 0 && received != 0)
            {
                received -= (int)ResponseOffset;
                if (response[0] == 0x00)
                    response = response.Skip((int)ResponseOffset).ToArray();
                else
                    response = response.Take(response.Length - (int)ResponseOffset).ToArray();
            }
            full_received += received;
            // Short pause so bytes still in transit reach the port buffer before ReminderSize is
            // checked.
            Thread.Sleep(10);
            //проверка буфера на наличие данных, если они есть то ответ состоит из двух и более буферов
            int reminder_size = m_port.ReminderSize();
            // The rest is read only if it keeps the total under 128 bytes. Otherwise it stays in
            // the port, and the reply is judged on the first read alone.
            if (reminder_size > 0 && (reminder_size < (128 - full_received)))
            {
                second_response = new byte[reminder_size];

                p_result = m_port.Receive(second_response, ref received);
                if (p_result.Code == PortResult.NO_ERROR && received > 0)
                {
                    full_received += received;
                    List<byte> lst = new List<byte>();
                    // The rest follows the bytes received so far, not the unfilled end of the buffer.
                    lst.AddRange(response.Take(full_received - received));
                    lst.AddRange(second_response);
                    response = lst.ToArray();
                }
            }

            if (full_received == 0)
                return new IPMIProtocolResult(IPMIProtocolResult.RESPONSE_TIMEOUT_ERROR, p_result.ToString());

            // If the addresses are not at bytes 1 and 4, the buffer does not begin with the
            // reply's start character, for instance after leading noise or a reply still arriving.
            // This branch keeps reading and then looks for the frame inside the buffer.
            if (response[1] != IPMI_REQUEST_ADDRESS || response[4] != IPMI_RESPONSE_ADDRESS)
            {
                while (true)
                {
                    // Polls every 250 ms until the port reports nothing left, the 128-byte cap
                    // would be reached, or a read fails.
                    Thread.Sleep(250);
                    reminder_size = m_port.ReminderSize();
                    if (reminder_size <= 0 || (reminder_size >= (128 - full_received)))
                        break;

                    second_response = new byte[reminder_size];

                    p_result = m_port.Receive(second_response, ref received);
                    if (p_result.Code != PortResult.NO_ERROR || received <= 0)
                        break;

                    full_received += received;
                    List<byte> lst = new List<byte>();
                    // The rest follows the bytes received so far, not the unfilled end of the buffer.
                    lst.AddRange(response.Take(full_received - received));
                    lst.AddRange(second_response);
                    response = lst.ToArray();

                }
                
                // The frame must end with the stop character exactly at the last received byte.
                if (response[full_received - 1] != IPMI_SERIAL_STOP_CHARACTER)
                    return new IPMIProtocolResult(IPMIProtocolResult.INCORRECT_RESPONSE_ERROR, p_result.ToString());

                int start = -1;
                // Searching backwards picks the start character nearest the end, so bytes or
                // partial frames before it are dropped.
                for (int i = full_received - 1; i >= 0; i--)
                {
                    if (response[i] == IPMI_SERIAL_START_CHARACTER)
                    {
                        start = i;
                        break;
                    }
                }
                if (start == -1)
                    return new IPMIProtocolResult(IPMIProtocolResult.INCORRECT_RESPONSE_ERROR, p_result.ToString());

                // The reply is the frame from that start character on; the bytes before it go
                // before the escapes are undone, so the frame's positions hold.
                response = ProcessResponseBuffer(response.Skip(start).ToArray(), out diff);
                // full_received now counts unescaped frame bytes: the bytes before the start and
                // the removed escape bytes are subtracted.
                full_received -= start + diff;

                // Checked again on the unescaped frame; a mismatch now means the reply is not
                // addressed to this requester.
                if (response[1] != IPMI_REQUEST_ADDRESS || response[4] != IPMI_RESPONSE_ADDRESS)
                    return new IPMIProtocolResult(IPMIProtocolResult.INCORRECT_RESPONSE_ERROR, p_result.ToString());
            }
            else
            {
                // In the aligned case the whole buffer is unescaped, and the removed escape bytes
                // come off the count.
                response = ProcessResponseBuffer(response, out diff);
                full_received -= diff;
            }

            // Byte 7 is the IPMI completion code. Any nonzero value is returned as the result code
            // itself.
            if (response[7] != 0x00)
                return new IPMIProtocolResult(response[7], p_result.ToString());

            // Byte 5 must echo the sequence value sent with this request.
            if (response[5] != (byte)(m_counter - 0x04))
                return new IPMIProtocolResult(IPMIProtocolResult.PROTOCOL_IPMI_WRONG_COUNTER, p_result.ToString());

            ResponseData = null;
            // The payload starts at byte 8. Its length is the unescaped count minus the service
            // bytes, and the copy also stops at the end of the array. When there is no payload,
            // ResponseData stays null.
            if ((full_received - IPMICommand.IPMI_SERIAL_SERVICE_DATA_LENGTH) > 0)
            {
                int index = 0;
                ResponseData = new byte[full_received - IPMICommand.IPMI_SERIAL_SERVICE_DATA_LENGTH];
                for (int i = 8; (i < response.Length) && (index < ResponseData.Length); i++, index++)
                    ResponseData[index] = response[i];

            }

            return new IPMIProtocolResult(IPMIProtocolResult.SUCCESSUL);
        }
        /// <summary>
        /// Builds the escaped request frame and reports the expected reply size through
        /// response_size; this is 0 when the command table rejects the pair and null is returned.
        /// For n data bytes the layout before escaping is: start, responder address, function code
        /// shifted left by 2, header checksum, requester address, counter, command code, data, data
        /// checksum, stop, giving 9 + n bytes.
        /// </summary>
        protected byte[] MakeRequestBuffer(ref int response_size)
        {
            response_size = 0;
            if (!m_command_set.IsFunction(Command) || !m_command_set.IsCommand(CommandOffset))
                return null;
            int data_len = 0;
            if (RequestData != null)
                data_len = RequestData.Length;

            byte[] buffer = new byte[9 + data_len];
            buffer[0] = IPMI_SERIAL_START_CHARACTER;     //Start character
            buffer[1] = IPMI_RESPONSE_ADDRESS;           //Response address
            buffer[2] = (byte)(Command << 2);            //Network Function Code
            // Two's complement of bytes 1 and 2, so the three bytes sum to zero modulo 256. For
            // Command 0x06 the function byte is 0x18 and the checksum is -(0x20 + 0x18) = 0xC8.
            buffer[3] = (byte)(-(IPMI_RESPONSE_ADDRESS + (byte)(Command << 2))); //Checksum[0]
            buffer[4] = IPMI_REQUEST_ADDRESS;            //Request address
            buffer[5] = m_counter;                       //Request packet counter
            buffer[6] = CommandOffset;                   //Command code

            for (int i = 0; i < data_len; i++)
                buffer[i + 7] = RequestData[i];         //Data

            // The second checksum covers bytes 4 through 6 + n: requester address, counter,
            // command and data. The byte starts at 0 and each covered byte is subtracted, so those
            // bytes plus the checksum also sum to zero modulo 256.
            for (int i = 0; i < (data_len + 3); i++)
                buffer[7 + data_len] -= buffer[4 + i];

            buffer[8 + data_len] = IPMI_SERIAL_STOP_CHARACTER; //Stop character

            response_size = m_command_set.ResponseSize(Command, CommandOffset, RequestData);

            // Escaping comes last, so both checksums are computed over the raw bytes.
            buffer = ProcessRequestBuffer(buffer);

            return buffer;
        }
        /// <summary>
        /// Replaces each reserved byte between the first and last positions with 0xAA followed by a
        /// code; for example 0xA0 becomes 0xAA 0xB0, and 0xAA becomes 0xAA 0xBA. The loop then
        /// steps onto the inserted code, which is never itself reserved. The bound is re-read on
        /// each pass, so the final stop character is never escaped.
        /// </summary>
        private byte[] ProcessRequestBuffer(byte[] array)
        {
            for (int i = 1; i < array.Length - 1; i++)
            {
                switch (array[i])
                {
                    case IPMI_SERIAL_START_CHARACTER:
                        array[i] = 0xAA;
                        array = Insert2Array(array, i + 1, 0xB0);
                        break;
                    case IPMI_SERIAL_STOP_CHARACTER:
                        array[i] = 0xAA;
                        array = Insert2Array(array, i + 1, 0xB5);
                        break;
                    case 0xAA:
                        array[i] = 0xAA;
                        array = Insert2Array(array, i + 1, 0xBA);
                        break;
                    case 0xA6:
                        array[i] = 0xAA;
                        array = Insert2Array(array, i + 1, 0xB6);
                        break;
                    case 0x1B:
                        array[i] = 0xAA;
                        array = Insert2Array(array, i + 1, 0x3B);
                        break;
                }
            }
            return array;
        }
        /// <summary>
        /// Undoes the escaping: 0xAA followed by a known code becomes the original byte, the code
        /// byte is removed, and diff counts the removals. An 0xAA with any other follower is left
        /// unchanged. The first and last bytes are not examined, and i stops before the last index,
        /// so i + 1 stays inside the array.
        /// </summary>
        private byte[] ProcessResponseBuffer(byte[] array, out int diff)
        {
            diff = 0;
            for (int i = 1; i < array.Length - 1; i++)
            {
                if (array[i] == 0xAA)
                {
                    switch (array[i + 1])
                    {
                        case 0xB0:
                            diff++;
                            array[i] = IPMI_SERIAL_START_CHARACTER;
                            array = RemoveFromArray(array, i + 1);
                            break;
                        case 0xB5:
                            diff++;
                            array[i] = IPMI_SERIAL_STOP_CHARACTER;
                            array = RemoveFromArray(array, i + 1);
                            break;
                        case 0xBA:
                            diff++;
                            array[i] = 0xAA;
                            array = RemoveFromArray(array, i + 1);
                            break;
                        case 0xB6:
                            diff++;
                            array[i] = 0xA6;
                            array = RemoveFromArray(array, i + 1);
                            break;
                        case 0x3B:
                            diff++;
                            array[i] = 0x1B;
                            array = RemoveFromArray(array, i + 1);
                            break;
                    }
                }
            }
            return array;
        }
        /// <summary>
        /// Returns a new array one byte longer with data at index; [1 2 3] with index 1 and data 9
        /// gives [1 9 2 3]. The input is not changed, so callers must use the result.
        /// </summary>
        private byte[] Insert2Array(byte[] array, int index, byte data)
        {
            byte[] ret_array = new byte[array.Length + 1];
            Array.Copy(array, 0, ret_array, 0, index);
            ret_array[index] = data;
            Array.Copy(array, index, ret_array, index + 1, array.Length - index);
            return ret_array;
        }
        /// <summary>
        /// Returns a new array one byte shorter without the element at index. The input array is
        /// left as it was.
        /// </summary>
        private byte[] RemoveFromArray(byte[] array, int index)
        {
            byte[] ret_array = new byte[array.Length - 1];
            Array.Copy(array, 0, ret_array, 0, index);
            Array.Copy(array, index + 1, ret_array, index, array.Length - index - 1);
            return ret_array;
        }
        #endregion


    }

}
