/*
 * Exception whose message is the text of a Modbus result and which keeps that result; the
 * parameterless form holds an OK result.
 */
using System;

namespace Communication.Protocols
{
    public class ProtocolException : Exception
    {
        private ProtocolResultBase data = new Modbus.ModbusProtocolResult(Modbus.ModbusProtocolResult.PROTOCOL_OK);

        public ProtocolException():base("OK")
        {
        }

        public ProtocolException(Modbus.ModbusProtocolResult data):
            base(data.ToString())
        {
            this.data = data;
        }

    }
}
