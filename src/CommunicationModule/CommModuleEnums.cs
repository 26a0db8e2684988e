namespace CommunicationModule
{
    public enum ModuleResult
    {
        Ok = 0,
        WrongModule,
        IndexOutOfRange,
    }

    public enum ModuleType
    {
        IPMI_Serial,
        ModbusRTU_Serial,
        ModbusRTU_LormeRex_Serial,
        ModbusRTU_LormeRex_ISP_Serial,
        ModbusRTU_TCP,
        ModbusRTU_UDP,
        ModbusRTU_LormeRex_TCP,
        ModbusRTU_LormeRex_UDP,
        ModbusTCP,
        ModbusUDP,
        Scoreboard, 
    }
}
