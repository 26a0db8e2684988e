/*
 * The LormeRex RTU protocol: the backplane and tray command set in the BpTray framing of
 * LormeRexISPModBusProtocol.
 */
using Communication.Protocols.Modbus.Commands;

namespace Communication.Protocols.Modbus
{
    public class LormeRexModbusProtocol : LormeRexISPModBusProtocol
    {
        public LormeRexModbusProtocol()
        {
            CmdType = CommandType.BpTrayModbus;
        }
    }
}
