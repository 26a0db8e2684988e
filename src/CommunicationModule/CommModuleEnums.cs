/*
 * Lists module result codes and module kinds. ModuleType members are implicitly numbered 0 to 10,
 * from IPMI_Serial to Scoreboard.
 */
namespace CommunicationModule
{
    public enum ModuleResult
    {
        Ok = 0,
        WrongModule,
        IndexOutOfRange,
    }

    /// <summary>
    /// ModuleResult as Backplane names it.
    /// </summary>
    public static class EnumCommunicationResult
    {
        /// <summary>
        /// The cast keeps this at 0, the value of ModuleResult.Ok.
        /// </summary>
        public const int OK = (int)ModuleResult.Ok;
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
