/*
 * Other names under which the protocols read the IPortResult codes.
 */
namespace Communication.Ports
{
    /// <summary>
    /// Port codes as ModbusProtocol reads them; a receive timeout is what leaves too few bytes.
    /// </summary>
    public static class PortResultCodes
    {
        public const int OK = IPortResult.STATUS_OK;
        public const int NOT_ENOUGH_BYTES = IPortResult.STATUS_RECEIVE_TIMEOUT;
    }

    /// <summary>
    /// Port codes as IPMIProtocol and the programming protocols read them.
    /// </summary>
    public static class PortResult
    {
        public const int NO_ERROR = IPortResult.STATUS_OK;
    }
}
