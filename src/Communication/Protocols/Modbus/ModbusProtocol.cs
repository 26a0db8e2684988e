/*
 * Sends Modbus requests over a port and checks the replies. Each request is built as address,
 * function byte, data and a CRC-16 sent low byte first. A reply is checked by length, address,
 * exception bit and CRC, and then the bytes between the function byte and the CRC are put in
 * ResponseData. Execute picks a routine from Mode: master requests with retries through
 * ExecutionRoutine, a fast-stream mode that collects periodic unsolicited frames and can fit a
 * request between them, and a listener that searches passive traffic for a frame. The fast-stream
 * paths keep state across calls in m_fs_data (queue, frame size, initialized flag, timer) and
 * endOfPrevBuffer, so successive Execute calls continue one stream. Subclasses adjust the framing
 * through the virtual CreateRequest, ResponseSize, SetParamsByCommandType, CheckAddressValidity,
 * NeedReadToTheEnd and GetExceptionByte.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Communication.Ports;
using Communication.Protocols.Modbus.Commands;
using NLog;

namespace Communication.Protocols.Modbus
{
    public class ModbusProtocol : ProtocolBase
	{
        /// <summary>
        /// Frame period in milliseconds below which CompoundFastStreamRoutine hands over to
        /// VeryFastStreamRoutine; e.g. a 20 ms period uses the bulk-scan path, while 25 ms and
        /// above read frame by frame.
        /// </summary>
        private readonly int VERY_FAST_STREAM_MIN_TIME = 25;
		
		/// <summary>
		/// Command table for the current CmdType; it decides which function codes are accepted and
		/// what reply length is expected, and the CmdType setter replaces it as a whole.
		/// </summary>
		protected ModbusCommands m_command_set;
        private Logger m_log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Fast-stream state kept between calls: queued payloads, frame size, stream function code,
        /// frame period, timer and the initialized flag. Clearing is_initialized makes the next
        /// CompoundFastStreamRoutine call clear the port and the queue again.
        /// </summary>
        public ModbusFastStreamBunch m_fs_data;
        /// <summary>
        /// Bytes left after the last full frame in VeryFastStreamRoutine's scan; they go in front
        /// of the next read so that a frame split across two reads can still be found. Null when
        /// nothing is carried over.
        /// </summary>
        private byte[] endOfPrevBuffer;

        public enum Exceptions
        {
            CODE_NO_EX = ConnectionCodes.OK,
            READ_ANSWER_EX = ConnectionCodes.CANNOT_READ,
        }
		
		/// <summary>
		/// Starts with the plain Modbus command table and an empty fast-stream state.
		/// </summary>
		public ModbusProtocol()
		{
			m_command_set = new ModbusCommands();
            m_fs_data = new ModbusFastStreamBunch();
		}
		
		public virtual CommandType CmdType
		{
			get
			{
                return m_command_set.CommandType;
			}
			// Setting the type already in use keeps the current table instance; any other listed
			// type gets a fresh table, and an unlisted type throws NotImplementedException with
			// the table unchanged.
			set
			{
                if (m_command_set.CommandType == value) 
				{
					return;
				}
				switch (value) 
				{
					case CommandType.Modbus:
						m_command_set = new ModbusCommands();
						break;
                    case CommandType.MeterModbus:
                        m_command_set = new MeterModbusCommands();
                        break;
                    case CommandType.ScalesModbus:
                        m_command_set = new ScalesModbusCommands();
                        break;
                    case CommandType.BpTrayModbus:
                        m_command_set = new BpTrayModbusCommands();
                        break;
                    default:
                        throw new NotImplementedException("Unknown command type to set");
				}
			}
		}
		
        /// <summary>
        /// Master mode retries only on TIMEOUT: any other result ends the loop at once. The
        /// exception is an EXCEPTION reply with the delay flag set, which waits 50 ms and tries
        /// again. With a retry count of zero the loop does not run and null is returned. Slave mode
        /// throws NotSupportedException and an unknown mode throws ArgumentException.
        /// </summary>
        public override ProtocolResultBase Execute() 
		{
			ModbusProtocolResult result_code = null;
			
            switch (Mode) 
			{
				case ProtocolMode.Master:
                    bool is_delay_existed = false;
                    // Bit 31 of Retries is a flag, not part of the count, and it is cleared in the
                    // Retries property itself, so after this call the property holds only the
                    // count. E.g. 0x80000003 means three attempts with a 50 ms pause after
                    // exception replies.
                    if ((Retries & 0x80000000u) != 0)
                    {
                        is_delay_existed = true;
                        Retries &= 0x7FFFFFFFu;
                    }
					for (uint retry=0; retry < Retries; retry++)
					{
						result_code = ExecutionRoutine();
						if ((result_code.Code == ConnectionCodes.EXCEPTION) && is_delay_existed) 
						{
							System.Threading.Thread.Sleep(50);
						}
						else if (result_code.Code != ConnectionCodes.TIMEOUT) 
						{
                            break;
                        }
					}
				break;
                case ProtocolMode.FastStream:
                    result_code = CompoundFastStreamRoutine();
				break;
				case ProtocolMode.Slave:
					throw new NotSupportedException();
				case ProtocolMode.Listener:
					result_code = ListenerRoutine();
				break;
				default: 
				throw new ArgumentException();
			}
			
			return result_code;
		}
		
		/// <summary>
		/// One request/reply exchange: clear the port, send, read the expected length, then read a
		/// length-dependent tail and any leftover bytes if present, and finally check address,
		/// length and CRC. On success ResponseData holds the bytes between the function byte and
		/// the CRC; each failure returns its own ConnectionCodes value.
		/// </summary>
		protected ModbusProtocolResult ExecutionRoutine()
		{
			IPortResult port_result = null;
			int received_size = 0;
			int real_size = 0;
			byte[] receive_buffer = null;
			byte[] receive_tail_buffer = null;
			byte[] receive_tail_buffer2 = null;
			int request_size = 0;
			int expected_resp_size = 0;
			
			// request_size comes back as the expected response length from ResponseSize; it sizes
			// the receive buffer and is later compared with the count of bytes received.
			byte[] request_buffer = MakeRequestBuffer(ref request_size);
			if (request_buffer == null) 
			{
                return new ModbusProtocolResult(ConnectionCodes.ILLEGAL_PARAMETERS);
			}
			// ResponseOffset extra slots are read so that a frame arriving with surplus bytes at
			// one end still fits.
			receive_buffer = new byte[request_size + ResponseOffset];
			expected_resp_size = 0;

			// expected_resp_size becomes the length of an exception reply (5 in the base class).
			SetParamsByCommandType(out expected_resp_size);

            m_log.Debug(String.Format("{0} start", m_port.ToString()));
			//чистим порт на прием и на передачу
			port_result = m_port.Clear();
            if (port_result.Code != PortResultCodes.OK)
			{
                m_log.Debug(String.Format("{0} Cannot clear", m_port.ToString()));
				return new ModbusProtocolResult(ConnectionCodes.CANNOT_CLEAR_PORT, port_result.ToString());
			}
			
			//отбиваем передачу
			port_result = m_port.Send(request_buffer);
            if (port_result.Code != PortResultCodes.OK)
			{
                m_log.Debug(String.Format("{0} Cannot send", m_port.ToString()));
				return new ModbusProtocolResult(ConnectionCodes.CANNOT_SEND, port_result.ToString());
			}

            m_log.Debug(String.Format("{0} RQ: {1}", m_port.ToString(), String.Join(" ", request_buffer.Select(x => x.ToString("X2")))));
			
			received_size = 0;

			// NOT_ENOUGH_BYTES is accepted here because a short read is judged later by the length
			// checks, which is where a short exception reply is told apart from a truncated normal
			// one.
			port_result = m_port.Receive(receive_buffer, ref received_size);

            if((port_result.Code != PortResultCodes.OK)&&(port_result.Code != PortResultCodes.NOT_ENOUGH_BYTES))
			{
                m_log.Debug(String.Format("{0} Cannot read", m_port.ToString()));
				return new ModbusProtocolResult(ConnectionCodes.CANNOT_READ, port_result.ToString());
			}

            // Drops the ResponseOffset surplus bytes. A leading zero byte means they sit at the
            // front; otherwise the same count is cut from the end. E.g. offset 1 with 00 01 03 …
            // gives 01 03 …
            if ((ResponseOffset != 0) && (received_size != 0)) 
			{
                received_size -= (int)ResponseOffset;
				
				if (receive_buffer[0] == 0) receive_buffer = receive_buffer.Skip((int)ResponseOffset).ToArray();
				else receive_buffer = receive_buffer.Take(receive_buffer.Length - (int)ResponseOffset).ToArray();

			}

			real_size += received_size;

            // For device-identification reads, a reply that filled the expected length carries a
            // further part whose size is the byte at index 9 plus 2. That part is read and
            // appended, and request_size grows by what arrived so the length check below still
            // matches.
            if(NeedReadToTheEnd() && (received_size == request_size) && (receive_buffer.Length > 9))
            {
                receive_tail_buffer = new byte[receive_buffer[9] + 2];
                port_result = m_port.Receive(receive_tail_buffer, ref received_size);
                real_size += received_size;
                request_size += received_size;
                List<byte> slist = new List<byte>();
                slist.AddRange(receive_buffer);
                slist.AddRange(receive_tail_buffer);
                receive_buffer = slist.ToArray();

            }

			// Zero bytes across all reads counts as a timeout, which is the only result that makes
			// Execute retry without the delay flag.
			if (real_size == 0) 
			{
                m_log.Debug(String.Format("{0} RS: timeout", m_port.ToString()));
                return new ModbusProtocolResult(ConnectionCodes.TIMEOUT, port_result.ToString());
			}

            m_log.Debug(String.Format("{0} RS: {1}", m_port.ToString(), String.Join(" ", receive_buffer.Select(x => x.ToString("X2")))));

            // The address is checked only when a specific one is set; with DEFAULT_ADDRESS a reply
            // from any device is accepted.
            if (Address != DEFAULT_ADDRESS && !CheckAddressValidity(receive_buffer))
            {
                m_log.Debug(String.Format("{0} RS: error in frame - invalid address", m_port.ToString()));
                return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME, BitConverter.ToString(receive_buffer.Take(real_size).ToArray()));
			}

            // The short pause lets late bytes reach the port so that ReminderSize can count them.
            System.Threading.Thread.Sleep(10);
            int reminder_size = m_port.ReminderSize();

            // Extra bytes are read only when some remain and the total stays under 128. E.g. 8
            // bytes received and 4 waiting gives a 12-byte buffer.
            if (reminder_size > 0 && reminder_size < 128 - real_size)
            {
                receive_tail_buffer2 = new byte[reminder_size];
                port_result = m_port.Receive(receive_tail_buffer2, ref received_size);
                if (port_result.Code == PortResultCodes.OK && received_size > 0)
                {
                    real_size += received_size;
                    List<byte> slist = new List<byte>();
                    // The rest follows the bytes received so far, not the unfilled end of the buffer.
                    slist.AddRange(receive_buffer.Take(real_size - received_size));
                    slist.AddRange(receive_tail_buffer2);
                    receive_buffer = slist.ToArray();
                }
            }

			uint crc = 0;
						
			//если получили ответ от модбаса с ошибкой, то будут проверки по циферкам 
			if ((receive_buffer[1] & 0x80) != 0) 
			{
				// An exception reply is measured against the fixed exception length, not the
				// normal response length.
				if (real_size != expected_resp_size) 
				{
                    m_log.Debug(String.Format("{0} RS: error in frame length", m_port.ToString()));
                    return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME_LENGTH, BitConverter.ToString(receive_buffer.Take(real_size).ToArray()));
				}
				
				// The CRC covers all but the last two bytes and is compared low byte first, the
				// order MakeRequestBuffer writes it in.
				crc = CRC16(receive_buffer, expected_resp_size - 2);
				if ((receive_buffer[expected_resp_size - 2] != (crc & 0xFF)) || (receive_buffer[expected_resp_size - 1] != ((crc >> 8) & 0xFF))) 
				{
                    m_log.Debug(String.Format("{0} RS: error in frame CRC", m_port.ToString()));
                    return new ModbusProtocolResult(ConnectionCodes.INVALID_CRC);
				}
				
				//разбор кода исключения
				return ExceptionResult(GetExceptionByte(receive_buffer));
				
			} 
			else 
			{
				// A normal reply must match the expected length exactly, including any tail added
				// above; e.g. 7 bytes where 8 are expected gives INVALID_FRAME_LENGTH.
				if (real_size != request_size) 
				{
                    m_log.Debug(String.Format("{0} RS: error in frame length", m_port.ToString()));
                    return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME_LENGTH, BitConverter.ToString(receive_buffer.Take(real_size).ToArray()));
				}
				
				// real_size now excludes the CRC. Below 2 there is no room for address and
				// function, so the frame is rejected as a CRC failure.
				real_size -= 2;

                if (real_size < 2)
                {
                    m_log.Debug(String.Format("{0} RS: error in frame CRC", m_port.ToString()));
                    return new ModbusProtocolResult(ConnectionCodes.INVALID_CRC);
                }
				
				// E.g. an 8-byte frame: the CRC is computed over bytes 0–5 and compared with bytes
				// 6 and 7, and ResponseData then gets bytes 2–5.
				crc=CRC16(receive_buffer, real_size);
				if ((receive_buffer[real_size] == (crc & 0xFF)) && (receive_buffer[real_size + 1] == ((crc >> 8) & 0xFF)))
				{	
					ResponseData = null;
					int data_cnt = 0;
					// A reply with nothing between the function byte and the CRC leaves
					// ResponseData null.
					if(real_size - 2 > 0)
					{
						ResponseData = new byte[real_size - 2];
						
						for(int i = 2; i < receive_buffer.Length && data_cnt < ResponseData.Length; i++,data_cnt++)
							ResponseData[data_cnt] = receive_buffer[i];
					}
					
					return new ModbusProtocolResult(ConnectionCodes.OK);
				} 
				else 
				{
                    m_log.Debug(String.Format("{0} RS: error in frame CRC", m_port.ToString()));
                    return new ModbusProtocolResult(ConnectionCodes.INVALID_CRC);
				}
			}
		}

        /// <summary>
        /// Bulk-scan stream reader for short frame periods. When the queue is empty it waits for at
        /// least one frame's worth of bytes and reads everything available after any carried-over
        /// tail. It then queues the payload at every position whose address, stream function code
        /// and CRC all match. Each call hands back the oldest queued payload with
        /// FS_BUFFER_HAVE_DATA, or CANNOT_READ if none was found; payloads already queued are
        /// served on later calls without reading the port.
        /// </summary>
        protected ModbusProtocolResult VeryFastStreamRoutine()
         {
             m_fs_data.frame_timeout_timer.Restart();
             ResponseData = null;
             if (m_fs_data.frames.Count == 0)
             {
                 //проверяем, возможно уже пришли байты
                 var counter = 0;
                 // Polls in 1 ms sleeps for 1000 rounds; if fewer than frame_size bytes are
                 // waiting by then, the call returns TIMEOUT with the queue unchanged.
                 while (m_port.ReminderSize() < m_fs_data.frame_size)
                 {
                     System.Threading.Thread.Sleep(1);
                     counter++;
                     if (counter >= 1000)
                     {
                         return new ModbusProtocolResult(ConnectionCodes.TIMEOUT);
                     }
                 }

                 //кэшируем старый таймаут
                 int port_timeout = m_port.ReadTimeout;
                 //получаем число байтов в буфере и создаем массив размера буфера
                 int buffer_size = m_port.ReminderSize();

                 //если осталась еще чать буфера, то сохраняем ее
                 int preLength = 0;
                 byte[] buffer;

                 // The carried-over tail goes first and new bytes are received after it at offset
                 // preLength, so a frame split between reads is whole again.
                 if (endOfPrevBuffer != null)
                 {
                     buffer_size += endOfPrevBuffer.Length;
                     preLength = endOfPrevBuffer.Length;
                     buffer = new byte[buffer_size];
                     Array.Copy(endOfPrevBuffer, 0, buffer, 0, endOfPrevBuffer.Length);
                     endOfPrevBuffer = null;
                 }
                 else
                 {
                     buffer = new byte[buffer_size];
                 }

                 int received_bytes = 0;

                 m_port.ReadTimeout = port_timeout;
                 var port_result = m_port.Receive(buffer, preLength, ref received_bytes);
                 if ((port_result.Code != PortResultCodes.OK)
                     && (port_result.Code != PortResultCodes.NOT_ENOUGH_BYTES)
                     )
                 {
                     return new ModbusProtocolResult(ConnectionCodes.CANNOT_READ, port_result.ToString());
                 }

                 //перебираем байты буфера для поиска байтов адреса и кода функции
                 int counter_prev_buff = 0;
                 // Only start positions where a full frame fits are tried; e.g. frame_size 9 and
                 // 20 bytes give starts 0 to 11.
                 for (;
                     counter_prev_buff < (buffer_size - m_fs_data.frame_size + 1);
                     counter_prev_buff++)
                 {
                     byte[] cur_values = { buffer[counter_prev_buff], buffer[counter_prev_buff + 1] };

                     // A match on address (any address under DEFAULT_ADDRESS) and stream function
                     // code is only a candidate; it is kept only if its trailing CRC matches.
                     if (
                         (Address == DEFAULT_ADDRESS || cur_values[0] == Address) && (cur_values[1] == m_fs_data.fs_code)
                         )
                     {
                         byte[] temp = new byte[m_fs_data.frame_size];
                         Array.Copy(buffer, counter_prev_buff, temp, 0, m_fs_data.frame_size);

                             uint crc = CRC16(temp, m_fs_data.frame_size - 2);
                             byte[] cur_temp = { temp[m_fs_data.frame_size - 2], temp[m_fs_data.frame_size - 1] };

                             byte[] crc_arr = { (byte)(crc & 0xFF), (byte)((crc >> 8) & 0xFF) };
                             if ((cur_temp[0] == crc_arr[0]) && (cur_temp[1] == crc_arr[1]))
                             {
                                 //В структуру кладем без первых двух байтов
                                 byte[] saving = new byte[m_fs_data.frame_size - 4];
                                 Array.Copy(temp, 2, saving, 0, m_fs_data.frame_size - 4);
                                 m_fs_data.frames.Add(saving);
                                 // Jumps past the accepted frame; together with the loop's own
                                 // increment, the next try starts right after its CRC.
                                 counter_prev_buff += (m_fs_data.frame_size - 1);
                             }
                     }
                     else
                     {
                         if (cur_values[1] != Address)
                         {
                             counter_prev_buff++;
                         }
                     }
                 }
                 // Whatever lies between the stop position and the end, possibly part of a frame,
                 // is kept for the next call.
                 var tail_buffer_size = buffer_size - counter_prev_buff;
                 if (tail_buffer_size > 0)
                 {
                     endOfPrevBuffer = new byte[tail_buffer_size];
                     Array.Copy(buffer, counter_prev_buff, endOfPrevBuffer, 0, endOfPrevBuffer.Length);
                 }
             }

             // Only one payload is returned per call, and the rest stay queued for later calls.
             if (m_fs_data.frames.Count != 0)
             {
                 //может существовать такая ситуация, что по длине подходят под расклад много кадров
                 ResponseData = m_fs_data.frames[0];
                 m_fs_data.frames.RemoveAt(0);
                 return new ModbusProtocolResult(ConnectionCodes.FS_BUFFER_HAVE_DATA);
             }
             else
             {
                 return new ModbusProtocolResult(ConnectionCodes.CANNOT_READ);
             }
         }

        /// <summary>
        /// Joins bytes as two-digit hex with " 0x" between them, so the first byte gets no prefix;
        /// e.g. {0x01, 0xAB} gives "01 0xAB".
        /// </summary>
        private static string BytesToHex(byte[] bytes)
        {
            return String.Join(" 0x", Array.ConvertAll(bytes, b => b.ToString("X2")));
        }

         /// <summary>
         /// Fast-stream entry point. On first use, or after is_initialized is reset, it clears the
         /// port and the queue and takes frame_size from the command table. With no pending request
         /// it reads one stream frame per call. With a request pending, it reads stream frames
         /// until one is missed, sends the request, and then reads until its reply arrives or three
         /// stream frames have come instead. Stream payloads are queued so the caller gets them in
         /// arrival order.
         /// </summary>
         protected ModbusProtocolResult CompoundFastStreamRoutine()
         {
             if (!m_fs_data.is_initialized)
             {
                 //чистим порт
                 m_port.Clear();
                 //выставляем флаг начала быстрого потока и чистим список
                 m_fs_data.is_initialized = true;
                 m_fs_data.frames.Clear();
                 //чтение размера
                 if (m_fs_data.frame_size <= 0)
                     m_fs_data.frame_size = m_command_set.ResponseSize(m_fs_data.fs_code, null);
             }

             // A request is pending when Command differs from the stream function code; it then
             // has to be sent in a gap between stream frames.
             bool need_request_dublication = Command != m_fs_data.fs_code;
             bool need_response_read = false;
             int retries = 0;
             // Starting ReadTimeout, put back after reads that use the frame period as their
             // timeout.
             int port_init_tm = m_port.ReadTimeout;
             int request_size = 0;
             ModbusProtocolResult result = null;

             //Если период кадров меньше чем 25 мс, то переходим в очень быстрый стрим
             if (m_fs_data.frame_period_ms < VERY_FAST_STREAM_MIN_TIME)
                 return VeryFastStreamRoutine();


             //считаем, что хоть один байт да есть
             m_fs_data.frame_timeout_timer.Restart();

             // The loop is left by break only when no request is pending; the request path always
             // leaves by return.
             while (true)
             {
                 if (need_response_read)
                 {
                     //вычитываем два байта, проверяем адрес и функцию.
                     //готовим буфер для вычитывания из порта
                     int received_size = 0;
                     // Two bytes, address and function, are enough to tell the request's own reply
                     // from a stream frame.
                     byte[] buffer = new byte[2] { 0, 0 };
                     IPortResult port_result = null;
                     do
                     {
                         received_size = 0;
                         buffer[0] = buffer[1] = 0;
                         //читаем два байта этим буфером
                         m_port.ReadTimeout = port_init_tm;
                         port_result = m_port.Receive(buffer, ref received_size);
                         //обрабатываем код возвращения
                         if ((port_result.Code != PortResultCodes.OK)
                             && (port_result.Code != PortResultCodes.NOT_ENOUGH_BYTES)
                             )
                         {
                             m_port.ReadTimeout = port_init_tm;
                             return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME, port_result.ToString());
                         }
                         //если прочитали байтов меньше чем требуется очищаем массив, начинаем заново
                         if (received_size != buffer.Length)
                         {
                             m_port.ReadTimeout = port_init_tm;
                             // A short read marked NOT_ENOUGH_BYTES is a plain timeout; any other
                             // short read also resets the stream so the next call starts clean.
                             if (port_result.Code == PortResultCodes.NOT_ENOUGH_BYTES)
                             {
                                 return new ModbusProtocolResult(ConnectionCodes.TIMEOUT, port_result.ToString());
                             }
                             else
                             {
                                 m_fs_data.is_initialized = false;
                                 return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME_LENGTH, port_result.ToString());
                             }
                         }
                         //проверяем на основании полученных байтов является ли запрос ответом на запрос для другого устройства
                         else
                         {
                             //проверили адрес
                             bool is_address_coincides = Address == DEFAULT_ADDRESS || buffer[0] == Address;

                             //если адрес и код функции совпадают с запросом
                             if (is_address_coincides && ((buffer[1] & 0x7F) == Command))
                             {
                                 // The exception bit means a fixed 5-byte reply; otherwise
                                 // request_size, set to the expected response length by
                                 // MakeRequestBuffer, is used. The two bytes already read are
                                 // passed on as preset data.
                                 int expected_response_size = 0;
                                 if ((buffer[1] & 0x80) == 0x80)
                                 {
                                     //в этом случает длина будет равна
                                     expected_response_size = 5;
                                 }
                                 else
                                 {
                                     expected_response_size = request_size;
                                 }
                                 m_port.ReadTimeout = port_init_tm;
                                 // add_fs_exception false lets ReceiveRoutine decode a device
                                 // exception; frames queued so far stay in m_fs_data.frames for
                                 // later calls.
                                 return ReceiveRoutine(expected_response_size, buffer, false);
                             }
                             else
                             {
                                 //проверяем код функции
                                 if (is_address_coincides && (buffer[1] == m_fs_data.fs_code))
                                 {
                                     // A stream frame arrived before the reply. It is read with
                                     // the frame period as timeout and queued, and the loop then
                                     // tries again for the reply.
                                     m_port.ReadTimeout = m_fs_data.frame_period_ms;
                                     result = ReceiveRoutine(m_fs_data.frame_size, buffer, true);
                                     if (result.Code != ConnectionCodes.OK)
                                     {
                                         m_port.ReadTimeout = port_init_tm;
                                         return result;
                                     }
                                     else
                                     {
                                         m_fs_data.frames.Add(this.ResponseData);
                                     }
                                 }
                                 else
                                 {

                                     // Any other address/function pair means the stream is out of
                                     // step, and the reset makes the next call clear the port.
                                     m_fs_data.is_initialized = false;


                                     m_port.ReadTimeout = port_init_tm;
                                     return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME, port_result.ToString());
                                 }
                             }
                         }
                         // Counts stream frames taken while waiting; after three, the wait ends in
                         // TIMEOUT.
                         retries++;

                     } while (retries != 3);
                     //Таймаут на чтение устанавливается внутри функции
                     return new ModbusProtocolResult(ConnectionCodes.TIMEOUT, port_result.ToString());

                 }
                 else
                 {
                     // Stream frames are read with the frame period as timeout, so a missing frame
                     // ends the read after about one period.
                     m_port.ReadTimeout = m_fs_data.frame_period_ms;
                     result = ReceiveRoutine(m_fs_data.frame_size, null, true);
                     if (need_request_dublication)//если нужно дублирование, то обрабатываем результат и отправляем запрос
                     {
                         //если результат удачный, то кладем в буфер полученные данные
                         if (result.Code == ConnectionCodes.OK)
                         {
                             m_fs_data.frames.Add(ResponseData);
                         }
                         else
                         {
                             //если нас уше спросили, то прекращаем исполнение
                             if ((result.Code == ConnectionCodes.CANNOT_CLEAR_PORT) ||
                                 (result.Code == ConnectionCodes.CANNOT_READ) ||
                                 (result.Code == ConnectionCodes.NO_REQUEST)
                                  )
                             {
                                 m_port.ReadTimeout = port_init_tm;
                                 return result;
                             }
                             //если считаем, что пропустили кадр
                             else
                             {
                                 // The timer runs from the start of the call. While less than two
                                 // frame periods have passed, a failed read is retried; after that
                                 // the request is sent into the gap. E.g. a 100 ms period sends
                                 // after 200 ms of failed reads.
                                 m_fs_data.frame_timeout_timer.Stop();
                                 if (m_fs_data.frame_timeout_timer.ElapsedMilliseconds >= (m_fs_data.frame_period_ms * 2))
                                 {
                                     //стоит 2 потому что за один период лежят два кадра, больше бы не помещались
                                 }
                                 else
                                 {
                                     m_fs_data.frame_timeout_timer.Start();
                                     continue;
                                 }
                             }
                         }
                         //формируем дублированный запрос в порт
                         var port_result = m_port.Send(MakeRequestBuffer(ref request_size));
                         if (port_result.Code != PortResultCodes.OK)
                         {
                             m_port.ReadTimeout = port_init_tm;
                             return new ModbusProtocolResult(ConnectionCodes.CANNOT_SEND, port_result.ToString());
                         }
                         need_response_read = true;
                     }
                     else
                     {
                         break;
                     }
                 }
             }

             //Считаем, что вытесняем старые кадры последним полученными
             if (result.Code == ConnectionCodes.OK)
             {
                 // With frames queued, the newest result goes to the back and the oldest comes
                 // out, so callers receive frames in order. With an empty queue, the ResponseData
                 // just read is returned with OK.
                 if (m_fs_data.frames.Count != 0)
                 {
                     m_fs_data.frames.Add(ResponseData);
                     ResponseData = m_fs_data.frames[0];
                     m_fs_data.frames.RemoveAt(0);
                     return new ModbusProtocolResult(ConnectionCodes.FS_BUFFER_HAVE_DATA);
                 }
             }
             else
             {
                 //так можно, потому что TIMEOUT был обработан в ветке с need_response_read
                 if (result.Code == ConnectionCodes.TIMEOUT)
                 {
                     if (m_fs_data.frames.Count != 0)
                     {

                         // A null entry marks the missed frame in the sequence while an earlier
                         // frame is handed out.
                         m_fs_data.frames.Add(null);
                         ResponseData = m_fs_data.frames[0];
                         m_fs_data.frames.RemoveAt(0);
                         return new ModbusProtocolResult(ConnectionCodes.FS_BUFFER_HAVE_DATA);
                     }
                 }
                 else
                 {
                     // Any other failure resets the stream so the next call clears the port and
                     // the queue.
                     m_fs_data.is_initialized = false;
                 }
             }
             m_port.ReadTimeout = port_init_tm;
             return result;
         }

		/// <summary>
		/// Reads one frame of response_size bytes, optionally after preset_data bytes already taken
		/// from the port, and validates it the same way ExecutionRoutine does. add_fs_exception
		/// true marks a stream frame, whose 0x80 bit in the second byte is not read as an
		/// exception. On success ResponseData gets the bytes between the function byte and the CRC.
		/// </summary>
		private ModbusProtocolResult ReceiveRoutine(int response_size, byte[] preset_data, bool add_fs_exception)
		{
			IPortResult port_result = null;
			int received_size = 0;
			int real_size = 0;
            byte[] response_buffer = new byte[response_size + ResponseOffset];
		    byte[] tail_buffer_final = null;
            byte[] tail_buffer_final_2 = null;
			if (preset_data != null)
			{
				for (int bi = 0; bi < preset_data.Length; bi++)
					response_buffer[bi] = preset_data[bi];
			}
			// Receiving starts after the preset bytes so they keep their place at the front of the
			// frame.
			port_result = m_port.Receive(response_buffer, preset_data == null ? 0 : preset_data.Length, ref received_size);
			if ((port_result.Code != PortResultCodes.OK)
				&& (port_result.Code != PortResultCodes.NOT_ENOUGH_BYTES)
				) 
			{
				return new ModbusProtocolResult(ConnectionCodes.CANNOT_READ, port_result.ToString());
			}

            // Same surplus-byte handling as in ExecutionRoutine.
            if ((ResponseOffset != 0) && (received_size != 0))
            {
                received_size -= (int) ResponseOffset;

                if (response_buffer[0] == 0)
                    response_buffer = response_buffer.Skip((int) ResponseOffset).ToArray();
                else response_buffer = response_buffer.Take(response_buffer.Length - (int) ResponseOffset).ToArray();
            }

			real_size += received_size;
			
			// Device-identification tail, read as in ExecutionRoutine; response_size grows so the
			// later length check includes it.
			if(NeedReadToTheEnd() && (received_size == response_size) && (response_buffer.Length > 9))
			{
                tail_buffer_final = new byte[response_buffer[9] + 2];
                port_result = m_port.Receive(tail_buffer_final, ref received_size);
				real_size += received_size;
				response_size += received_size;
				response_buffer = response_buffer.Concat(tail_buffer_final).ToArray();
			}
			
			if (real_size == 0) 
			{
				return new ModbusProtocolResult(ConnectionCodes.TIMEOUT, port_result.ToString());
			}
			
            if (Address != DEFAULT_ADDRESS && !CheckAddressValidity(response_buffer)) 
			{
				return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME, BitConverter.ToString(response_buffer.Take(real_size).ToArray()));
			}

            // Bytes still missing from the expected length; e.g. 9 expected and 6 received leaves
            // 3.
            int reminder_size = response_size - real_size;
            //если не добрали пока что нужное количество байт, то дочитываем их
            if (reminder_size > 0 && reminder_size <= m_port.ReminderSize())
            {
                // The rest is read only if the port already holds all of it, so this step does not
                // wait for more.
                tail_buffer_final_2 = new byte[reminder_size];
                port_result = m_port.Receive(tail_buffer_final_2, ref received_size);
                if (port_result.Code == PortResultCodes.OK && received_size > 0)
                {
                    // The rest goes where it belongs in the frame, so the CRC covers it.
                    Array.Copy(tail_buffer_final_2, 0, response_buffer, real_size, received_size);
                    real_size += received_size;
                }
            }

			uint crc;
						
			//если получили ответ от модбаса с ошибкой, то будут проверки по циферкам 
			if (!add_fs_exception && ((response_buffer[1] & 0x80) != 0)) 
			{
				int exception_length = 0;
				// Exception replies are measured against the exception length that
				// SetParamsByCommandType gives.
				SetParamsByCommandType(out exception_length);
				if (real_size != exception_length) 
				{
					return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME_LENGTH);
				}
				
				crc=CRC16(response_buffer, exception_length - 2);
				if ((response_buffer[exception_length - 2] != (crc & 0xFF)) || (response_buffer[exception_length - 1] != ((crc >> 8) & 0xFF))) 
				{
					return new ModbusProtocolResult(ConnectionCodes.INVALID_CRC);
				}
				
				//разбор кода исключения
				return ExceptionResult(GetExceptionByte(response_buffer));
				
			} 
			else 
			{
				// Outside the exception branch, the frame must be exactly response_size bytes.
				if (real_size != response_size) 
				{
					return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME_LENGTH);
				}
				
				// Same CRC layout as in ExecutionRoutine: the CRC covers all but the last two
				// bytes and is stored low byte first.
				real_size -= 2;
                if (real_size < 2)
                {
                    return new ModbusProtocolResult(ConnectionCodes.INVALID_CRC);
                }
				
				crc=CRC16(response_buffer, real_size);
				if ((response_buffer[real_size] == (crc & 0xFF)) && (response_buffer[real_size + 1] == ((crc >> 8) & 0xFF)))
				{	
					ResponseData = null;
					int data_cnt = 0;
					if(real_size - 2 > 0)
					{
					ResponseData = new byte[real_size - 2];
					
					for(int i = 2; i < response_buffer.Length && data_cnt < ResponseData.Length; i++,data_cnt++)
						ResponseData[data_cnt] = response_buffer[i];
						// The tail copies fill only the slots that ResponseData still has open
						// after the main copy.
						if (tail_buffer_final != null)
						{
							for (int k = 0; k < tail_buffer_final.Length && data_cnt < ResponseData.Length; k++, data_cnt++)
								ResponseData[data_cnt] = tail_buffer_final[k];

						}
						if (tail_buffer_final_2 != null)
						{
							for (int k = 0; k < tail_buffer_final_2.Length && data_cnt < ResponseData.Length; k++, data_cnt++)
								ResponseData[data_cnt] = tail_buffer_final_2[k];
						}

					}
					
					return new ModbusProtocolResult(ConnectionCodes.OK);
				} 
				else 
				{
					return new ModbusProtocolResult(ConnectionCodes.INVALID_CRC);
				}
			}
		}
		
		/// <summary>
		/// Passive receive. It reads 4-byte chunks until it sees either a fixed four-byte prefix or
		/// an address byte below 0xFC followed by a known function code, clearing the port after
		/// each rejected chunk. It then adds bytes one at a time until the last two bytes are a
		/// valid CRC of the rest, or three read timeouts have passed. Address and Command are taken
		/// from the captured frame, and its payload goes to RequestData or ResponseData depending
		/// on whether it counts as a request.
		/// </summary>
		protected ModbusProtocolResult ListenerRoutine()
		{
			IPortResult port_result = null;
			int received_size = 0;
			int real_size = 0;
			int exception_length = 0;
			SetParamsByCommandType(out exception_length);
			
			bool prefix_found = false;//to support very common prefixes
			bool frame_found = false;//to receive frame without errors
			
			// Start time for both time limits: one ReadTimeout for the search, three for finishing
			// the frame.
			DateTime time_stamp = DateTime.Now;
			List<byte> read_data = new List<byte>();
			byte[] buffer = null;
			
			while (true) 
			{
				buffer = new byte[4];
				port_result = m_port.Receive(buffer, ref received_size);
				
				if ((port_result.Code != PortResultCodes.OK ) && (port_result.Code != PortResultCodes.NOT_ENOUGH_BYTES)) 
				{
					return new ModbusProtocolResult(ConnectionCodes.CANNOT_READ, port_result.ToString());
				}
				
				// Receiving nothing at all is a timeout; a partial chunk is treated as a broken
				// frame.
				if (received_size == 0) 
				{
					return new ModbusProtocolResult(ConnectionCodes.TIMEOUT, port_result.ToString());
				}
				
				if (received_size != buffer.Length)
				{
					return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME, port_result.ToString());

				}
				
				real_size += received_size;
				
				// A chunk equal to this fixed four-byte sequence is kept in read_data and followed
				// by a 9-byte read.
				if ((buffer[0] == 0xFF) && (buffer[1] == 0x10) && (buffer[2] == 0x55) && (buffer[3] == 0xAA)) 
				{
					read_data.AddRange(buffer);
					prefix_found = true;
					break;
				} 
				else 
				{					
					
					// A chunk counts as a frame start when its first byte is under 0xFC and its
					// function byte, with the exception bit masked off, is known to the command
					// table.
					bool valid_frame_prefix = buffer[0] < 0xFC && m_command_set.IsCommand((byte)(buffer[1] & 0x7F));
					
					if (valid_frame_prefix) 
					{
						break;
					} 
					else 
					{
						// The rejected chunk and whatever followed it are dropped. Once
						// ReadTimeout ms have passed, the search stops and the last chunk is used
						// as it is.
						port_result = m_port.Clear();
						if(port_result.Code != PortResultCodes.OK)
						{
							return new ModbusProtocolResult(ConnectionCodes.CANNOT_CLEAR_PORT, port_result.ToString());
						}

						DateTime current_time_stamp = DateTime.Now;
						TimeSpan time_diff = current_time_stamp.Subtract(time_stamp);
						
						if (time_diff.TotalMilliseconds >= m_port.ReadTimeout) 
						{
							break;
						}
						
						// The dropped chunk no longer counts toward the frame length.
						real_size = 0;
					}
				}
			}
			
			if (prefix_found) 
			{
				// read rest of expected prefix
				buffer = new byte[9];
				port_result = m_port.Receive(buffer, ref received_size);
				if ((port_result.Code != PortResultCodes.OK ) && (port_result.Code != PortResultCodes.NOT_ENOUGH_BYTES)) 
				{
					return new ModbusProtocolResult(ConnectionCodes.CANNOT_READ, port_result.ToString());
				}
				
				real_size += received_size;
			}
			
			// Grows the frame one byte per round and stops at the first length where the last two
			// bytes match the CRC of the rest, so the shortest CRC-valid frame is taken.
			do
			{
				read_data.AddRange(buffer);
				uint crc = CRC16(read_data.ToArray(), read_data.Count - 2);
				if ((read_data[read_data.Count - 2] == (crc & 0xFF)) && (read_data[read_data.Count - 1] == ((crc >> 8) & 0xFF)))
				{
					frame_found = true;
					break;
				}
				
				buffer = new byte[1];
				port_result = m_port.Receive(buffer, ref received_size);
				if ((port_result.Code != PortResultCodes.OK ) && (port_result.Code != PortResultCodes.NOT_ENOUGH_BYTES)) 
				{
					return new ModbusProtocolResult(ConnectionCodes.CANNOT_READ, port_result.ToString());
				}
				
				real_size += received_size;
				
				DateTime current_time_stamp = DateTime.Now;
				TimeSpan time_diff = current_time_stamp.Subtract(time_stamp);
				
				// Gives up when three ReadTimeouts have passed since the start without a CRC
				// match.
				if (time_diff.TotalMilliseconds >= 3 * m_port.ReadTimeout) 
				{
					break;
				}
			} while (true);
			
			if (real_size == 0) 
			{
				return new ModbusProtocolResult(ConnectionCodes.TIMEOUT, port_result.ToString());
			}
			
			if (!frame_found) 
			{
				return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME, port_result.ToString());
			}
			
			// The captured frame sets Address and Command; subtracting CommandOffset undoes the
			// offset that CreateRequest adds.
			Address = read_data[0];
			Command = (byte)(read_data[1] - CommandOffset);
			
			//если вместо запроса пришел ответ об ошибке
			if ((Command & 0x80) != 0) 
			{
				// The CRC was already checked while collecting bytes, so only the exception length
				// is checked here.
				if (real_size != exception_length) 
				{
					return new ModbusProtocolResult(ConnectionCodes.INVALID_FRAME_LENGTH);
				}
								
				//разбор кода исключения
				return ExceptionResult(GetExceptionByte(read_data.ToArray()));
				
			} 
			else 
			{
				// Removes the CRC; the payload is bytes 2 up to the CRC, or null when there are
				// none.
				real_size -= 2;
				
				buffer = null;
				if(real_size - 2 > 0)
				{
					int data_cnt=0;
					buffer = new byte[real_size - 2];						
					for (int i = 2; i < read_data.Count && data_cnt < buffer.Length; i++,data_cnt++)
					{
						buffer[data_cnt] = read_data[i];
					}
				}
				
                // Frames found after the fixed prefix are requests; otherwise the command table
                // decides from the command and payload.
                IsRequest = prefix_found || m_command_set.IsRequest(Command, buffer);

                RequestData = null;
			    ResponseData = null;

                if (IsRequest)
                {
                    RequestData = buffer;
                }
                else
                {
                    ResponseData = buffer;
                }
				return new ModbusProtocolResult(ConnectionCodes.OK);
			}
				
				
		}
		


		/// <summary>
		/// Builds the full request frame, or returns null when Command is not in the command table.
		/// The ref parameter receives the expected response length from ResponseSize, which callers
		/// use to size and check the reply.
		/// </summary>
		protected byte[] MakeRequestBuffer(ref int response_size)
		{
			response_size = 0;
			
            if (!m_command_set.IsCommand(Command))
				return null;
			
			int request_data_size = RequestData == null ? 0 : RequestData.Length;
			
			byte[] request_buffer = CreateRequest(request_data_size);
			
			// The CRC covers address, function and body and is stored low byte first in the last
			// two slots.
			uint crc = CRC16(request_buffer, request_buffer.Length - 2);
			request_buffer[request_buffer.Length - 2] = (byte)(crc & 0xFF);
			request_buffer[request_buffer.Length - 1] = (byte)((crc >> 8) & 0xFF);
			
			response_size = ResponseSize();
			
			return request_buffer;
		}
		
		protected virtual byte[] CreateRequest(int request_body_length)
		{
			// Two header bytes, the body, and two trailing slots that MakeRequestBuffer fills with
			// the CRC; e.g. 4 body bytes give an 8-byte frame.
			byte[] request_buffer = new byte[2 + request_body_length + 2];
			
			request_buffer[0] = Address;
			// CommandOffset is added here on send and subtracted again in ListenerRoutine.
			request_buffer[1] = (byte)(Command + CommandOffset);
			
			for (int i = 0; i < request_body_length; i++) 
			{
				request_buffer[i + 2] = RequestData[i];
			}
			return request_buffer;

		}
		/// <summary>
		/// Modbus CRC-16: reflected polynomial 0xA001 and start value 0xFFFF. Each byte is XORed
		/// into the low bits and then shifted out bit by bit. Only the first data_size bytes are
		/// used, so the trailing CRC slots can stay in the buffer.
		/// </summary>
		protected uint CRC16(byte[] data, int data_size)
		{
			const uint POLYNOMIAL = 0xA001;
			uint CRC = 0xFFFF;
			
			uint i;
			int j;
			for (i = 0; i < data_size; i++) 
			{
				CRC ^= data[i];
				for (j = 0; j < 8; j++) 
				{
					if ((CRC & 0x0001) == 0x0001) 
					{
						CRC >>= 1;
						CRC ^= POLYNOMIAL;
					} 
					else 
					{
						CRC >>= 1;
					}
				}
			}
			
			return CRC;
		}
		
		/// <summary>
		/// Expected reply length for the current Command and RequestData, taken from the command
		/// table.
		/// </summary>
		protected virtual int ResponseSize()
		{
			return m_command_set.ResponseSize(Command, RequestData);
		}
		
		/// <summary>
		/// Exception reply length of 5 bytes: address, function, exception code and two CRC bytes.
		/// </summary>
		protected virtual void SetParamsByCommandType(out int exception_length)
		{
			exception_length = 5;
		}
				
		/// <summary>
		/// Compares the first byte with Address; a null buffer fails the check.
		/// </summary>
		protected virtual bool CheckAddressValidity(byte[] response)
		{
			if (response == null) 
			{
				return false;
			}
			
			return response[0] == Address;
		}

		
		/// <summary>
		/// Only device-identification reads on these three command types get the length-dependent
		/// tail read in ExecutionRoutine and ReceiveRoutine.
		/// </summary>
		protected virtual bool NeedReadToTheEnd()
		{
			return (Command == ModbusCommands.READ_DEVICE_IDENTIFICATION) &&
					(
                        (m_command_set.CommandType == CommandType.Modbus)
                        ||  (m_command_set.CommandType == CommandType.MeterModbus)
                        || (m_command_set.CommandType == CommandType.ScalesModbus)
					);
		}
		
		// The result for the exception code of a device's exception reply.
		protected static ModbusProtocolResult ExceptionResult(byte exception_code)
		{
			// Codes 1–4 and 6 each have their own result; 5 and any other value give
			// UNKNOWN_ERROR.
			switch (exception_code)
			{
				case 1:
					return new ModbusProtocolResult(ConnectionCodes.INVALID_FUNC_CODE);
				case 2:
					return new ModbusProtocolResult(ConnectionCodes.INVALID_ADDRESS);
				case 3:
					return new ModbusProtocolResult(ConnectionCodes.INVALID_DATA);
				case 4:
					return new ModbusProtocolResult(ConnectionCodes.EXCEPTION);
				case 6:
					return new ModbusProtocolResult(ConnectionCodes.CONTROLLER_BUSY);
				default:
					return new ModbusProtocolResult(ConnectionCodes.UNKNOWN_ERROR);
			}
		}

		/// <summary>
		/// The exception code is the byte right after address and function.
		/// </summary>
		protected virtual byte GetExceptionByte(byte[] response_buffer)
		{
			return response_buffer[2];
		}
	}
}
