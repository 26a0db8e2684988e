/*
 * The IPMI net functions that BoardBridge passes as the protocol's Command: the board's own
 * commands are firmware functions, master read/write is an application function.
 */
namespace Communication.Protocols.IPMI.Commands
{
    public static class CommandSet
    {
        public const byte CmdCode_IPMI = IPMICommand.IPMI_NETFN_FW;
        public const byte CmdCode_IPMIRead = IPMICommand.IPMI_NETFN_APP;
    }
}
