/*
 * Modbus protocol that starts with the ISP command set and overrides three base steps: switching
 * command sets, building BpTrayModbus frames, and reading exception codes from replies whose
 * address byte is 255.
 */
using System;
using Communication.Protocols.Modbus.Commands;

namespace Communication.Protocols.Modbus
{
    public class LormeRexISPModBusProtocol : ModbusProtocol
    {
        public LormeRexISPModBusProtocol()
        {
            m_command_set = new BpISPCommands();
        }

        public override Commands.CommandType CmdType
        {
            get
            {
                return m_command_set.CommandType;
            }
            set
            {
                // Setting the current type keeps the existing instance; types other than ISPModBus
                // go to the base setter.
                if (m_command_set.CommandType == value)
                    return;
                if (value == CommandType.ISPModBus)
                {
                    m_command_set = new BpISPCommands();
                    return;
                }

                base.CmdType = value;
            }
        }

        protected override byte[] CreateRequest(int request_body_length)
        {
            if (m_command_set.CommandType == CommandType.BpTrayModbus)
            {
                // For a body of 4 bytes the frame is 7 bytes: 255 at index 0, the body at 1 to 4,
                // and indexes 5 and 6 left zero. RequestData must hold at least that many bytes,
                // or Array.Copy throws.
                byte[] temp_frame = new byte[1 + request_body_length + 2];
                temp_frame[0] = 255;
                Array.Copy(RequestData, 0, temp_frame, 1, request_body_length);
                return temp_frame;
            }
            return base.CreateRequest(request_body_length);
        }

        protected override byte GetExceptionByte(byte[] response_buffer)
        {
            byte exception_code = ProtocolResultBase.PROTOCOL_OK;

            byte address = response_buffer[0];
            if(address == 255)
            {
                // With address 255 the code sits at index 2, so the buffer needs at least three
                // bytes.
                exception_code = response_buffer[2];
                return exception_code;
            }
            else
                return base.GetExceptionByte(response_buffer);
        }
    }
}
